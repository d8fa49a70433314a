/*
 * Hosts one open exam. The shell swaps the current page view model by key, disposing the previous
 * one, while a two-second timer refreshes the online count. An answer-sheet auto-printer is
 * attached to the server, and its status events raise the three auto-print properties again.
 * DisposeAsync stops the timer, disposes the page, drains the print queue, detaches the printer
 * and finally disposes the app state, in that order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.App.Printing;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Workspace of one open exam: its pages, the server address and auto-printing.</summary>
public sealed partial class ExamShellViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly Func<Task> _close;
    private readonly Avalonia.Threading.DispatcherTimer _timer;

    public AppState State { get; }
    public AnswerSheetAutoPrinter AutoPrint { get; }
    public AutoPrintConfigViewModel AutoPrintConfig { get; } = new();

    public string ExamTitle => State.ExamName;
    public string ServerAddress => State.HubAddress;
    [ObservableProperty] private int _onlineCount;

    /// <summary>
    /// Left null only until the constructor's Navigate call sets the first page.
    /// </summary>
    [ObservableProperty] private ViewModelBase _currentPage = null!;
    [ObservableProperty] private string _activeKey = "";
    public bool IsDashboardActive => ActiveKey == "dashboard";
    public bool IsSubjectsActive => ActiveKey == "subjects";
    public bool IsSchedulesActive => ActiveKey == "schedules";
    public bool IsStudentsActive => ActiveKey == "students";

    /// <summary>
    /// The four tab flags derive from ActiveKey, so they are raised whenever it changes.
    /// </summary>
    partial void OnActiveKeyChanged(string value)
    {
        OnPropertyChanged(nameof(IsDashboardActive));
        OnPropertyChanged(nameof(IsSubjectsActive));
        OnPropertyChanged(nameof(IsSchedulesActive));
        OnPropertyChanged(nameof(IsStudentsActive));
    }

    public string AutoPrintStatus => Loc.F("srv.auto_print_counts", AutoPrint.PrintedCount, AutoPrint.WaitingCount, AutoPrint.FailedCount);
    public string? AutoPrintError => AutoPrint.LastError;
    public bool AutoPrintHasFailures => AutoPrint.FailedCount > 0;

    public ExamShellViewModel(AppState state, Func<Task> close)
    {
        State = state;
        _close = close;
        AutoPrint = new AnswerSheetAutoPrinter(state.Server);
        AutoPrint.StatusChanged += RaiseAutoPrint;
        // "dashboard" falls to the default branch, so the first page is the subjects overview.
        Navigate("dashboard");
        _timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // DispatcherTimer raises Tick on the UI dispatcher, so the bound count is set on that
        // thread.
        _timer.Tick += (_, _) => OnlineCount = State.SubjectsOverview().Online;
        _timer.Start();
    }

    private void RaiseAutoPrint()
    {
        OnPropertyChanged(nameof(AutoPrintStatus));
        OnPropertyChanged(nameof(AutoPrintError));
        OnPropertyChanged(nameof(AutoPrintHasFailures));
    }

    /// <summary>Called as the auto-print flyout opens: fresh status and printer list.</summary>
    public void OpenAutoPrintPanel()
    {
        RaiseAutoPrint();
        // The refresh is not awaited; the flyout opens while the printer list loads.
        _ = AutoPrintConfig.RefreshPrintersAsync();
    }

    [RelayCommand]
    private void RetryAutoPrint() => AutoPrint.RetryNow();

    [RelayCommand]
    private void Navigate(string key)
    {
        (CurrentPage as IDisposable)?.Dispose();
        ActiveKey = key;
        // Telemetry errors are swallowed so navigation always goes ahead.
        try { Telemetry.Track.Feature(key); } catch { }
        // "dashboard", "subjects" and any unknown key all open the subjects page.
        CurrentPage = key switch
        {
            "schedules" => new SchedulesViewModel(State),
            "students" => new StudentsPasswordViewModel(State),
            _ => new ExamSubjectsViewModel(State, OpenSubject),
        };
    }

    private void OpenSubject(int subjectId)
    {
        (CurrentPage as IDisposable)?.Dispose();
        // ActiveKey is left unchanged, so the tab stays highlighted and the back action rebuilds a
        // fresh page for that same key.
        CurrentPage = new SubjectDetailViewModel(State, subjectId, () => Navigate(ActiveKey));
    }

    [RelayCommand]
    private Task BackToExams() => _close();

    /// <summary>Prints what is queued, then stops the exam server.</summary>
    public async ValueTask DisposeAsync()
    {
        _timer.Stop();
        (CurrentPage as IDisposable)?.Dispose();
        // The queue is drained before the state is disposed. A failure is logged and shutdown
        // continues.
        try { await AutoPrint.DrainAsync(); } catch (Exception ex) { Program.LogCrash("auto-print", ex); }
        AutoPrint.Detach();
        await State.DisposeAsync();
    }
}
