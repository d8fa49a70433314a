/*
 * Seats one subject's candidates into rooms, tags each seat with a test version so that touching
 * seats differ where possible, and also builds the live result matrix and handles the teacher
 * stopping a subject. ArrangeSubjectAsync splits candidates across shifts, hands each group to
 * SeatInto, and SeatInto uses AssignCodes to pick a version per seat. All pairings are saved in
 * one repository call and the catalog is reloaded afterwards. StopSubjectAsync grades each paper
 * still in the Testing state, finalizes it through State, and then notifies the subject's clients
 * over SignalR.
 */
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace PelbeTec.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>Arranges one subject's candidates into rooms. Without shifts, all candidates are dealt across the
    /// subject's rooms using the subject's tests. With shifts, candidates are dealt round-robin into the shifts; each
    /// shift fills its own rooms with the versions of its root tests (or the subject's tests when it has none).
    /// Each room is filled over its enabled seats, and neighbouring seats get different versions where possible.</summary>
    public async Task<ArrangeResult> ArrangeSubjectAsync(int subjectId)
    {
        // Both the repository and the catalog are needed, so a missing one is reported as no open
        // exam with all counts zero.
        if (_repo is null || _catalog is null)
            return new ArrangeResult(0, 0, 0, 0, PelbeTec.Shared.Loc.T("core.no_exam_is_open"));

        // Sorting by code, ignoring case, makes the deal order repeatable, so the same input gives
        // the same seats and shifts.
        var cands = _catalog.CandidatesById.Values.Where(c => c.SubjectId == subjectId)
            .OrderBy(c => c.Code, StringComparer.OrdinalIgnoreCase).ToList();
        if (cands.Count == 0)
            return new ArrangeResult(0, 0, 0, 0, PelbeTec.Shared.Loc.T("core.the_subject_has_no_candidates"));

        // Schedules with a null SlotId belong to the shift-less case; the rest name the shifts.
        var schedules = SchedulesOf(subjectId);
        // The distinct rooms of the subject's schedules that the filter keeps, in schedule order.
        List<RoomRecord> RoomsOf(Func<ScheduleRecord, bool> pick) => schedules.Where(pick).Select(s => s.RoomId).Distinct()
            .Select(id => _catalog.Rooms.GetValueOrDefault(id)).OfType<RoomRecord>().ToList();
        // Shift ids are taken once each and in ascending order, which fixes the order of the
        // round-robin deal below.
        var slotIds = schedules.Where(s => s.SlotId is not null)
                               .Select(s => s.SlotId!.Value).Distinct().OrderBy(i => i).ToList();

        // Filled by SeatInto; each entry holds a seat as "row,col" and the test id used as its
        // version.
        var assignments = new List<(long CandidateId, int RoomId, string Seat, int Code, int? SlotId)>();
        var roomsUsed = new HashSet<int>();
        var codesUsed = new HashSet<int>();
        int totalClashes = 0;
        int placed = 0;

        // With no shift schedules, only schedules without a SlotId give rooms, and every candidate
        // competes for them.
        if (slotIds.Count == 0)
        {
            var rooms = RoomsOf(s => s.SlotId is null);
            if (rooms.Count == 0)
                return new ArrangeResult(0, 0, 0, 0, PelbeTec.Shared.Loc.T("core.no_rooms_assigned_to_the_subject"));
            // The rooms are already counted here, so the "no tests" result reports how many rooms
            // were found.
            var codes = SubjectCodeTests(subjectId);
            if (codes.Count == 0)
                return new ArrangeResult(0, rooms.Count, 0, 0, PelbeTec.Shared.Loc.T("core.the_subject_has_no_tests_import"));
            placed += SeatInto(cands, rooms, codes, null, assignments, ref totalClashes);
            foreach (var rm in rooms) roomsUsed.Add(rm.Id);
            foreach (var c in codes) codesUsed.Add(c);
        }
        else
        {
            // Candidate i goes to shift slotIds[i % count]; with five candidates and shifts [3,
            // 7], shift 3 gets candidates 0, 2 and 4 and shift 7 gets 1 and 3.
            var bySlot = new Dictionary<int, List<CandidateRecord>>();
            for (int i = 0; i < cands.Count; i++)
            {
                int sid = slotIds[i % slotIds.Count];
                if (!bySlot.TryGetValue(sid, out var lst)) bySlot[sid] = lst = new List<CandidateRecord>();
                lst.Add(cands[i]);
            }
            foreach (var sid in slotIds)
            {
                // A shift that has no rooms or no usable versions is skipped without error, and
                // its candidates then count as unplaced in the message below.
                if (!bySlot.TryGetValue(sid, out var shiftCands) || shiftCands.Count == 0) continue;
                var shiftRooms = RoomsOf(s => s.SlotId == sid);
                if (shiftRooms.Count == 0) continue;
                // Only tests linked to this shift that are roots of this subject decide the
                // shift's versions.
                var roots = _catalog.TestSlotLinks.Where(l => l.SlotId == sid).Select(l => l.TestId).Where(t => IsSubjectRoot(subjectId, t)).ToList();
                // When the shift names no subject root, it falls back to the same versions the
                // shift-less case uses.
                var codes = roots.Count > 0 ? CodesForRoots(roots) : SubjectCodeTests(subjectId);
                if (codes.Count == 0) continue;
                placed += SeatInto(shiftCands, shiftRooms, codes, sid, assignments, ref totalClashes);
                foreach (var rm in shiftRooms) roomsUsed.Add(rm.Id);
                foreach (var c in codes) codesUsed.Add(c);
            }
        }

        // Every pairing from all shifts is written in one call, then the server reloads.
        await _repo.SaveCandidateAssignmentsAsync(assignments);
        await ReloadAsync();

        // Candidates left over because rooms ran out of seats, or because shifts were skipped, are
        // the difference between all candidates and those placed.
        int unplaced = cands.Count - placed;
        // The shift count is only added to the message when shifts exist, for example " · 3 ca".
        string slotLabel = slotIds.Count > 0 ? $" · {slotIds.Count} ca" : "";
        string msg = unplaced > 0
            ? PelbeTec.Shared.Loc.F("core.seated_candidates_could_not_be_placed", placed, cands.Count, slotLabel, unplaced)
            : PelbeTec.Shared.Loc.F("core.seated_candidates_rooms_test_versions_ne", placed, roomsUsed.Count, codesUsed.Count, slotLabel, totalClashes);
        return new ArrangeResult(placed, roomsUsed.Count, codesUsed.Count, totalClashes, msg);
    }

    /// <summary>Is <paramref name="testId"/> a root test that belongs to subject <paramref name="subjectId"/>?</summary>
    private bool IsSubjectRoot(int subjectId, int testId)
        => IsRootTest(testId) && SubjectTestIds(subjectId).Contains(testId);

    /// <summary>Expands test roots to deal codes: each root's child tests, or the root itself when it has none.
    /// Only tests that have questions are kept, each once.</summary>
    private List<int> CodesForRoots(IEnumerable<int> rootIds)
    {
        var result = new List<int>();
        if (_catalog is null) return result;
        foreach (int root in rootIds)
        {
            // Children are tests whose recorded parent is this root; a root with no children
            // stands for itself.
            var expanded = _catalog.Tests.Keys.Where(id => _catalog.TestParent.TryGetValue(id, out var p) && p == root).ToList();
            // A test with no questions is dropped, and Contains keeps a test out of the result
            // when two roots expand to it.
            foreach (int m in expanded.Count > 0 ? expanded : new List<int> { root })
                if (_catalog.Tests.TryGetValue(m, out var t) && t.QuestionIds.Count > 0 && !result.Contains(m))
                    result.Add(m);
        }
        return result;
    }

    /// <summary>Seats <paramref name="cands"/> into <paramref name="rooms"/> over each room's enabled seats, with
    /// anti-adjacent codes when there are several. <paramref name="slotId"/> is stored with each pairing.
    /// Returns how many got seats.</summary>
    private int SeatInto(List<CandidateRecord> cands, List<RoomRecord> rooms, List<int> codes, int? slotId,
                         List<(long CandidateId, int RoomId, string Seat, int Code, int? SlotId)> assignments, ref int totalClashes)
    {
        int placedHere = 0;
        int idx = 0;
        foreach (var room in rooms)
        {
            int rrows = room.Rows, rcols = room.Cols;
            // A room counts as drawn only when both its rows and its columns are positive.
            bool hasGrid = rrows > 0 && rcols > 0;
            // A drawn room holds as many candidates as its layout has enabled cells; an undrawn
            // room uses its Capacity, or, when that is 0 or less, takes every candidate still
            // waiting.
            int cap = hasGrid ? Seating.RoomLayout.Count(room.Layout, rrows, rcols)
                              : (room.Capacity > 0 ? room.Capacity : cands.Count - idx);
            // idx moves forward through the shared candidate list, so each room takes the next
            // block and no candidate is seated twice.
            var chunk = cands.Skip(idx).Take(cap).ToList();
            if (chunk.Count == 0) continue;
            idx += chunk.Count;
            IReadOnlyList<(int r, int c)> seats;
            if (hasGrid)
            {
                seats = Seating.RoomLayout.EnabledCells(room.Layout, rrows, rcols);
            }
            else
            {
                // An undrawn room gets a near-square grid sized to its actual chunk, with every
                // cell enabled.
                var rc = DeriveGrid(chunk.Count);
                rrows = rc.Rows; rcols = rc.Cols;
                seats = Seating.RoomLayout.EnabledCells(null, rrows, rcols);
            }
            // AssignCodes returns indexes into codes, not test ids; the clashes from every room
            // are added into the caller's total.
            var (codeIdx, clashes) = AssignCodes(seats, chunk.Count, rrows, rcols, codes.Count);
            totalClashes += clashes;
            for (int k = 0; k < chunk.Count; k++)
            {
                var (r, c) = seats[k];
                // The k-th candidate takes the k-th enabled seat in the order EnabledCells
                // returns, and the seat is stored as text "r,c".
                assignments.Add((chunk[k].Id, room.Id, $"{r},{c}", codes[codeIdx[k]], slotId));
            }

            placedHere += chunk.Count;
            // The loop stops once every candidate has a seat, so any further rooms stay empty and
            // are not visited.
            if (idx >= cands.Count) break;
        }
        return placedHere;
    }

    /// <summary>Near-square grid for n seats when a room has no drawn grid.</summary>
    private static (int Rows, int Cols) DeriveGrid(int n)
    {
        // Zero or negative n still yields a valid 1×1 grid rather than zero columns.
        if (n <= 0) return (1, 1);
        // Columns are the rounded-up square root and rows cover the rest; for n = 10 this gives 4
        // columns and 3 rows.
        int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(n)));
        int rows = Math.Max(1, (int)Math.Ceiling(n / (double)cols));
        return (rows, cols);
    }

    /// <summary>Parse a stored seat into (row, col) — returns true only when both parse; 0 is a valid row/col here.</summary>
    private static bool TryParseSeat(string? seat, out int row, out int col)
    {
        // Both outputs are 0 on failure, so callers must check the return value, since 0 is also a
        // real row or column.
        row = col = 0;
        if (string.IsNullOrEmpty(seat)) return false;
        var p = seat.Split(',');
        // Exactly two comma-separated integers are accepted; "3,4" gives row 3 and column 4, while
        // "3" or "3,4,5" fails.
        return p.Length == 2 && int.TryParse(p[0], out row) && int.TryParse(p[1], out col);
    }

    /// <summary>Assigns each row-major seat a code index so same-code seats don't touch.</summary>
    private static (int[] CodeIdx, int Clashes) AssignCodes(int n, int rows, int cols, int k)
    {
        var codeIdx = new int[n];
        if (k <= 1) return (codeIdx, CountClashes(codeIdx, n, rows, cols));
        var total = new int[k];
        for (int s = 0; s < n; s++)
        {
            int r = s / cols, c = s % cols;
            var neighbor = new int[k];
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    if (dr == 0 && dc == 0) continue;
                    int nr = r + dr, nc = c + dc;
                    if (nr < 0 || nr >= rows || nc < 0 || nc >= cols) continue;
                    int ni = nr * cols + nc;
                    if (ni < s) neighbor[codeIdx[ni]]++;
                }
            int best = 0;
            for (int j = 1; j < k; j++)
                if (neighbor[j] < neighbor[best] || (neighbor[j] == neighbor[best] && total[j] < total[best])) best = j;
            codeIdx[s] = best;
            total[best]++;
        }
        return (codeIdx, CountClashes(codeIdx, n, rows, cols));
    }

    private static int CountClashes(int[] code, int n, int rows, int cols)
    {
        int clashes = 0;
        for (int s = 0; s < n; s++)
        {
            int r = s / cols, c = s % cols;
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    if (dr == 0 && dc == 0) continue;
                    int nr = r + dr, nc = c + dc;
                    if (nr < 0 || nr >= rows || nc < 0 || nc >= cols) continue;
                    int ni = nr * cols + nc;
                    if (ni > s && ni < n && code[ni] == code[s]) clashes++;
                }
        }
        return clashes;
    }

    /// <summary>Layout-aware assignment over enabled seats (r,c): each seat's ≤8 grid neighbours are looked up by
    /// coordinate, so cells without a chair don't count as neighbours.</summary>
    private static (int[] CodeIdx, int Clashes) AssignCodes(IReadOnlyList<(int r, int c)> seats, int n, int rows, int cols, int k)
    {
        var codeIdx = new int[n];
        // Only the first n seats are indexed, so enabled cells left empty in this room are never
        // treated as neighbours.
        var pos = new Dictionary<(int r, int c), int>(n);
        for (int s = 0; s < n; s++) pos[seats[s]] = s;
        // With one version every seat gets index 0, and the returned count is simply the number of
        // touching seat pairs.
        if (k <= 1) return (codeIdx, CountClashes(codeIdx, pos, n));
        var total = new int[k];
        // Greedy pass in seat order: each seat takes the version least used among its
        // already-coded neighbours, ties go to the version used least so far, then to the lowest
        // index.
        for (int s = 0; s < n; s++)
        {
            var (r, c) = seats[s];
            var neighbor = new int[k];
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    if (dr == 0 && dc == 0) continue;
                    // Diagonal cells count as neighbours, and only seats earlier in the order have
                    // a version yet, so later seats are ignored here.
                    if (pos.TryGetValue((r + dr, c + dc), out int ni) && ni < s) neighbor[codeIdx[ni]]++;
                }
            // For a 2×2 room with two versions this gives 0,1 / 0,1: the first seat takes 0, its
            // right neighbour 1, the seat below sees one of each and ties to 0, and the last seat
            // sees two 0s and takes 1, leaving 2 clashes.
            int best = 0;
            for (int j = 1; j < k; j++)
                if (neighbor[j] < neighbor[best] || (neighbor[j] == neighbor[best] && total[j] < total[best])) best = j;
            codeIdx[s] = best;
            total[best]++;
        }
        return (codeIdx, CountClashes(codeIdx, pos, n));
    }

    /// <summary>
    /// Each touching pair with the same version is counted once, because only the neighbour with
    /// the higher order index is checked.
    /// </summary>
    private static int CountClashes(int[] code, Dictionary<(int r, int c), int> pos, int n)
    {
        int clashes = 0;
        foreach (var ((r, c), s) in pos)
        {
            if (s >= n) continue;
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    if (dr == 0 && dc == 0) continue;
                    if (pos.TryGetValue((r + dr, c + dc), out int ni) && ni > s && ni < n && code[ni] == code[s]) clashes++;
                }
        }
        return clashes;
    }

    /// <summary>live-control matrix: one row per student, one cell per subject.</summary>
    public async Task<PelbeTec.Server.Core.Dashboard.ResultMatrix> GetResultMatrixAsync()
    {
        // With no repository open, the matrix has no subjects and no students.
        if (_repo is null) return new([], []);

        var rows = await _repo.GetMatrixRowsAsync();
        var subjectIds = SubjectList().Select(s => s.Id).ToList();
        var subjects = SubjectList().Select(s => s.Title).ToList();

        // One row per student code, with rows in code order; the name shown comes from the
        // student's first returned row.
        var students = rows.GroupBy(r => r.StudentCode).OrderBy(g => g.Key).Select(g =>
        {
            string name = g.First().StudentName;
            var cells = subjectIds.Select(sid =>
            {
                var r = g.FirstOrDefault(x => x.SubjectId == sid);
                // A subject with no row shows "—"; a finished paper with a score shows it with at
                // most two decimals; any other state shows a short status label.
                return r is null ? "—"
                    : r.Status == "Finished" && r.Score is double sc ? $"{sc:0.##}"
                    : ShortStatus(r.Status);
            }).ToList();
            return new PelbeTec.Server.Core.Dashboard.MatrixStudentRow(g.Key, name, cells);
        }).ToList();

        return new PelbeTec.Server.Core.Dashboard.ResultMatrix(subjects, students);
    }

    /// <summary>
    /// A status with no mapping here is shown as its raw text.
    /// </summary>
    static string ShortStatus(string s) => s switch
    {
        "Testing" => PelbeTec.Shared.Loc.T("core.testing"), "NotLogin" => PelbeTec.Shared.Loc.T("core.not_started"), "Absent" => PelbeTec.Shared.Loc.T("core.absent"),
        "Suspension" => PelbeTec.Shared.Loc.T("core.suspended"), _ => s,
    };

    /// <summary>The teacher end-exam action: marks the subject stopped, grades and finalizes every paper still being
    /// tested from the answers handed in so far, tells the subject's clients to hand in, and broadcasts the new state.</summary>
    public async Task StopSubjectAsync(int subjectId, string? reason = null)
    {
        reason ??= PelbeTec.Shared.Loc.T("core.teacher_stopped_the_exam");
        // An unknown subject, or no open catalog, makes the call return quietly, without broadcast
        // or log entry.
        if (_catalog is null || !_catalog.Subjects.TryGetValue(subjectId, out var s)) return;

        s.Status = "Stopped";
        // The new status is queued for persistence with the subject's current extra time and
        // latest join time.
        _queue?.TryEnqueue(new SubjectUpdated(subjectId, s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc));

        var testing = _catalog.CandidatesById.Values
            .Where(c => c.SubjectId == subjectId && c.Status == "Testing").ToList();
        var map = await AnswersForReportAsync(testing);
        int finalized = 0;
        foreach (var c in testing)
        {
            // A candidate with no stored answers is graded against an empty set, so the paper is
            // still finalized, just with no answers counted.
            var answers = map.TryGetValue(c.Id, out var a) ? a : EmptyAnswers;
            var (raw, rawMax) = PelbeTec.Server.Core.Scoring.ScoringService.GradeAll(c, answers, _catalog);
            var (converted, _, percent) = PelbeTec.Server.Core.Scoring.ScoreFormula.Evaluate(raw, rawMax, s);
            var id = c.Id;
            var finishedUtc = DateTime.UtcNow;
            // The getter reads the candidate again by id at finalize time, and the notification
            // and count only happen when TryFinalize reports success.
            if (State.TryFinalize(() => _catalog is not null && _catalog.CandidatesById.TryGetValue(id, out var cur) ? cur : null!,
                    x => { x.Status = "Finished"; x.FinishedUtc = finishedUtc;
                    x.Result = new PaperStats(raw, rawMax, converted, percent); }))
            { State.NotifyFinalized(id); finalized++; }
        }

        if (_hubContext is not null)
        {
            // Clients in the subject's group are told to hand in with the reason, and then every
            // client learns the subject's new status.
            await _hubContext.Clients.Group(SubjectGroup(subjectId)).SendAsync("ForceCollect", reason);
            await _hubContext.Clients.All.SendAsync("SubjectStateChanged", subjectId, s.Status);
        }
        // The log records how many papers this call finalized, which can be fewer than the number
        // found in Testing.
        State.Log(PelbeTec.Shared.Loc.F("core.stopped_subject_papers_locked_in", s.Title, reason, finalized));
    }

    public int Port { get; private set; }

    /// <summary>
    /// A relative path, so the database file is resolved against the process's current directory.
    /// </summary>
    public static string DefaultDbPath => Path.Combine("ExamSessions", "Exam-default", "exam.db");
}
