using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;

namespace PelbeTec.Server.Core.Persistence;

/// Bounded queue of durable events. When it is full, enqueueing fails instead of queueing unbounded.
public sealed class PersistenceQueue
{
    public const int Capacity = 50000;
    public const int AnswerAdmissionLimit = 40000;
    private readonly Channel<PersistEvent> _channel = Channel.CreateBounded<PersistEvent>(
        new BoundedChannelOptions(Capacity) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true, SingleWriter = false });

    // Answers draw from an admission budget of 40000 rather than claiming the full queue.
    // _reserved counts reservations, distinct from channel occupancy: every dequeue releases exactly one
    // reservation.
    private int _reserved;

    /// <summary>
    /// Counts reservations, not stored items. Between a reserve and its write, this runs ahead of
    /// the channel.
    /// </summary>
    public int Count => Volatile.Read(ref _reserved);

    /// Reserves a slot against the full capacity, then writes the event.
    public bool TryEnqueue(PersistEvent e) => TryReserve(1, Capacity) && Write(e);

    /// Answers pass a budget rather than the whole queue. 40,000 leaves 10,000 slots for other event traffic;
    /// the bounded capacity can therefore still reject a normal event while answers remain below their own budget.
    public bool TryReserveAnswers(int count) => TryReserve(count, AnswerAdmissionLimit);

    /// Queues a publication for a slot reserved through TryReserveAnswers.
    public void EnqueueReserved(PersistEvent e) => Write(e);

    /// Returns a reservation that will never be written. Without it failed writes would permanently consume
    /// slots below capacity and lock out events.
    public void Release(int count)
    {
        // Zero or negative counts are ignored, so a bad caller cannot raise the budget.
        if (count > 0) { Interlocked.Add(ref _reserved, -count); }
    }

    public async ValueTask<PersistEvent> ReadAsync(CancellationToken ct)
    {
        var e = await _channel.Reader.ReadAsync(ct);
        // The decrement comes only after a successful read. A cancelled read leaves the
        // reservation held.
        Interlocked.Decrement(ref _reserved);
        return e;
    }

    public bool TryRead([MaybeNullWhen(false)] out PersistEvent e)
    {
        if (!_channel.Reader.TryRead(out e!)) { return false; }
        Interlocked.Decrement(ref _reserved);
        return true;
    }

    /// <summary>
    /// After completion TryWrite fails, and Write then gives the reserved slot back.
    /// </summary>
    public void Complete() => _channel.Writer.TryComplete();

    /// CAS loop: a plain Add could momentarily overshoot. `limit` is 40000 for normal answer publication
    /// admission and 50000 (the hard capacity) for everything else.
    private bool TryReserve(int count, int limit)
    {
        int current;
        do
        {
            current = Volatile.Read(ref _reserved);
            // With 39,990 reserved, 20 answers would need 40,010 and are refused. A single
            // TryEnqueue still fits under 50,000.
            if (current + count > limit) { return false; }
        } while (Interlocked.CompareExchange(ref _reserved, current + count, current) != current);
        return true;
    }

    private bool Write(PersistEvent e)
    {
        // With FullMode.Wait, TryWrite returns false rather than blocking when the channel is
        // full.
        if (_channel.Writer.TryWrite(e)) { return true; }
        // Unreachable while capacity >= admission limit; kept so accounting can never drift.
        Interlocked.Decrement(ref _reserved);
        return false;
    }
}
