/*
 * Backs the detail dialog for one candidate, found by id, during a live exam. The constructor
 * reads the candidate from the current dashboard snapshot. When the server has an answer sheet, it
 * also compiles that sheet once into HTML, using the stored report definition (or the default) and
 * the organisation details. Every proctor command goes through Act: it calls the server, records
 * either success or the exception message, and then reloads the snapshot so all status-dependent
 * properties are raised again. View picks the answers, history or violation pane, and Changed
 * tells the caller whether any action succeeded.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.App.Reports;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Dashboard;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>
/// One candidate: their answer sheet, the history of their answers, and the proctor's actions
/// (add time, collect, let back in, retake, penalties, suspension, offline submission).
/// </summary>
public sealed partial class CandidateDetailDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly long _id;
    /// <summary>
    /// Snapshot row for this candidate, or null when the snapshot no longer holds the id. In that
    /// case the text properties return empty strings and every status comparison sees an empty
    /// status.
    /// </summary>
    private DashboardCandidate? _candidate;

    public CandidateDetailDialogViewModel(AppState state, long candidateId)
    {
        _state = state; _id = candidateId;
        // Load runs before the sheet is read, so the name, status and button bindings are already
        // filled when the dialog is built.
        Load();
        var sheet = state.Server.AnswerSheet(candidateId);
        // The server returns no sheet for a candidate without a paper, and HasPaper then decides
        // between ShowPaperView and ShowNoPaperState.
        HasPaper = sheet != null;
        if (sheet != null)
        {
            // The report compiles a collection of candidates, so the single sheet is wrapped in
            // one to reuse the same answer-sheet report.
            var data = new AnswerSheetData();
            data.Candidates.Add(sheet);
            // A saved definition is used when LoadDefinition returns one; otherwise the built-in
            // default applies.
            DocumentHtml = AnswerSheetReport.Compile(ReportStore.LoadDefinition(AnswerSheetReport.Key) ?? AnswerSheetReport.DefaultDefinition(), data, ReportStore.LoadOrg());
        }
    }

    private void Load()
    {
        // Taken from a fresh snapshot on every call, so values reflect the server's state after an
        // action rather than when the dialog opened.
        _candidate = _state.Snapshot().Candidates.FirstOrDefault(c => c.Id == _id);
        // These are computed properties with no backing field, so their change events must be
        // raised by hand. A new property that depends on _candidate has to be added here, or the
        // view keeps showing its old value after an action.
        foreach (var p in new[] { nameof(Name), nameof(StatusText), nameof(DetailLine), nameof(RemainingTimeText), nameof(IsFinished),
                     nameof(IsSuspended), nameof(CanAddTime), nameof(CanCollectPaper), nameof(CanReset), nameof(CanRetake),
                     nameof(ResetButtonText), nameof(HasViolation), nameof(ViolationText), nameof(ViolationReason),
                     nameof(RawScoreText), nameof(DeductionText), nameof(FinalScoreText), nameof(CanImportOffline) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Empty when the candidate is missing, so checks against ExamStatus values are simply false
    /// instead of failing on null.
    /// </summary>
    private string CandidateStatus => _candidate?.Status ?? "";
    public bool HasPaper { get; }
    public string DocumentHtml { get; } = "";
    public string BaseUri => _state.Server.ExamBaseUri;
    /// <summary>
    /// Set only after a successful action or a successful offline import; the caller reads it after
    /// the dialog closes.
    /// </summary>
    public bool Changed { get; private set; }

    public string Name => _candidate is null ? "" : $"{_candidate.Sbd} · {_candidate.FullName}";
    public string StatusText => CandidateStatus;
    public string DetailLine => _candidate is null ? "" : $"{_candidate.Code} · {_candidate.RoomName} {_candidate.SeatNo} · {_candidate.SlotName} · {_candidate.TestName} · {_candidate.Answered}/{_candidate.Expected}";
    /// <summary>
    /// Integer division drops leftover seconds: DurationMin 45 with ExtraSeconds 330 shows "45' +
    /// 5'".
    /// </summary>
    public string RemainingTimeText => _candidate is null ? "" : $"{_candidate.DurationMin}' + {_candidate.ExtraSeconds / 60}'";
    public bool IsFinished => CandidateStatus == ExamStatus.Finished;
    /// <summary>A suspension is a 100% penalty.</summary>
    public bool IsSuspended => _state.Server.Candidate(_id) is { Penalty: >= 100 };

    // ---- the three views ----
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsAnswersView), nameof(IsHistoryView), nameof(IsViolationView), nameof(ShowPaperView), nameof(ShowNoPaperState), nameof(ShowActions))]
    private int _view;
    /// <summary>
    /// View values 0, 1 and 2 map to the answers, history and violation panes; the actions bar only
    /// shows on the answers pane.
    /// </summary>
    public bool IsAnswersView => View == 0;
    public bool IsHistoryView => View == 1;
    public bool IsViolationView => View == 2;
    public bool ShowPaperView => IsAnswersView && HasPaper;
    public bool ShowNoPaperState => IsAnswersView && !HasPaper;
    public bool ShowActions => IsAnswersView;
    public bool CanHandleViolation => _candidate != null && CandidateStatus != ExamStatus.NotLogin;
    [RelayCommand] private void ShowAnswers() => View = 0;
    [RelayCommand] private void ShowHistory() => View = 1;
    [RelayCommand] private void ShowViolation() => View = 2;

    // ---- history ----
    public ObservableCollection<AnswerTimelineEntry> Timeline { get; } = new();
    [ObservableProperty] private string _historySummary = "";

    /// <summary>
    /// Refills the existing collection in place so the bound list keeps the same instance.
    /// </summary>
    public async Task LoadTimelineAsync()
    {
        var entries = await _state.Server.AnswerTimelineAsync(_id);
        Timeline.Clear();
        foreach (var e in entries) Timeline.Add(e);
        // The summary is the total entry count, then the count of distinct question numbers. For
        // example, entries for questions 1, 1 and 2 give "3 · 2".
        HistorySummary = $"{entries.Count} · {entries.Select(e => e.Number).Distinct().Count()}";
    }

    public void OpenPracticalFolder(int questionId)
    {
        // Folder layout is ExamDirectory/practical/subject id/candidate id/question id. Subject id
        // 0 is used when the candidate is not in the snapshot.
        var dir = Path.Combine(_state.Server.ExamDirectory, "practical", (_candidate?.SubjectId ?? 0).ToString(), _id.ToString(), questionId.ToString());
        // Opened through the shell only when the folder exists; otherwise nothing happens.
        if (Directory.Exists(dir)) Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
    }

    // ---- actions ----
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ActionMessage))] private string _actionStatus = "";
    public string ActionMessage => ActionStatus;
    public IReadOnlyList<int> QuickMinuteOptions { get; } = [5, 10, 15, 30];
    [ObservableProperty] private int? _selectedQuickMinutes;
    [ObservableProperty] private string _addMinutesText = "";
    /// <summary>
    /// A quick choice is copied into the text box, so AddTime only ever reads the text. Clearing
    /// the choice to null leaves the text as it is.
    /// </summary>
    partial void OnSelectedQuickMinutesChanged(int? value) { if (value is int m) AddMinutesText = m.ToString(); }

    public bool CanAddTime => CandidateStatus == ExamStatus.Testing || CandidateStatus == ExamStatus.NotLogin;
    public bool CanCollectPaper => CandidateStatus == ExamStatus.Testing;
    public bool CanReset => _candidate != null && CandidateStatus != ExamStatus.NotLogin;
    public bool CanRetake => CandidateStatus == ExamStatus.Finished;
    public bool CanImportOffline => CandidateStatus != ExamStatus.Finished;
    /// <summary>
    /// Order matters: suspension is checked first, then finished, and any other state gets the
    /// re-enter label.
    /// </summary>
    public string ResetButtonText => IsSuspended ? Loc.T("srv.lift_suspension_2") : IsFinished ? Loc.T("srv.let_continue_2") : Loc.T("srv.let_re_enter");

    /// <summary>
    /// Exceptions from the action become the status message and leave Changed untouched. Load runs
    /// either way, so the buttons match whatever state the server ended in.
    /// </summary>
    private async Task Act(Func<Task> action)
    {
        try { await action(); ActionStatus = Loc.T("srv.finished"); Changed = true; }
        catch (Exception ex) { ActionStatus = ex.Message; }
        Load();
    }

    [RelayCommand]
    private Task AddTime() => int.TryParse(AddMinutesText, out var m) && m != 0
        ? Act(() => _state.Server.AddTimeToCandidateAsync(_id, m * 60)) : Task.CompletedTask;

    [RelayCommand]
    private async Task CollectPaper()
    {
        // Act has already set the finished message; it is replaced below when the candidate is not
        // online.
        await Act(() => _state.Server.ForceCollectCandidateAsync(_id));
        // Not on the paper now: the collect waits until the candidate is back on it.
        if (!_state.Server.State.IsOnline(_id)) ActionStatus = Loc.T("srv.collect_waits_for_the_candidate");
    }
    /// <summary>
    /// ResetCandidate is synchronous, so it is wrapped in a completed task to fit Act.
    /// </summary>
    [RelayCommand] private Task Reset() => Act(() => { _state.Server.ResetCandidate(_id); return Task.CompletedTask; });
    [RelayCommand] private Task Retake() => Act(() => _state.Server.RetakeCandidateAsync(_id));

    public async Task<OfflineImport> ImportOfflineSubmissionAsync(string path)
    {
        // Does not go through Act. The server's message is returned to the caller instead of being
        // shown in ActionStatus.
        var r = await _state.Server.ImportOfflineSubmissionAsync(path, _id);
        if (r.Ok) Changed = true;
        Load();
        // Read after the import and reload, so the sheet includes the imported answers. Without a
        // sheet, scale, raw and raw maximum are all 0.
        var sheet = _state.Server.AnswerSheet(_id);
        return new OfflineImport(r.Ok, r.Message, r.Sbd, r.FullName, r.Answered, r.Score,
            sheet?.MaxScore ?? 0, sheet?.Rows.Sum(x => x.Score) ?? 0, sheet?.Rows.Sum(x => x.MaxScore) ?? 0);
    }

    // ---- violations ----
    [ObservableProperty] private string _violationReasonInput = "";
    public bool HasViolation => _candidate is { Penalty: > 0 };
    public bool CanDeductScore => CanHandleViolation;
    public bool CanStop => CandidateStatus == ExamStatus.Testing;
    public bool CanSuspend => CandidateStatus == ExamStatus.Testing;
    /// <summary>
    /// Empty when there is no penalty, whereas DeductionText shows "0%" in that case.
    /// </summary>
    public string ViolationText => HasViolation ? $"-{_candidate!.Penalty}%" : "";
    public string ViolationReason => _state.Server.Candidate(_id)?.PenaltyReason ?? "";
    /// <summary>
    /// "0.##" keeps at most two decimals (7.5 shows "7.5", 8 shows "8"); a missing raw score shows
    /// "—".
    /// </summary>
    public string RawScoreText => _state.Server.Candidate(_id)?.RawScore is double r ? r.ToString("0.##") : "—";
    public string DeductionText => HasViolation ? $"-{_candidate!.Penalty}%" : "0%";
    public string FinalScoreText => _candidate?.SumScore is double s ? s.ToString("0.##") : "—";

    /// <summary>
    /// The reason box text is passed as typed, even when empty.
    /// </summary>
    [RelayCommand] private Task Deduct25() => Act(() => _state.Server.ApplyPenaltyAsync(_id, 25, ViolationReasonInput));
    [RelayCommand] private Task Deduct50() => Act(() => _state.Server.ApplyPenaltyAsync(_id, 50, ViolationReasonInput));
    [RelayCommand] private Task StopNoDeduction() => Act(() => _state.Server.StopCandidateNoPenaltyAsync(_id, ViolationReasonInput));
    [RelayCommand] private Task Suspend() => Act(() => _state.Server.SuspendCandidateAsync(_id, ViolationReasonInput));
    /// <summary>
    /// ClearPenalty is synchronous, so it is wrapped in a completed task to fit Act.
    /// </summary>
    [RelayCommand] private Task ClearViolation() => Act(() => { _state.Server.ClearPenalty(_id); return Task.CompletedTask; });
}

/// <summary>What importing an offline submission (.stsub) gave: the candidate, the answers taken, the score.</summary>
public sealed record OfflineImport(bool Ok, string Message, string Sbd, string Name, int Answered, string Converted,
    double Scale, double Raw, double RawMax);
