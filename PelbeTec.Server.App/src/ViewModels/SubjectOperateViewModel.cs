/*
 * Shows one subject's candidates and drives the exam controls. Refresh, run by the timer started
 * in the constructor, reconciles the rows with the latest snapshot filtered to this subject,
 * rereads the subject status, recounts ticked rows and swaps in new exit and switch request lists.
 * Bulk commands act on the ids of ticked rows and most call Refresh afterwards. Each Build… method
 * makes a dialog or report model from the shared state, and the matching Apply… method sends that
 * dialog's result to the server. Practical uploads and essays can also be exported as one zip.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.App.Reports;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Dashboard;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>
/// A subject's candidates and the exam controls: the live list (status, progress, online), start
/// and stop, the bulk actions on the selection, the candidate dialogs and the reports.
/// </summary>
public sealed partial class SubjectOperateViewModel : SectionViewModel
{
    private readonly int _subjectId;

    public ObservableCollection<CandidateRowViewModel> Candidates { get; } = new();
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _subjectStatus = "";
    public int CandidateCount => Candidates.Count;
    [ObservableProperty] private IReadOnlyList<ExamExitRequest> _exitRequests = [];
    [ObservableProperty] private IReadOnlyList<ExamSwitchRequest> _switchRequests = [];

    public SubjectOperateViewModel(AppState state, int subjectId) : base(state)
    {
        _subjectId = subjectId;
        StartTimer(2000);
    }

    protected override void Refresh()
    {
        // Only this subject's candidates from the current snapshot are passed in.
        Reconcile.Candidates(Candidates, State.Snapshot().Candidates.Where(c => c.SubjectId == _subjectId));
        SubjectStatus = State.Server.Subject(_subjectId)?.Status ?? "";
        OnPropertyChanged(nameof(CandidateCount));
        // Recounted after the rows are reconciled, since rows may have been added or removed.
        RecountSelection();
        // Replaced only on a change, so the request rows are not rebuilt under the proctor's click.
        var exits = State.Server.ExitRequestsFor(_subjectId);
        if (!exits.SequenceEqual(ExitRequests)) ExitRequests = exits;
        var switches = State.Server.SwitchRequestsFor(_subjectId);
        if (!switches.SequenceEqual(SwitchRequests)) SwitchRequests = switches;
    }

    /// <summary>Called after a dialog changed candidates, so the list does not wait for the timer.</summary>
    public void ReloadNow() => Refresh();

    /// <summary>
    /// The view calls this after a row's tick changes, and the refresh path calls it after the rows
    /// change.
    /// </summary>
    public void RecountSelection() => SelectedCount = Candidates.Count(c => c.IsSelected);

    /// <summary>
    /// Ids are read from the rows at call time, so each bulk action uses the ticks as they are when
    /// it runs.
    /// </summary>
    private List<long> Selected() => Candidates.Where(c => c.IsSelected).Select(c => c.Id).ToList();
    /// <summary>
    /// Total and ticked counts, shown as the scope line of every bulk dialog.
    /// </summary>
    private string ScopeText => Loc.F("srv.candidates_selected", Candidates.Count, SelectedCount);

    [RelayCommand]
    private void SelectAll() { foreach (var c in Candidates) c.IsSelected = true; RecountSelection(); }

    [RelayCommand]
    private void ClearSelection() { foreach (var c in Candidates) c.IsSelected = false; RecountSelection(); }

    // ---- the subject ----

    [RelayCommand]
    private void StartSubject()
    {
        // When the server refuses, nothing is started and its reason becomes the status text.
        var (ok, why) = State.Server.CanStartSubject(_subjectId);
        if (ok) State.Server.StartSubject(_subjectId);
        Status = ok ? Loc.F("core.started_subject", State.Server.Subject(_subjectId)?.Title) : why;
        Refresh();
    }

    [RelayCommand]
    private async Task StopSubject()
    {
        // The stop is awaited before Refresh, so the list shows the statuses it left.
        await State.Server.StopSubjectAsync(_subjectId);
        Refresh();
    }

    // ---- exit and machine-switch requests ----

    [RelayCommand] private async Task ApproveExit(ExamExitRequest r) { await State.Server.ApproveExitAsync(r.CandidateId); Refresh(); }
    /// <summary>
    /// Approvals are awaited; a rejection is one synchronous call. Both then refresh the request
    /// lists.
    /// </summary>
    [RelayCommand] private async Task ApproveSwitch(ExamSwitchRequest r) { await State.Server.ApproveSwitchAsync(r.CandidateId); Refresh(); }
    [RelayCommand] private void RejectSwitch(ExamSwitchRequest r) { State.Server.RejectSwitch(r.CandidateId); Refresh(); }

    // ---- reports ----

    public IReadOnlyList<string> ReportKeys() =>
        ["entry-card", "candidate-list", "score-sheet", "answer-sheet", "stats", "analysis", "student-analysis", "practical"];

    public EntryCardViewModel BuildEntryCards() => new(State, _subjectId);
    public ReportDesignerViewModel BuildCandidateListView() => new(State, _subjectId, new CandidateListSpec());
    public ReportDesignerViewModel BuildScoreSheetView() => new(State, _subjectId, new ScoreSheetSpec());
    /// <summary>
    /// The first builder takes every row's id; BuildAnswerSheets takes only the ticked ones.
    /// </summary>
    public AnswerSheetViewModel BuildAllAnswerSheets() => new(State, _subjectId, Candidates.Select(c => c.Id).ToList());
    public AnswerSheetViewModel BuildAnswerSheets() => new(State, _subjectId, Selected());
    /// <summary>
    /// The report is compiled as a string with the stored organisation details and the current
    /// local time.
    /// </summary>
    public string BuildStatsReport() => SubjectStatsReport.Compile(State, _subjectId, ReportStore.LoadOrg(), DateTime.Now);
    public AnalysisViewModel BuildAnalysis() => new(State, _subjectId);
    public StudentAnalysisViewModel BuildStudentAnalysis() => new(State, _subjectId);

    /// <summary>
    /// The subject title is used as it is in the file name; "subject" stands in when the subject is
    /// not found.
    /// </summary>
    public string PracticalZipName => $"{State.Server.Subject(_subjectId)?.Title ?? "subject"}-practical.zip";

    /// <summary>
    /// Zips the files candidates uploaded for practical questions (<c>practical/&lt;subject&gt;/&lt;candidate&gt;/…</c>
    /// beside exam.db) and the essays they wrote (<c>Question n.txt</c>), one folder per candidate number; with
    /// nothing to export no zip is written. Returns (candidates, files, essays).
    /// </summary>
    public Task<(int, int, int)> ExportPracticalAsync(string path) => Task.Run(() =>
    {
        // Uploads are read from practical/<subject id> under the exam directory.
        var root = Path.Combine(State.Server.ExamDirectory, "practical", _subjectId.ToString());
        var bySbd = State.Snapshot().Candidates.ToDictionary(c => c.Id, c => c.Sbd);
        // A missing root gives no uploads, and candidate folders with no file at any depth are
        // dropped.
        var uploads = Directory.Exists(root)
            ? Directory.GetDirectories(root).Select(dir => (Dir: dir, Files: Directory.GetFiles(dir, "*", SearchOption.AllDirectories)))
                .Where(u => u.Files.Length > 0).ToList()
            : [];
        var essays = State.Server.EssayAnswers(_subjectId);
        // With nothing to export it returns zeros before touching the path, so a file already
        // there is kept.
        if (uploads.Count == 0 && essays.Count == 0) return (0, 0, 0);
        var candidates = new HashSet<string>();
        int files = 0;
        // An existing file is removed first, since opening a zip in Create mode fails on a file
        // that exists.
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (dir, all) in uploads)
        {
            // A folder named with a candidate id whose number is known is renamed to that number,
            // e.g. "42" becomes "A001"; any other folder keeps its own name.
            var name = long.TryParse(Path.GetFileName(dir), out var id) && bySbd.TryGetValue(id, out var sbd) ? sbd : Path.GetFileName(dir);
            candidates.Add(name);
            // Entry paths keep the subfolders below the candidate folder, with backslashes turned
            // into the forward slashes zip entries use.
            foreach (var f in all) { zip.CreateEntryFromFile(f, name + "/" + Path.GetRelativePath(dir, f).Replace('\\', '/')); files++; }
        }
        foreach (var (candidateId, no, text) in essays)
        {
            // A candidate missing from the snapshot, or without a number, is filed under its id.
            var name = bySbd.GetValueOrDefault(candidateId) ?? candidateId.ToString();
            candidates.Add(name);
            // Each essay becomes its own text file, named from the localized folder text and the
            // question number.
            using var w = new StreamWriter(zip.CreateEntry($"{name}/{Loc.F("core.practical_folder", no)}.txt").Open());
            w.Write(text);
        }
        // Candidates are counted by distinct folder name, so one with both uploads and essays
        // counts once.
        return (candidates.Count, files, essays.Count);
    });

    // ---- candidates ----

    /// <summary>Excel import into the subject; rows mapped to a room or slot are placed there after the import.</summary>
    public ExcelImportDialogViewModel BuildImportDialog(string path) => new(path, Loc.T("srv.import_excel"), async rows =>
    {
        // Rows are imported with no room or slot; placements are made afterwards from the mapped
        // columns.
        var result = await State.Server.ImportStudentsToSubjectAsync(_subjectId,
            rows.Select(r => (r.Code, r.Name, r.Group ?? "", r.Birthday ?? "", r.Gender ?? "", (int?)null, (int?)null, r.Sbd ?? "")).ToList());
        // Imported candidates are found again by code, ignoring case; when a code repeats, the
        // first match is used.
        var byCode = State.Snapshot().Candidates.Where(c => c.SubjectId == _subjectId)
            .GroupBy(c => c.Code, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Only rows with a mapped room or slot are moved, and an unmapped one keeps the
        // candidate's current value; rows whose code is not found are skipped.
        foreach (var r in rows.Where(r => r.RoomId != null || r.SlotId != null))
            if (byCode.TryGetValue(r.Code, out var c)) await MoveAsync(c, r.RoomId ?? c.RoomId, r.SlotId ?? c.SlotId);
        return result;
    }, State.Server.Rooms().Select(r => new AssignTarget(r.Id, r.Name)).ToList(),
       State.Server.Slots().Select(s => new AssignTarget(s.Id, s.Name)).ToList());

    public StudentPickerDialogViewModel BuildStudentPicker() => new(State, _subjectId);
    public CandidateDialogViewModel BuildCandidateDialog(long? candidateId) => new(State, _subjectId, candidateId);
    public CandidateDetailDialogViewModel BuildCandidateDetail(long candidateId) => new(State, candidateId);

    public SubjectDistributeDialogViewModel BuildDistributeDialog() =>
        new(State.Server.SchedulesOf(_subjectId), State.Server.Rooms(), State.Server.Slots(), Candidates.Count);

    /// <summary>Places candidates, in list order, into the rooms and slots as the dialog counted them.</summary>
    public async Task ApplyDistributeAsync(SubjectDistributeDialogViewModel d)
    {
        // Candidates are taken in snapshot order. Each allocation takes up to its count, and any
        // left once all allocations are used stay where they are: with allocations of 3 and 3 and
        // four candidates, three go to the first and one to the second.
        var queue = new Queue<DashboardCandidate>(State.Snapshot().Candidates.Where(c => c.SubjectId == _subjectId));
        foreach (var (roomId, slotId, count) in d.Allocations())
            for (int i = 0; i < count && queue.Count > 0; i++)
                await MoveAsync(queue.Dequeue(), roomId, slotId);
        Refresh();
    }

    /// <summary>
    /// Every field is written back from the snapshot, with only room and slot changed; the test id
    /// comes from the server's record, 0 when none is found, and an empty gender is sent as null.
    /// </summary>
    private Task MoveAsync(DashboardCandidate c, int? roomId, int? slotId) =>
        State.Server.UpdateCandidateAsync(c.Id, c.Sbd, c.FullName, c.Code, c.Birthday, roomId, slotId,
            State.Server.Candidate(c.Id)?.TestId ?? 0, string.IsNullOrEmpty(c.Gender) ? null : c.Gender);

    public PasswordModeDialogViewModel BuildPasswordDialog() => new(ScopeText, false);

    public async Task ApplyBulkPasswordModeAsync(PasswordModeDialogViewModel d)
    {
        var n = await State.Server.SetCandidatesPasswordByModeAsync(Selected(), d.Mode, d.FixedValue, d.RandomLength);
        Status = Loc.F("srv.password_set_for_candidates", d.SelectedMode?.Label, n);
    }

    /// <summary>
    /// The "—" option carries a null id, so the pick can also clear the room.
    /// </summary>
    public PickOneDialogViewModel BuildRoomPick() => new(Loc.T("common.room"), ScopeText, Loc.T("srv.ok"),
        [new PickOption("—", null), .. State.Server.Rooms().Select(r => new PickOption(r.Name, r.Id))]);

    public PickOneDialogViewModel BuildSlotPick() => new(Loc.T("common.slot"), ScopeText, Loc.T("srv.ok"),
        [new PickOption("—", null), .. State.Server.Slots().Select(s => new PickOption(s.Name, s.Id))]);

    public async Task ApplyAssignRoomAsync(int? roomId)
    {
        await State.Server.AssignRoomAsync(Selected(), roomId);
        Refresh();
    }

    public async Task ApplyAssignSlotAsync(int? slotId)
    {
        // Unlike rooms, which go in one server call, slots are set one candidate at a time, each
        // keeping its room.
        var ids = Selected().ToHashSet();
        foreach (var c in State.Snapshot().Candidates.Where(c => ids.Contains(c.Id)))
            await MoveAsync(c, c.RoomId, slotId);
        Refresh();
    }

    public AssignTestDialogViewModel BuildAssignTestDialog() => new(ScopeText,
        State.Server.SubjectTests(_subjectId).SelectMany(t => State.Server.TestVariants(t.TestId)).Select(v => (v.TestId, v.Name)));

    /// <summary>Deals the ticked tests to the selected candidates in seat order, round-robin.</summary>
    public async Task ApplyAssignTestsBySeatingAsync(IReadOnlyList<int> testIds)
    {
        // With no test ticked nothing changes.
        if (testIds.Count == 0) return;
        var ids = Selected().ToHashSet();
        var ordered = State.Snapshot().Candidates.Where(c => ids.Contains(c.Id))
            .OrderBy(c => c.RoomName).ThenBy(c => c.SeatNo, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Sbd).Select(c => c.Id).ToList();
        // Position i gets testIds[i % n]: five candidates and tests X and Y give X to positions 0,
        // 2 and 4 and Y to 1 and 3, with one server call per test.
        for (int t = 0; t < testIds.Count; t++)
            await State.Server.SetCandidatesTestAsync(ordered.Where((_, i) => i % testIds.Count == t).ToList(), testIds[t]);
        Refresh();
    }

    public AdjustTimeDialogViewModel BuildAdjustTimeDialog() => new(ScopeText);
    public async Task ApplyAdjustTimeAsync(int seconds) { await State.Server.AddTimeToCandidatesAsync(Selected(), seconds); Refresh(); }

    public BulkMessageDialogViewModel BuildBulkMessageDialog() => new(ScopeText);
    /// <summary>
    /// The status reports the ticked count, and no refresh follows.
    /// </summary>
    public async Task ApplyBulkMessageAsync(string text) { await State.Server.MessageCandidatesAsync(Selected(), text); Status = Loc.F("srv.message_sent_to_candidates", SelectedCount); }

    [RelayCommand] private async Task BulkForceCollect() { await State.Server.ForceCollectCandidatesAsync(Selected()); Refresh(); }
    /// <summary>
    /// Re-login is the only bulk action here that calls the server synchronously.
    /// </summary>
    [RelayCommand] private void BulkReLogin() { State.Server.ResetCandidates(Selected()); Refresh(); }
    [RelayCommand] private async Task BulkSuspend() { await State.Server.SuspendCandidatesAsync(Selected()); Refresh(); }
    /// <summary>
    /// The two warning commands differ only in the value, 25 or 50, passed to the same penalty
    /// call.
    /// </summary>
    [RelayCommand] private async Task BulkWarn25() { await State.Server.ApplyPenaltyAsync(Selected(), 25); Refresh(); }
    [RelayCommand] private async Task BulkWarn50() { await State.Server.ApplyPenaltyAsync(Selected(), 50); Refresh(); }
    [RelayCommand] private async Task BulkStopNoMark() { await State.Server.StopCandidatesNoPenaltyAsync(Selected()); Refresh(); }
    [RelayCommand] private async Task DeleteSelected() { await State.Server.DeleteCandidatesAsync(Selected()); Refresh(); }
}
