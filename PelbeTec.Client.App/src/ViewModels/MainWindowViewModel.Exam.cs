/*
 * Runs one open exam paper inside the main view model. BeginExam turns the paper into question
 * view models, merges server and local answers, splits them into pages by display mode and starts
 * the practical services. GoTo and ShowPage move between pages and lock pages left behind in
 * sequential modes. TickExam, driven by the one-second timer, refreshes the clock, submits at zero
 * and moves timed pages on. SubmitAsync flushes recording, files and answers before handing in,
 * then goes to FinishExamAsync or to the failed state with offline export. BeginExam sets the
 * shared exam state and EndExam tears it down.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Client.Core;
using PelbeTec.Paper;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;
using PelbeTec.Shared.Offline;
using PelbeTec.Shared.Time;

namespace PelbeTec.Client.App.ViewModels;

/// <summary>The exam screen: paper, pages and sections, timer, answers, flags, submission.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// A non-null _exam is what marks an exam as running for TickExam, OnTimeAdjusted,
    /// OnExitApproved and LockMachine.
    /// </summary>
    private sealed record OpenExam(SubjectListItemDto Item, ExamPaperDto Paper);

    private OpenExam? _exam;
    private SubjectTimeInfo? _time;
    private LocalAnswerStore? _store;
    private ExamClientSession? _session;
    private PracticalSessionManager? _practical;
    private ProcessGuard? _guard;
    private AudioRecorder? _recorder;
    private readonly AudioPlayer _player = new();
    /// <summary>
    /// Each inner list is one page of top-level questions; _pageParts runs parallel to it, holding
    /// the part of page i or null.
    /// </summary>
    private List<List<QuestionViewModel>> _pages = [];
    private List<ExamPartDto?> _pageParts = [];
    /// <summary>
    /// The first time each page index was shown; ShowPage uses TryAdd, so coming back to a page
    /// does not restart its timer.
    /// </summary>
    private readonly Dictionary<int, DateTime> _pageStart = new();
    /// <summary>
    /// Time limit in seconds for a page index in the timed modes, null in the others.
    /// </summary>
    private Func<int, int>? _pageSeconds;
    /// <summary>
    /// _submitted stops ticking, web answers and a second hand-in once the paper is accepted or
    /// collected.
    /// </summary>
    private bool _sequential, _submitted;
    /// <summary>
    /// -1 means no page is shown yet, so the first GoTo always loads its page; _recordingQid lets
    /// SubmitAsync stop a recording still running.
    /// </summary>
    private int _pageIndex = -1, _recordingQid;
    private QuestionViewModel? _current;

    /// <summary>Raised with the question to scroll to; true when its page is being reloaded first.</summary>
    public event Action<int, bool>? ScrollToQuestionRequested;

    [ObservableProperty] private IReadOnlyList<QuestionViewModel>? _currentPageQuestions;
    [ObservableProperty] private string? _currentPageGr;
    [ObservableProperty] private double _questionFontSize = 17;
    [ObservableProperty] private string? _webBaseUrl;
    [ObservableProperty] private IReadOnlyList<QuestionViewModel> _questions = [];
    [ObservableProperty] private IReadOnlyList<NavSectionViewModel> _navSections = [];
    [ObservableProperty] private bool _hasSections;
    [ObservableProperty] private string _examTitle = "";
    [ObservableProperty] private string _examSubtitle = "";
    [ObservableProperty] private string _timeRemainingText = "";
    [ObservableProperty] private bool _isTimeLow;
    [ObservableProperty] private string _flaggedSummary = "";
    [ObservableProperty] private bool _hasFlaggedQuestions;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _questionPositionText = "";
    [ObservableProperty] private bool _canFlag;
    [ObservableProperty] private bool _canRequestExit;
    [ObservableProperty] private bool _isConnectionLost;
    [ObservableProperty] private bool _isReconnecting;
    [ObservableProperty] private string? _proctorMessage;
    [ObservableProperty] private string? _noticeText;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowInfoBanner))] private string? _infoBannerText;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsQuestionVisible))] private bool _isSubmitting;
    [ObservableProperty] private string _submitStatusText = "";
    [ObservableProperty] private bool _isSubmitFailed;
    [ObservableProperty] private bool _canExportSubmission;
    [ObservableProperty] private bool _isHighContrast;
    [ObservableProperty] private bool _isInputMethodVisible;

    /// <summary>Vietnamese typing in the page: 0 off, 1 TELEX, 2 VNI.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(InputMethodIndex))] private int _imeMode;

    /// <summary>
    /// Mirrors ImeMode under another name; ImeMode's change notification also raises this one.
    /// </summary>
    public int InputMethodIndex { get => ImeMode; set => ImeMode = value; }

    public bool ShowInfoBanner => !string.IsNullOrEmpty(InfoBannerText);

    /// <summary>The web view is native and would cover the submitting overlay, so it hides meanwhile.</summary>
    public bool IsQuestionVisible => !IsSubmitting;

    private void BeginExam(SubjectListItemDto item, ExamPaperDto paper)
    {
        // Reset for a new paper, so nothing from an earlier exam in this run carries over.
        _exam = new OpenExam(item, paper);
        (_time, _submitted, _pageIndex, _current) = (paper.Time, false, -1, null);
        (IsSubmitting, IsSubmitFailed, CanExportSubmission, ProctorMessage, NoticeText, InfoBannerText) = (false, false, false, null, null, null);
        // Kiosk is switched on only when the paper asks for it; EndExam switches it off.
        if (paper.KioskMode) App?.SetKiosk(true);
        _prefetch.UseKeys(paper);
        WebBaseUrl = _prefetch.WebBaseUrl;

        // The store is made once and reused by every later exam in this run.
        _store ??= new LocalAnswerStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTecExam", "answers.db"));
        // The earlier session is disposed before its replacement takes over the hub and store.
        _session?.Dispose();
        _session = new ExamClientSession(_hub, _store);
        _session.Begin(paper.CandidateId, paper.Attempt);

        // Questions numbered on through their children; answers from the server, then the newer local ones.
        var qs = new List<QuestionViewModel>();
        // Numbers run on through children: a first question with LeafCount 3 takes 1 to 3 and the
        // next one starts at 4.
        var no = 1;
        foreach (var dto in paper.Questions)
        {
            var q = QuestionViewModel.Create(no, dto);
            no += q.LeafCount;
            qs.Add(q);
        }
        // One saved answer per question id is expected; ToDictionary throws on a repeated id.
        var answers = paper.SavedAnswers.ToDictionary(a => a.QuestionId, a => (string?)a.AnswersText);
        // A local answer overwrites the server's answer for the same id.
        foreach (var (id, text) in _session.LocalAnswers()) answers[id] = text;
        foreach (var q in qs)
        {
            // A paragraph question restores from a JSON object of child id strings to answers,
            // holding only the children that have one; others get their own answer or null.
            q.Restore(q is ParagraphQuestionViewModel p
                ? JsonSerializer.Serialize(p.Children.Where(c => answers.ContainsKey(c.Id)).ToDictionary(c => c.Id.ToString(), c => answers[c.Id]))
                : answers.GetValueOrDefault(q.Id));
            q.AnswerChanged += OnAnswerChanged;
        }
        Questions = qs;
        // Answers kept here from an earlier run of this paper are sent again (the server keeps the newer).
        _ = _session.ResyncAllAsync();

        // Pages are built before GoTo below, which needs them to find the first question's page.
        BuildPages(paper, qs);
        StartPractical(paper);
        ExamTitle = paper.SubjectTitle;
        ExamSubtitle = $"{paper.CandidateName} · {item.Sbd}";
        IsInputMethodVisible = Loc.Language == "vi" || _prefs.ShowVietnameseTyping;
        (CanFlag, CanRequestExit) = (qs.Count > 0, true);
        UpdateProgress();
        Screen = AppScreen.Exam;
        // With _pageIndex at -1 this shows page 0 and scrolls to the first question.
        if (qs.Count > 0) GoTo(qs[0]);
        // Fills the timer text at once instead of after the next one-second tick.
        TickExam();
        // Only now, with the paper on screen, may the proctor's waiting commands (a message, a collect) arrive.
        _ = _hub.PaperReadyAsync();
    }

    /// <summary>Pages by display mode: one per part, one per question, or one for all; parts become sections.</summary>
    private void BuildPages(ExamPaperDto paper, List<QuestionViewModel> qs)
    {
        // A paper without display settings puts every question on one page.
        var mode = paper.Display?.Mode ?? ExamDisplayMode.All;
        var parts = paper.Display?.Parts ?? [];
        ExamPartDto? PartOf(QuestionViewModel q) => parts.FirstOrDefault(p => p.QuestionIds.Contains(q.Id));
        // Part paging needs at least one part; a ByPart paper with no parts falls through to a
        // single page.
        var byPart = mode is ExamDisplayMode.ByPart or ExamDisplayMode.ByPartTimed && parts.Count > 0;
        // Parts matching no question are dropped, so page indices can differ from part indices; a
        // question in no part lands on no page and GoTo ignores it.
        _pages = byPart ? parts.Select(p => qs.Where(q => p.QuestionIds.Contains(q.Id)).ToList()).Where(l => l.Count > 0).ToList()
            : mode is ExamDisplayMode.ByQuestion or ExamDisplayMode.ByQuestionTimed ? qs.Select(q => new List<QuestionViewModel> { q }).ToList()
            : [qs];
        // A page's part is the part holding its first question.
        _pageParts = _pages.Select(p => p.Count > 0 ? PartOf(p[0]) : null).ToList();
        // Plain ByQuestion is the only paged mode that lets the candidate go back.
        _sequential = mode is ExamDisplayMode.ByPart or ExamDisplayMode.ByPartTimed or ExamDisplayMode.ByQuestionTimed;
        // A page whose part or duration is missing gets 0 seconds, which TickExam treats as
        // already elapsed; Display is non-null in the timed modes, since mode came from it.
        _pageSeconds = mode switch
        {
            ExamDisplayMode.ByPartTimed => i => _pageParts[i]?.DurationSec ?? 0,
            ExamDisplayMode.ByQuestionTimed => _ => paper.Display!.PerQuestionSec,
            _ => null,
        };
        // Page start times from an earlier paper would otherwise time the new pages.
        _pageStart.Clear();
        // Section i is built for page i, the index ShowPage and TickExam use for IsActive and
        // TimerText.
        NavSections = byPart ? _pages.Select((p, i) => new NavSectionViewModel(i, _pageParts[i]?.Name ?? "", p, _pageSeconds != null)).ToList() : [];
        // A single section needs no section navigation.
        HasSections = NavSections.Count > 1;
    }

    /// <summary>
    /// Both practical services are disposed first, so a paper without a practical part leaves none
    /// running.
    /// </summary>
    private void StartPractical(ExamPaperDto paper)
    {
        _practical?.Dispose();
        _guard?.Dispose();
        (_practical, _guard) = (null, null);
        // Nothing starts without a practical section or a server address to send files to.
        if (paper.Practical is not { } p || _serverBaseUrl is null) return;
        _practical = new PracticalSessionManager(p, _serverBaseUrl, paper.CandidateId,
            onStatus: s => Ui(() => InfoBannerText = s),
            onFolderState: (qid, has) => Ui(() => OnFolderState(qid, has)), log: Log);
        // The process guard runs only when the paper lists programs to close.
        if (p.ProcessBlacklist.Count > 0)
            _guard = new ProcessGuard(p.ProcessBlacklist, name => Ui(() => NoticeText = Loc.F("cli.a_forbidden_program_was_closed", name)));
    }

    /// <summary>
    /// Only file-submission questions are handled; an unchanged state returns early, so repeated
    /// reports do not rebuild the page.
    /// </summary>
    private void OnFolderState(int qid, bool hasFiles)
    {
        if (FindQuestion(qid) is not FileSubmissionQuestionViewModel f || f.HasFiles == hasFiles) return;
        f.SetHasFiles(hasFiles);
        UpdateProgress();
        // The page is rebuilt only when the question is on it, directly or as a paragraph child.
        if (CurrentPageQuestions?.Any(q => q == f || q is ParagraphQuestionViewModel p && p.Children.Contains(f)) == true)
            Reload(qid);
    }

    private void OnAnswerChanged(int id, string? text)
    {
        // Null becomes an empty string, so the session always receives text.
        _session?.SetAnswer(id, text ?? "");
        UpdateProgress();
    }

    /// <summary>
    /// Looks through top-level questions and one level of paragraph children, returning the first
    /// question with the id.
    /// </summary>
    private QuestionViewModel? FindQuestion(int id)
    {
        foreach (var q in Questions)
        {
            if (q.Id == id) return q;
            if (q is ParagraphQuestionViewModel p && p.Children.FirstOrDefault(c => c.Id == id) is { } c) return c;
        }
        return null;
    }

    private void UpdateProgress()
    {
        // Counts top-level questions, so a paragraph counts once however many children it has; for
        // example 3 of 10 answered.
        ProgressText = Loc.F("common.answered", Questions.Count(q => q.IsAnswered), Questions.Count);
        foreach (var s in NavSections) s.UpdateProgress();
        var flagged = Questions.Count(q => q.IsFlagged);
        (FlaggedSummary, HasFlaggedQuestions) = (Loc.F("cli.flagged_count", flagged), flagged > 0);
    }

    // ── Called by ExamView ──
    public void ApplyWebAnswer(int qid, string? value)
    {
        // Answers from the page are ignored after hand-in and for locked questions on pages
        // already left.
        if (!_submitted && FindQuestion(qid) is { IsLocked: false } q) q.Restore(value);
    }

    public void SetFlag(int qid, bool on)
    {
        // An unknown id changes no flag but still refreshes the counts.
        if (FindQuestion(qid) is { } q) q.IsFlagged = on;
        UpdateProgress();
    }

    public void OpenPracticalFolder(int qid) => _practical?.OpenFolder(qid);

    public void StartRecording(int qid)
    {
        // Only one recorder lives at a time; the question id is kept so SubmitAsync can stop this
        // recording.
        _recorder?.Dispose();
        (_recorder, _recordingQid) = (new AudioRecorder(), qid);
        NoticeText = _recorder.Start() ? Loc.T("cli.recording_press_stop_when_done") : Loc.T("cli.no_microphone_found");
    }

    public async Task StopRecordingAsync(int qid)
    {
        // Returns unless a recording is running; the recording is saved under the qid passed in.
        if (_recorder is not { IsRecording: true } rec) return;
        var path = await rec.StopAsync();
        rec.Dispose();
        _recorder = null;
        NoticeText = null;
        if (path is null || _practical is null) return;
        await _practical.SaveRecordingAsync(qid, await File.ReadAllBytesAsync(path));
        // A failed delete is ignored, as the bytes are already handed to the practical session.
        try { File.Delete(path); } catch { }
    }

    public void PlayRecording(int qid)
    {
        if (_practical?.GetRecordingPath(qid) is { } path) _player.Toggle(path);
    }

    /// <summary>The .stsub file of the answers kept on this machine, sealed with the paper's export key.</summary>
    public (string, byte[])? BuildOfflineSubmission()
    {
        // No export key or no session gives null, the caller's signal that no file can be made.
        if (_exam is not { Paper.ExportKey: { } key } e || _session is null) return null;
        var answers = _session.Snapshot().Select(a => new OfflineAnswer(a.QuestionId, a.AnswersText, a.ClientSeq)).ToList();
        // The manifest carries the answer count and the packing time in UTC ticks.
        var manifest = new OfflineManifest(OfflineSubmissionCodec.CurrentVersion, e.Paper.CandidateId, e.Item.SubjectId, e.Paper.Attempt,
            e.Item.Sbd, e.Paper.CandidateName, e.Paper.SubjectTitle, DateTime.UtcNow.Ticks, answers.Count);
        // The export key arrives as base64; text that is not valid base64 makes Convert throw.
        var bytes = OfflineSubmissionCodec.Pack(manifest, new OfflinePayload(answers), Convert.FromBase64String(key));
        // The file name is the candidate number and subject id joined by an underscore, for
        // example A12_7 followed by the codec's extension.
        return ($"{e.Item.Sbd}_{e.Item.SubjectId}{OfflineSubmissionCodec.FileExtension}", bytes);
    }

    public void OnOfflineExportSaved(string? path)
        => NoticeText = path is null ? Loc.T("cli.the_submission_file_was_not_saved") : Loc.F("cli.submission_file_saved_to", path);

    // ── Navigation ──
    [RelayCommand]
    private void NavigateToQuestion(QuestionViewModel? q)
    {
        if (q is not null) GoTo(q);
    }

    [RelayCommand]
    private void Previous() => Step(-1);

    [RelayCommand]
    private void Next() => Step(1);

    private void Step(int by)
    {
        // Steps through the flat top-level list: from index 4, Next goes to 5; past either end, or
        // with no current question, nothing happens.
        var i = _current is null ? -1 : Questions.ToList().IndexOf(_current) + by;
        if (i >= 0 && i < Questions.Count) GoTo(Questions[i]);
    }

    private void GoTo(QuestionViewModel q)
    {
        // A locked question or one on no page is ignored and the current question stays as it was.
        var page = _pages.FindIndex(p => p.Contains(q));
        if (q.IsLocked || page < 0) return;
        if (_current is not null) _current.IsCurrent = false;
        (_current, q.IsCurrent) = (q, true);
        // The page loads only when it changes; the flag tells the view whether to wait for the
        // reload before scrolling.
        var reload = page != _pageIndex;
        if (reload) ShowPage(page);
        ScrollToQuestionRequested?.Invoke(q.Id, reload);
        // The total is the sum of LeafCount, matching the numbering in BeginExam, as in Question 4
        // / 12.
        QuestionPositionText = $"{Loc.T("cli.question")} {q.DisplayLabel} / {Questions.Sum(x => x.LeafCount)}";
    }

    /// <summary>
    /// Every question on an earlier page is locked, including pages skipped by a jump forward.
    /// </summary>
    private void ShowPage(int page)
    {
        // In a sequential paper the pages left behind are closed.
        if (_sequential)
            foreach (var q in _pages.Take(page).SelectMany(p => p)) q.IsLocked = true;
        _pageIndex = page;
        _pageStart.TryAdd(page, DateTime.UtcNow);
        for (var i = 0; i < NavSections.Count; i++) NavSections[i].IsActive = i == page;
        // The part's HTML, or null when the page has no part.
        CurrentPageGr = _pageParts[page]?.Html;
        CurrentPageQuestions = _pages[page];
    }

    /// <summary>Builds the current page again (a flag or a file state changed outside the page).</summary>
    private void Reload(int scrollTo)
    {
        // Notifies for the unchanged list so the view builds the page again.
        OnPropertyChanged(nameof(CurrentPageQuestions));
        ScrollToQuestionRequested?.Invoke(scrollTo, true);
    }

    [RelayCommand]
    private void ToggleFlag()
    {
        if (_current is null) return;
        SetFlag(_current.Id, !_current.IsFlagged);
        Reload(_current.Id);
    }

    [RelayCommand]
    private void DismissNotice() => NoticeText = null;

    [RelayCommand]
    private async Task RequestExit()
    {
        // The exit button is disabled only once the request reached the server; an error shows its
        // message and leaves it enabled.
        try
        {
            await _hub.RequestExitAsync();
            CanRequestExit = false;
            NoticeText = Loc.T("cli.exit_requested_wait_for_the_proctor");
        }
        catch (Exception ex) { NoticeText = ex.Message; }
    }

    // ── Time ──
    private void OnTimeAdjusted(SubjectTimeInfo t)
    {
        // Example: extra time going from 300 to 900 seconds adds 600, shown as 10 minutes; a cut
        // shows no notice but is still applied.
        if (_exam is null) return;
        var added = t.ExtraSeconds - (_time?.ExtraSeconds ?? 0);
        _time = t;
        if (added > 0) NoticeText = Loc.F("cli.the_proctor_added_minutes", Math.Round(added / 60.0, 1));
        // Ticks at once so the new remaining time shows without waiting a second.
        TickExam();
    }

    private void TickExam()
    {
        if (_exam is null || _time is null || _submitted) return;
        // Remaining time runs on the estimated server clock, so the local clock's error does not
        // change it.
        var now = _clock.EstimateServerUtcNow();
        var left = SubjectClock.RemainingSeconds(_time, _exam.Paper.CandidateStartUtc, now);
        TimeRemainingText = Clock(left);
        // Under five minutes left counts as low.
        IsTimeLow = left < 300;
        // Called on every tick at zero; while a submission runs SubmitAsync returns at once, so
        // only one hand-in is started.
        if (left <= 0) { _ = SubmitAsync(); return; }
        // A timed part or question moves on by itself when its own time is up.
        if (_pageSeconds is { } secs && _pageStart.TryGetValue(_pageIndex, out var start))
        {
            // Page time uses local UTC against the local start kept in _pageStart; for example a
            // 120-second part shown 130 seconds ago has -10 left and moves on.
            var pageLeft = secs(_pageIndex) - (DateTime.UtcNow - start).TotalSeconds;
            if (_pageIndex < NavSections.Count) NavSections[_pageIndex].TimerText = Clock(pageLeft);
            // The last page never moves on by itself; only the overall clock ends it.
            if (pageLeft <= 0 && _pageIndex < _pages.Count - 1) GoTo(_pages[_pageIndex + 1][0]);
        }
    }

    private static string Clock(double seconds)
    {
        // Rounds up and clamps at zero, so 3725.2 seconds shows 01:02:06 and hours can pass 24.
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(seconds)));
        return $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";
    }

    // ── Submission ──
    [RelayCommand]
    private Task Submit() => SubmitAsync();

    private async Task SubmitAsync()
    {
        // A second call while submitting, after hand-in or without a session does nothing.
        if (_exam is not { } e || _session is null || IsSubmitting || _submitted) return;
        (IsSubmitting, IsSubmitFailed, CanExportSubmission) = (true, false, false);
        SubmitStatusText = Loc.T("cli.sending_your_answers_to_the_server");
        SubmitExamResult? r = null;
        try
        {
            // Order matters: the recording is saved into the practical session, its files are
            // flushed, then answers, before the paper is handed in.
            if (_recorder is { IsRecording: true }) await StopRecordingAsync(_recordingQid);
            if (_practical is not null) await _practical.FlushAsync();
            await _session.FlushAsync();
            // "closed": the server has already collected this paper (the proctor stopped the subject);
            // "expired": answers past the time are refused, but the paper is still handed in.
            if (_session.LastRejected != AnswerReject.Closed && (!_session.HasUnsentAnswers || _session.LastRejected == AnswerReject.Expired))
                r = await _hub.SubmitExamAsync();
        }
        catch (Exception ex) { Log(ex.Message); }
        // A collected paper finishes even when no submit call was made, r then being null.
        if (r is { Ok: true } || _session.LastRejected == AnswerReject.Closed)
        {
            await FinishExamAsync(e, r);
            return;
        }
        IsSubmitting = false;
        IsSubmitFailed = true;
        // Offline export is offered only when the paper carries an export key.
        CanExportSubmission = e.Paper.ExportKey is not null;
        SubmitStatusText = Loc.T("cli.submitting_failed_check_the_connection_and");
    }

    private async Task FinishExamAsync(OpenExam e, SubmitExamResult? r)
    {
        // Set first, so ticks stop and a later SubmitAsync returns at once.
        _submitted = true;
        // Local answers are cleared only after the server accepted or collected the paper.
        _session?.ClearLocal();
        EndExam();
        _submitResult = r;
        ResultDetail = null;
        Screen = AppScreen.Result;
        try
        {
            // A failed or refused result fetch leaves ResultDetail null, which shows the submitted
            // card.
            var detail = await _hub.GetMyResultAsync(e.Item.SubjectId);
            ResultDetail = detail is { Ok: true } ? detail.Detail : null;
        }
        catch (Exception ex) { Log(ex.Message); }
        await RefreshSubjectsAsync();
    }

    /// <summary>Leaves the paper: stops its services, unlocks the machine and keeps no page on screen.</summary>
    private void EndExam()
    {
        // Leaves _submitted and _time as they are; BeginExam resets them for the next paper.
        _practical?.Dispose();
        _guard?.Dispose();
        _recorder?.Dispose();
        _player.Stop();
        _session?.Dispose();
        (_practical, _guard, _recorder, _session) = (null, null, null, null);
        (IsSubmitting, IsSubmitFailed, CanExportSubmission, CanRequestExit) = (false, false, false, false);
        // Clearing the page removes the native web page from the screen.
        CurrentPageQuestions = null;
        _exam = null;
        App?.SetKiosk(false);
    }

    /// <summary>
    /// Ignored when no exam is open; the message goes on the subject list after the refresh, posted
    /// back to the UI thread.
    /// </summary>
    private void OnExitApproved(string message)
    {
        if (_exam is null) return;
        EndExam();
        Screen = AppScreen.Subjects;
        _ = RefreshSubjectsAsync().ContinueWith(_ => Ui(() => SubjectList.StatusText = message));
    }

    /// <summary>Set when a suspension locked the machine (not a session moved elsewhere): letting the candidate back in unlocks it.</summary>
    private bool _lockedBySuspension;

    /// <summary>
    /// The exam ends without submitting, and its local answers stay stored, since only
    /// FinishExamAsync clears them.
    /// </summary>
    private void LockMachine(string message, bool suspended = false)
    {
        _lockedBySuspension = suspended;
        if (_exam is not null) EndExam();
        (IsMachineLocked, MachineLockedMessage) = (true, message);
        Screen = AppScreen.Result;
    }
}
