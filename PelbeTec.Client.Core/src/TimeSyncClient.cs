using System.Diagnostics;

namespace PelbeTec.Client.Core;

/// <summary>
/// NTP-style offset over <see cref="HubConnectionManager.SyncTimeAsync"/>. We pick the
/// sample with the lowest RTT (least clock-skew uncertainty per Cristian's algorithm)
/// and anchor both wall time and stopwatch there, so subsequent ticks come from the
/// monotonic clock and never jump backwards.
/// </summary>
public sealed class TimeSyncClient
{
    private readonly HubConnectionManager _hub;
    private readonly object _lock = new();
    private bool _hasAnchor;
    private long _anchorStopwatchTicks;
    private DateTime _anchorServerUtc;

    public TimeSyncClient(HubConnectionManager hub) { _hub = hub; }

    public double LastRttMs { get; private set; }
    public double LastOffsetSeconds { get; private set; }

    public bool IsSynced
    {
        get { lock (_lock) return _hasAnchor; }
    }

    public DateTime EstimateServerUtcNow()
    {
        lock (_lock)
        {
            // Before the first sync the local clock is returned unchanged.
            if (!_hasAnchor) return DateTime.UtcNow;   // conservative fallback before first sync
            // Stopwatch is monotonic, so the estimate never steps back when the wall clock is
            // adjusted.
            var elapsedSec = (double)(Stopwatch.GetTimestamp() - _anchorStopwatchTicks) / Stopwatch.Frequency;
            return _anchorServerUtc.AddSeconds(elapsedSec);
        }
    }

    /// <summary>Run <paramref name="samples"/> round-trips, keep the one with the lowest RTT.</summary>
    public async Task SyncAsync(int samples = 5, CancellationToken ct = default)
    {
        var bestRttSec = double.MaxValue;
        var bestAnchorServerUtc = default(DateTime);
        var bestAnchorTicks = 0L;

        // Samples are taken in sequence; smaller RTT gives a tighter bound on the server time.
        for (var i = 0; i < samples; i++)
        {
            var clientSendTicks = Stopwatch.GetTimestamp();
            var res = await _hub.SyncTimeAsync(clientSendTicks, ct);
            var clientRecvTicks = Stopwatch.GetTimestamp();
            // A failed round trip aborts the whole sync, even if earlier samples succeeded,
            // keeping the old anchor.
            if (res is null) return;                       // network/server error, keep prior anchor
            var rttSec = (double)(clientRecvTicks - clientSendTicks) / Stopwatch.Frequency;
            if (rttSec < bestRttSec)
            {
                var serverUtc = new DateTime(res.ServerUtcTicks, DateTimeKind.Utc);
                bestRttSec = rttSec;
                // Server stamp assumed taken mid-trip: e.g. RTT 40 ms puts the server time 20 ms
                // ahead at receipt.
                bestAnchorServerUtc = serverUtc.AddSeconds(rttSec / 2);   // estimate server clock at recv-time
                bestAnchorTicks = clientRecvTicks;
            }
        }
        // True when samples is 0 or less, so no anchor is set.
        if (bestRttSec == double.MaxValue) return;

        lock (_lock)
        {
            _anchorServerUtc = bestAnchorServerUtc;
            _anchorStopwatchTicks = bestAnchorTicks;
            _hasAnchor = true;
            LastRttMs = bestRttSec * 1000.0;
            // The locked helper is used because the lock is already held; positive means the
            // server is ahead.
            LastOffsetSeconds = (EstimateServerUtcNowLocked() - DateTime.UtcNow).TotalSeconds;
        }
    }

    private DateTime EstimateServerUtcNowLocked()
    {
        var elapsedSec = (double)(Stopwatch.GetTimestamp() - _anchorStopwatchTicks) / Stopwatch.Frequency;
        return _anchorServerUtc.AddSeconds(elapsedSec);
    }
}
