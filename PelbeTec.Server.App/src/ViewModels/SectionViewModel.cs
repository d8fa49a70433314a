using System;
using Avalonia.Threading;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>
/// A section view model whose <see cref="Refresh"/> is called by a timer
/// on the UI thread, reading from the shared <see cref="AppState"/>.
/// </summary>
public abstract class SectionViewModel : ViewModelBase, IDisposable
{
    private DispatcherTimer? _timer;
    protected AppState State { get; }

    protected SectionViewModel(AppState state) => State = state;

    protected void StartTimer(int intervalMs)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(intervalMs) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Without this call the screen stays empty for the first interval, since the timer only
        // fires after it elapses.
        Refresh();   // first paint immediately
    }

    protected abstract void Refresh();

    public virtual void Dispose()
    {
        // Stopping the timer ends the Tick callbacks, which otherwise keep calling Refresh every
        // interval.
        _timer?.Stop();
        _timer = null;
    }
}
