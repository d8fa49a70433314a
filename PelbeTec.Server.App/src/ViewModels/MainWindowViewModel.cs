using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core.Accounts;
using PelbeTec.Server.Core.Dashboard;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>How much a close of the main window would disturb.</summary>
public enum CloseTier { Clean, ExamOpen, ActiveTesting }

public sealed record CloseAssessment(CloseTier Tier, int TestingCandidates, int TestingSubjects, int OnlineClients);

/// <summary>Root of the window: sign-in, then the app shell, then the workspace of an open exam.</summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly AppContext _app = new();
    private UserRecord? _user;
    private ExamShellViewModel? _exam;
    private bool _demoPending;

    [ObservableProperty] private ViewModelBase _current;

    /// <summary>The view the window shows (the same as <see cref="Current"/>).</summary>
    public ViewModelBase CurrentView => Current;
    partial void OnCurrentChanged(ViewModelBase value) => OnPropertyChanged(nameof(CurrentView));

    public AppUpdater.PendingUpdate? PendingUpdate { get; set; }

    public MainWindowViewModel()
    {
        _current = new LoginViewModel(_app.Accounts, OnSignedIn);
    }

    /// <summary>Asks a signed-in account without a recovery e-mail for one (the e-mail dialog, given
    /// its saver); null means the user signed out instead.</summary>
    public Func<UserRecord, Func<string, Task<string?>>, Task<string?>>? AskEmail { get; set; }

    private void OnSignedIn(UserRecord user) => _ = SignInAsync(user);

    private async Task SignInAsync(UserRecord user)
    {
        // Every account must carry a recovery e-mail: without one it is asked for, or sign-in ends
        // on the sign-in screen.
        if (string.IsNullOrWhiteSpace(user.Email) && AskEmail != null)
        {
            var email = await AskEmail(user, async e =>
            {
                try { await _app.Accounts.SetEmailAsync(user.Id, e); return null; }
                catch (Exception ex) { return Loc.F("common.error", ex.Message); }
            });
            if (email is null) return;
            user = user with { Email = email };
        }
        _user = user;
        _app.CurrentUserId = user.Id;
        _app.IsAdmin = user.Role == UserRole.Admin;
        ShowShell();
        if (_demoPending) { _demoPending = false; _ = OpenDemoAsync(); }
    }

    private void ShowShell() => Current = new AppShellViewModel(_app, e => _ = OpenExamAsync(e), _user);

    /// <summary>--demo: create a demo exam and open it once someone has signed in.</summary>
    public void OpenDemo()
    {
        if (_user is null) { _demoPending = true; return; }
        _ = OpenDemoAsync();
    }

    private async Task OpenDemoAsync()
    {
        try { await OpenExamAsync(await _app.CreateDemoAsync("Demo")); }
        catch (Exception ex) { Program.LogCrash("demo", ex); }
    }

    private async Task OpenExamAsync(ExamEntry entry)
    {
        if (_exam != null) return;
        try
        {
            var state = await _app.OpenExamAsync(entry);
            _exam = new ExamShellViewModel(state, CloseExamAsync);
            Current = _exam;
        }
        catch (Exception ex)
        {
            Program.LogCrash("open-exam", ex);
            if (Current is AppShellViewModel { CurrentPage: ExamsListViewModel list })
                list.StatusMessage = ex.Message;
        }
    }

    private async Task CloseExamAsync()
    {
        if (_exam is null) return;
        var exam = _exam;
        _exam = null;
        await exam.DisposeAsync();
        ShowShell();
    }

    public CloseAssessment AssessClose()
    {
        if (_exam is null) return new(CloseTier.Clean, 0, 0, 0);
        DashboardSnapshot snap = _exam.State.Snapshot();
        var testing = snap.Candidates.Where(c => c.Status == ExamStatus.Testing).ToList();
        return new(testing.Count > 0 ? CloseTier.ActiveTesting : CloseTier.ExamOpen,
            testing.Count, testing.Select(c => c.SubjectId).Distinct().Count(), snap.Candidates.Count(c => c.Online));
    }

    /// <summary>Stops the exam server (printing what is queued first) and flushes telemetry.</summary>
    public async Task ShutdownAsync()
    {
        var exam = _exam;
        _exam = null;
        if (exam != null) await exam.DisposeAsync();
        try { Telemetry.Track.Flush(); } catch { }
    }
}
