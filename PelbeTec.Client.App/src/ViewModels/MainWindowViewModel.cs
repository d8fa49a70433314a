/*
 * Drives the client from connecting to the exam server through sign-in, the subject list and
 * waiting room, into the exam and the result screens. A once-a-second DispatcherTimer watches the
 * connection, ticks the exam clock and retries a pending machine switch. Hub events arrive off the
 * UI thread and are mostly posted to it through Ui before changing state. A reconnect signs in
 * again and rebinds the open paper, using the password kept at sign-in. On closing, outstanding
 * answers and files are flushed with a three-second limit.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Client.Core;
using PelbeTec.Client.Core.Prefetch;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Client.App.ViewModels;

/// <summary>
/// Each value has a matching Is…Screen property for the views.
/// </summary>
public enum AppScreen { Connect, Login, Subjects, Waiting, Exam, Result }

/// <summary>
/// The client's orchestrator: finds and connects to the exam server, signs the student in, lists
/// the subjects, runs the exam (MainWindowViewModel.Exam.cs) and shows the result
/// (MainWindowViewModel.Result.cs). It owns the hub and every client-core service.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly HubConnectionManager _hub = new();
    /// <summary>
    /// Estimates server time through the hub; built in the constructor because it needs _hub.
    /// </summary>
    private readonly TimeSyncClient _clock;
    private readonly ServerDiscoveryClient _discovery = new();
    private readonly PrefetchCoordinator _prefetch = new(new PrefetchStore(), Log);
    private readonly DispatcherTimer _tick;
    private readonly ClientPrefs _prefs = ClientPrefsStore.Load();
    private AppUpdater.PendingUpdate? _pendingUpdate;
    private string? _serverBaseUrl;
    private StudentInfoDto? _student;
    /// <summary>
    /// Kept so OnReconnectedAsync can sign in again after the password field is cleared.
    /// </summary>
    private string _signedInPassword = "";
    /// <summary>
    /// The subject shown in the waiting room, or the one whose machine switch is pending.
    /// </summary>
    private SubjectListItemDto? _waiting;
    /// <summary>
    /// _scanLoop stops a second ScanAsync loop from starting while one runs.
    /// </summary>
    private bool _switchPending, _scanLoop;
    /// <summary>
    /// When the connection was first seen down, null while online.
    /// </summary>
    private DateTime? _offlineSince;
    /// <summary>
    /// Counts ticks so a pending switch is retried every third one.
    /// </summary>
    private int _ticks;

    private static string Machine => Environment.MachineName;

    public MainWindowViewModel()
    {
        _clock = new TimeSyncClient(_hub);
        _selectedLanguage = Languages.FirstOrDefault(l => l.Code == Loc.Language) ?? Languages[0];
        SubjectList = new SubjectListViewModel(RefreshSubjectsAsync);
        ShowManualEntryCommand = new RelayCommand(() => ShowManualEntry = true);
        HookHub();
        // The timer runs on the UI thread, so Tick may touch bound properties directly.
        _tick = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) => Tick());
        _tick.Start();
        // Started without waiting, so the window opens before the first connection attempt ends.
        _ = StartAsync();
    }

    // ── Screens ──
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnectScreen), nameof(IsLoginScreen), nameof(IsSubjectsScreen),
        nameof(IsWaitingScreen), nameof(IsExamScreen), nameof(IsResultScreen))]
    private AppScreen _screen;

    public bool IsConnectScreen => Screen == AppScreen.Connect;
    public bool IsLoginScreen => Screen == AppScreen.Login;
    public bool IsSubjectsScreen => Screen == AppScreen.Subjects;
    public bool IsWaitingScreen => Screen == AppScreen.Waiting;
    public bool IsExamScreen => Screen == AppScreen.Exam;
    public bool IsResultScreen => Screen == AppScreen.Result;

    partial void OnScreenChanged(AppScreen value)
    {
        // Entering the connect screen starts the scan loop; ScanAsync ignores the call if a loop
        // already runs.
        if (value == AppScreen.Connect) _ = ScanAsync();
    }

    // ── Connect ──
    public IReadOnlyList<LanguageInfo> Languages => Loc.Supported;

    [ObservableProperty] private LanguageInfo _selectedLanguage;
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private string? _connectError;
    [ObservableProperty] private bool _isConnecting;
    [ObservableProperty] private bool _showManualEntry;
    [ObservableProperty] private string _manualHost = "";
    [ObservableProperty] private string _manualPort = "5000";
    [ObservableProperty] private bool _rememberServer;
    [ObservableProperty] private string _serverName = "";
    [ObservableProperty] private bool _isServerConnected;

    public ObservableCollection<ServerItemViewModel> DiscoveredServers { get; } = new();

    partial void OnSelectedLanguageChanged(LanguageInfo value)
    {
        if (value is null) return;
        Loc.SetLanguage(value.Code);
        _prefs.Language = value.Code;
        ClientPrefsStore.Save(_prefs);
    }

    public IRelayCommand ShowManualEntryCommand { get; }

    [RelayCommand]
    private void SelectServer(ServerItemViewModel? item)
    {
        // Opens the chosen server and closes the rest; choosing the open one closes it.
        foreach (var s in DiscoveredServers) s.IsExpanded = s == item && !s.IsExpanded;
    }

    [RelayCommand]
    private Task ConnectServer(ServerItemViewModel? item)
        => item is null ? Task.CompletedTask : ConnectAsync(item.Offer.Host, item.Offer.Port, item.Name);

    [RelayCommand]
    private Task ConnectManual()
    {
        // Ports must be 1 to 65535; anything else, or an empty host, only shows an error.
        if (string.IsNullOrWhiteSpace(ManualHost) || !int.TryParse(ManualPort, out var port) || port is <= 0 or > 65535)
        {
            ConnectError = Loc.T("cli.enter_a_valid_host_and_port");
            return Task.CompletedTask;
        }
        return ConnectAsync(ManualHost.Trim(), port, ManualHost.Trim());
    }

    private async Task StartAsync()
    {
        // The remembered server is tried first; only a failed connection falls back to scanning.
        if (ConnectionStore.Load() is { } r)
        {
            (ManualHost, ManualPort, RememberServer) = (r.Host, r.Port.ToString(), true);
            if (await ConnectAsync(r.Host, r.Port, r.Name)) return;
        }
        await ScanAsync();
    }

    /// <summary>Looks for servers on the LAN again and again while the connect screen is shown.</summary>
    private async Task ScanAsync()
    {
        // The loop runs while the connect screen shows, each round waiting up to 2 seconds for
        // replies, then pausing 3.
        if (_scanLoop) return;
        _scanLoop = true;
        while (Screen == AppScreen.Connect)
        {
            IsScanning = true;
            IReadOnlyList<PelbeTec.Shared.Discovery.ServerOffer> offers;
            try { offers = await _discovery.DiscoverAsync(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) { Log(ex.Message); offers = []; }
            IsScanning = false;
            foreach (var o in offers)
                if (!DiscoveredServers.Any(s => s.Address == $"{o.Host}:{o.Port}"))
                    DiscoveredServers.Add(new ServerItemViewModel(o));
            await Task.Delay(3000);
        }
        _scanLoop = false;
    }

    private async Task<bool> ConnectAsync(string host, int port, string name)
    {
        // A second attempt during a connection returns false straight away.
        if (IsConnecting) return false;
        IsConnecting = true;
        ConnectError = null;
        try
        {
            // Connecting gives up after 10 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _hub.ConnectAsync(host, port, cts.Token);
        }
        catch (Exception ex)
        {
            ConnectError = Loc.F("cli.cannot_connect_to", $"{host}:{port}", ex.Message);
            return false;
        }
        finally { IsConnecting = false; }

        _serverBaseUrl = $"http://{host}:{port}/";
        ClientTelemetryGate.SetConnected(_serverBaseUrl);
        _prefetch.Start(_serverBaseUrl);
        WebBaseUrl = _prefetch.WebBaseUrl;
        // The server is stored only when Remember is ticked.
        if (RememberServer) ConnectionStore.Save(new RememberedServer(host, port, name));
        ServerName = name;
        IsServerConnected = true;
        _ = _clock.SyncAsync();
        // Leaving the connect screen also ends the scan loop after its current pause.
        Screen = AppScreen.Login;
        return true;
    }

    // ── Sign in ──
    [ObservableProperty] private string _studentCode = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string? _loginError;
    [ObservableProperty] private bool _isLoggingIn;

    [RelayCommand]
    private async Task Login()
    {
        LoginError = null;
        // Returns quietly on an empty code or a sign-in already running.
        if (string.IsNullOrWhiteSpace(StudentCode) || IsLoggingIn) return;
        IsLoggingIn = true;
        try
        {
            var r = await _hub.LoginAsync(StudentCode.Trim(), Password, Machine);
            if (r is not { Ok: true, Student: { } st })
            {
                LoginError = r?.Message ?? Loc.T("cli.connection_to_the_server_lost_retrying");
                return;
            }
            (_student, _signedInPassword, Password) = (st, Password, "");
            SubjectList.CandInfo = $"{st.FullName} ({st.Code})";
            Screen = AppScreen.Subjects;
            await RefreshSubjectsAsync();
            // Prefetch begins only after the subject list is loaded, as it needs the subject ids.
            _ = _prefetch.BeginAsync(_hub, SubjectList.Subjects.Select(s => s.SubjectId).ToList());
        }
        catch (Exception ex) { LoginError = ex.Message; }
        finally { IsLoggingIn = false; }
    }

    /// <summary>Back to the server list; the remembered server is forgotten.</summary>
    [RelayCommand]
    private async Task ChangeServer()
    {
        // Forgetting the server means the next start scans instead of reconnecting.
        ConnectionStore.Clear();
        ClientTelemetryGate.SetDisconnected();
        await _hub.DisposeAsync();
        IsServerConnected = false;
        Screen = AppScreen.Connect;
    }

    // ── Subjects and waiting room ──
    public SubjectListViewModel SubjectList { get; }

    [ObservableProperty] private string _waitingTitle = "";
    [ObservableProperty] private string _waitingText = "";

    private async Task RefreshSubjectsAsync()
    {
        var list = SubjectList;
        list.IsOnline = _hub.IsConnected;
        // Taken before the call: a suspension that arrives meanwhile waits for a list that knows of it.
        var suspended = IsMachineLocked && _lockedBySuspension;
        try
        {
            var r = await _hub.GetMySubjectsAsync();
            list.HasError = r is not { Ok: true };
            list.StatusText = r is null ? Loc.T("cli.connection_to_the_server_lost_retrying_3")
                : r.Ok ? DateTime.Now.ToString("HH:mm:ss") : r.Message;
            // The list keeps its previous subjects when the call fails.
            if (r is { Ok: true }) list.SetSubjects(r.Subjects);
            // The proctor let the suspended candidate back in: the lock card gives way to the subject list.
            if (suspended && IsMachineLocked && r is { Ok: true } && !r.Subjects.Any(s => s.CandidateStatus == "Suspension"))
                (IsMachineLocked, Screen) = (false, AppScreen.Subjects);
        }
        catch (Exception ex) { (list.HasError, list.StatusText) = (true, ex.Message); }
        // These are computed from the list, so their change is raised by hand after each refresh.
        OnPropertyChanged(nameof(CompletedSubjectsSummary));
        OnPropertyChanged(nameof(AllSubjectsCompleted));
        OnPropertyChanged(nameof(HasRemainingSubjects));
        // A subject that opened while its candidate sat in the waiting room starts by itself.
        if (Screen == AppScreen.Waiting && !_switchPending && _waiting is { } w
            && list.Subjects.FirstOrDefault(s => s.SubjectId == w.SubjectId) is { CanEnter: true } open)
            await StartExam(open);
    }

    [RelayCommand]
    private void GoWaitingRoom(SubjectListItemDto? item)
    {
        if (item is null) return;
        _waiting = item;
        WaitingTitle = item.Title;
        // The scheduled start is shown in local time as HH:mm, or a wait-for-the-proctor text when
        // none is set.
        WaitingText = item.ScheduledStartUtc is { } at
            ? Loc.F("cli.the_exam_starts_at", at.ToLocalTime().ToString("HH:mm"))
            : Loc.T("cli.wait_for_the_proctor_to_start_the_exam");
        Screen = AppScreen.Waiting;
    }

    [RelayCommand]
    private async Task StartExam(SubjectListItemDto? item)
    {
        // Ignored when an exam is already on screen, which stops an automatic start and a click
        // from both opening it.
        if (item is null || Screen == AppScreen.Exam) return;
        JoinExamResult? r;
        try { r = await _hub.JoinSubjectAsync(item.SubjectId, Machine); }
        catch (Exception ex) { r = new JoinExamResult(false, ex.Message, null); }
        if (r is { Ok: true, Paper: { } paper })
        {
            _switchPending = false;
            BeginExam(item, paper);
            return;
        }
        if (r?.Message == JoinSignals.SwitchPending)
        {
            // Another machine holds the paper: wait here, asking again, until the proctor decides.
            (_waiting, _switchPending, WaitingTitle) = (item, true, item.Title);
            WaitingText = Loc.T("cli.this_paper_is_open_on_another_machine");
            Screen = AppScreen.Waiting;
            return;
        }
        // Any other failure leaves the waiting room for the subject list and shows the reason.
        _switchPending = false;
        if (Screen == AppScreen.Waiting) Screen = AppScreen.Subjects;
        SubjectList.HasError = true;
        SubjectList.StatusText = r?.Message == JoinSignals.SwitchDenied ? Loc.T("cli.the_proctor_refused_the_machine_switch")
            : r?.Message ?? Loc.T("cli.connection_to_the_server_lost_retrying_3");
    }

    [RelayCommand]
    private async Task BackToSubjects()
    {
        if (_switchPending && _waiting is { } w)
        {
            _switchPending = false;
            // A failed cancel is ignored; the candidate returns to the list anyway.
            try { await _hub.CancelSwitchAsync(w.SubjectId); } catch { }
        }
        _waiting = null;
        IsMachineLocked = false;
        ResultDetail = null;
        Screen = AppScreen.Subjects;
        await RefreshSubjectsAsync();
    }

    [RelayCommand]
    private void Exit()
    {
        // The forced switch lifts kiosk even if a paper asked for it, so the window can close.
        App?.SetKiosk(false, overrideForce: true);
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Close();
    }

    // ── Hub callbacks (they arrive off the UI thread) ──
    private void HookHub()
    {
        // Each handler posts to the UI thread, as the hub raises events on its own threads.
        _hub.Message += m => Ui(() => ProctorMessage = m);
        _hub.TimeAdjusted += t => Ui(() => OnTimeAdjusted(t));
        _hub.ForceCollect += r => Ui(() => { NoticeText = r; _ = SubmitAsync(); });
        _hub.Suspended += m => Ui(() => LockMachine(m, suspended: true));
        _hub.SessionTakenOver += m => Ui(() => LockMachine(m));
        _hub.ExitApproved += m => Ui(() => OnExitApproved(m));
        _hub.SubjectStateChanged += (_, _) => Ui(() => { if (_student != null) _ = RefreshSubjectsAsync(); });
        _hub.MySubjectsChanged += sid => Ui(() => { if (_student != null) _ = RefreshSubjectsAsync(); });
        // Passed straight to prefetch, without going through the UI thread.
        _hub.AssetManifestChanged += (sid, v) => _prefetch.OnManifestChanged(sid, v);
        // Awaited on the hub's side, not posted to the UI thread.
        _hub.Reconnected += OnReconnectedAsync;
    }

    /// <summary>A reconnect is a new hub connection: sign in and join the open paper again, before the answer resync.</summary>
    private async Task OnReconnectedAsync()
    {
        try
        {
            // Nothing to restore before anyone has signed in.
            if (_student is null) return;
            await _hub.LoginAsync(_student.Code, _signedInPassword, Machine);
            // The paper is rebound only while an exam is open and not submitted, and
            // PaperReadyAsync follows only a successful rebind.
            if (_exam is { } e && !_submitted && await _hub.JoinSubjectAsync(e.Item.SubjectId, Machine, isRebind: true) is { Ok: true })
                await _hub.PaperReadyAsync();
            _ = _clock.SyncAsync();
        }
        catch (Exception ex) { Log(ex.Message); }
    }

    private void Tick()
    {
        var online = _hub.IsConnected;
        // On the connect screen the connected flag is left to ConnectAsync.
        if (IsServerConnected != online && (Screen != AppScreen.Connect)) IsServerConnected = online;
        SubjectList.IsOnline = online;
        // The first offline tick sets the time and later ones keep it; coming online clears it.
        _offlineSince = online ? null : _offlineSince ?? DateTime.UtcNow;
        var lost = Screen == AppScreen.Exam && _offlineSince is not null;
        // For the first 10 seconds offline the exam shows reconnecting; at 12 seconds it shows
        // connection lost.
        IsReconnecting = lost && DateTime.UtcNow - _offlineSince!.Value < TimeSpan.FromSeconds(10);
        IsConnectionLost = lost && !IsReconnecting;
        if (Screen == AppScreen.Exam) TickExam();
        // A pending machine switch asks again every few seconds.
        if (Screen == AppScreen.Waiting && _switchPending && _waiting is { } w && ++_ticks % 3 == 0)
            _ = StartExam(w);
    }

    // ── App hooks ──
    public async Task FlushBeforeCloseAsync()
    {
        // Both flushes start together; a missing session or practical manager counts as already
        // done.
        var flush = Task.WhenAll(_session?.FlushAsync() ?? Task.CompletedTask, _practical?.FlushAsync() ?? Task.CompletedTask);
        // Closing never waits more than 3 s for the network.
        await Task.WhenAny(flush, Task.Delay(3000));
    }

    public void OnUpdateDownloaded(AppUpdater.PendingUpdate update)
    {
        _pendingUpdate = update;
        // Only noted here; ApplyPendingUpdateOnClose installs it when the app closes.
        NoticeText = Loc.F("cli.update_downloaded_it_installs_when_you", update.Version);
    }

    public void ApplyPendingUpdateOnClose() => _pendingUpdate?.ApplyOnClose();

    public void ShutdownPrefetch() => _prefetch.Stop();

    /// <summary>
    /// Null when the running application is not this App, so every call on it is skipped.
    /// </summary>
    private static App? App => Application.Current as App;

    /// <summary>
    /// Posts without waiting, so callers on hub threads return at once.
    /// </summary>
    private static void Ui(Action a) => Dispatcher.UIThread.Post(a);

    private static void Log(string message) => Trace.WriteLine(message);
}
