/*
 * Delays an async action until calls stop for the configured delay. Each Schedule replaces the
 * pending action and cancels the previous timer, so only the last action runs once the quiet
 * period ends. FlushAsync runs the pending action at once, and exceptions from a timed run go to
 * Failed.
 */
namespace PelbeTec.Client.Core;

/// <summary>Coalesces rapid calls into one delayed action (text-input typing bursts).</summary>
public sealed class Debouncer : IDisposable
{
    private readonly TimeSpan _delay;
    private CancellationTokenSource? _cts;
    private Func<Task>? _pending;
    private readonly object _lock = new();
    public event Action<Exception>? Failed;

    public Debouncer(TimeSpan delay) => _delay = delay;

    public void Schedule(Func<Task> action)
    {
        lock (_lock)
        {
            _pending = action;
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
        }
        _ = WaitThenRun(_cts.Token);
    }

    private async Task WaitThenRun(CancellationToken ct)
    {
        try { await Task.Delay(_delay, ct); }
        catch (OperationCanceledException) { return; }
        // Catches a cancel that lands right after the delay finishes.
        if (ct.IsCancellationRequested) return;
        try { await FlushAsync(); }
        catch (Exception ex) { Failed?.Invoke(ex); } // surface instead of a silent unobserved Task
    }

    /// <summary>Run the pending action immediately (e.g. before submit).</summary>
    public async Task FlushAsync()
    {
        Func<Task>? a;
        // Taking and clearing _pending under the lock means a timer run racing a manual flush
        // executes the action at most once.
        lock (_lock) { _cts?.Cancel(); a = _pending; _pending = null; }
        if (a != null) await a();
    }

    public void Dispose()
    {
        lock (_lock) { _cts?.Cancel(); _cts?.Dispose(); }
    }
}
