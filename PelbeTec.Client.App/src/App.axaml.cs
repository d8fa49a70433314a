/*
 * Builds the desktop main window and an optional kiosk mode that keeps it full-screen, undecorated
 * and on top until Ctrl+Alt+Shift+Q releases it. OnFrameworkInitializationCompleted wires the
 * window events. A close is held back once so the view model can flush and apply a pending update.
 * Kiosk mode blocks closing and takes focus back when the window loses it. Downloaded updates are
 * passed to the UI thread. SetKiosk is the one switch for kiosk state, and EnterKiosk and
 * ExitKiosk change the window and create or dispose the KioskController.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PelbeTec.Client.App.Kiosk;
using PelbeTec.Client.App.ViewModels;
using PelbeTec.Client.App.Views;

namespace PelbeTec.Client.App;

public class App : Avalonia.Application
{
    private KioskController? _kiosk;
    private Window? _window;
    private bool _forceKiosk;
    private bool _kioskActive;
    private bool _allowClose;
    private bool _flushed;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Marking UI-thread exceptions handled means they are logged instead of ending the
            // process.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                e.Handled = true;
                PelbeTec.Client.App.Program.LogCrash("UI", e.Exception);
            };
            var window = new MainWindow { DataContext = new MainWindowViewModel() };
            _window = window;
            // Only an argument exactly equal to "--kiosk" forces kiosk mode.
            _forceKiosk = desktop.Args is { } a && Array.Exists(a, x => x == "--kiosk");
            window.MinWidth = 900;
            window.MinHeight = 640;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The first close is cancelled so the view model can run its async flush, then Close
            // is called again. _flushed is set before the await so that second call is not held
            // back again.
            window.Closing += async (_, e) =>
            {
                if (_kioskActive && !_allowClose) { e.Cancel = true; return; }
                if (!_flushed)
                {
                    if (window.DataContext is MainWindowViewModel vm)
                    {
                        e.Cancel = true;
                        _flushed = true;
                        try { await vm.FlushBeforeCloseAsync(); } catch { }
                        try { vm.ApplyPendingUpdateOnClose(); } catch { }
                        window.Close();
                    }
                }
            };

            window.Deactivated += (_, _) => { if (_kioskActive) { try { window.Activate(); } catch { } } };

            window.KeyDown += (_, e) =>
            {
                // KeyModifiers must match all three keys exactly. Extra modifiers such as Meta do
                // not count.
                if (_kioskActive && e.Key == Key.Q && e.KeyModifiers == (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Shift))
                {
                    _allowClose = true;
                    // If kiosk was forced, this call leaves kiosk on, but _allowClose still lets
                    // the following Close through.
                    SetKiosk(false);
                    window.Close();
                }
            };

            if (_forceKiosk)
                SetKiosk(true);
            else { window.Width = 1040; window.Height = 760; }

            desktop.MainWindow = window;
            desktop.ShutdownRequested += (_, _) =>
            {
                if (desktop.MainWindow?.DataContext is MainWindowViewModel vm)
                    vm.ShutdownPrefetch();
            };

            if (window.DataContext is MainWindowViewModel vmu)
            {
                AppUpdater.UpdateDownloaded += p =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => vmu.OnUpdateDownloaded(p));
            }
            AppUpdater.CheckInBackgroundAsync();
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(PelbeTec.Hosting.WebHost.PreWarm,
            Avalonia.Threading.DispatcherPriority.Background);
        base.OnFrameworkInitializationCompleted();
    }

    public void SetKiosk(bool on, bool overrideForce = false)
    {
        if (_window is null) return;
        // With --kiosk, SetKiosk(false) becomes true and returns unchanged unless overrideForce is
        // passed.
        if (_forceKiosk && !overrideForce) on = true;
        if (on == _kioskActive) return;
        _kioskActive = on;
        if (on) EnterKiosk(); else ExitKiosk();
    }

    private void EnterKiosk()
    {
        if (_window is null) return;
        _window.WindowState = WindowState.FullScreen;
        _window.WindowDecorations = WindowDecorations.None;
        _window.Topmost = true;
        // ExitKiosk disposes and clears the controller, so each new entry creates a fresh one.
        _kiosk ??= new KioskController();
        _kiosk.Install();
    }

    private void ExitKiosk()
    {
        if (_window is null) return;
        _kiosk?.Dispose();
        _kiosk = null;
        _window.Topmost = false;
        _window.WindowDecorations = WindowDecorations.Full;
        _window.WindowState = WindowState.Normal;
        _window.Width = 1040;
        _window.Height = 760;
    }
}
