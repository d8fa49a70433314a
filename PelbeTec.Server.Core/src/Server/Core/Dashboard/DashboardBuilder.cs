/*
 * Turns the exam catalog and live server state into dashboard snapshots. Build makes one row per
 * candidate, ordered by Sbd, by joining room, slot, test and student data, and then counts each
 * subject's rows. BuildSubjects skips the candidate rows. It makes one pass over the candidates to
 * fill per-subject counters and global totals, then adds a prefetch-ready count for each subject.
 * Both methods take the online set once at the start, call SubjectStartGate.Evaluate for each
 * subject in Id order, and give every subject the same published flag.
 */
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;
using PelbeTec.Shared.Time;

namespace PelbeTec.Server.Core.Dashboard;

public static class DashboardBuilder
{
    public static DashboardSnapshot Build(ExamCatalog catalog, ServerState state)
    {
        // Read once, so every row and tally in this snapshot agrees on who is online.
        var online = state.GetOnlineCandidates();
        var candidates = new List<DashboardCandidate>();
        foreach (var c in catalog.CandidatesById.Values.OrderBy(c => c.Sbd))
        {
            var sub = catalog.SubjectFor(c);
            var expected = catalog.QuestionsFor(c).Count;
            // With no room, or a room id missing from the catalog, the room name is empty and seat
            // formatting gets zero columns.
            var room = c.RoomId is int rid && catalog.Rooms.TryGetValue(rid, out var ro) ? ro : null;
            var roomName = room?.Name ?? "";
            var seat = SeatFormat.Display(c.SeatNo, room?.Cols ?? 0);
            var slotName = c.SlotId is int sid && catalog.Slots.TryGetValue(sid, out var sl) ? sl.Name : "";
            // The unassigned test id shows a localized label, and an id not found in TestNames
            // shows an empty name.
            var testName = c.TestId == ExamCatalog.UnassignedTestId
                               ? Loc.T("core.self_assigned")
                               : catalog.TestNames.TryGetValue(c.TestId, out var tn) ? tn : "";
            // Without a matching student record these stay empty, so the password-present flag
            // passed below is false.
            string password = "", birthday = "", gender = "";
            if (c.StudentId is int stId && catalog.Students.TryGetValue(stId, out var st))
            {
                password = st.Password ?? "";
                birthday = st.Birthday ?? "";
                gender = st.Gender ?? "";
            }
            // Whole minutes, rounded: a start at 08:00 and a finish at 08:44:40 gives 44.67, which
            // becomes 45. The value is 0 when either time is missing or the finish is not after
            // the start.
            int durMin = (c.StartUtc is DateTime st0 && c.FinishedUtc is DateTime ft0 && ft0 > st0)
                             ? (int)Math.Round((ft0 - st0).TotalMinutes) : 0;
            // Candidates with no subject show scores with two digits.
            int scoreDigits = sub is null
                                  ? 2
                                  : ScoreRounding.DisplayDigits(sub.RoundRule, sub.RoundDigit);
            // Raw tổng (sau phạt nếu môn bật scoring_time_mode). Chỉ khi đã cấu hình môn mới tính.
            double? sumScore = ScoreFormula.ApplyPenalty(c.Score, c.Penalty, sub);
            candidates.Add(new DashboardCandidate(c.Id, c.Sbd, c.FullName, c.SubjectId,
                                                  sub?.Title ?? "?", c.Status,
                                                  state.AnsweredCount(c.Id), expected,
                                                  online.Contains(c.Id), c.Score,
                                                  c.RoomId, roomName, c.ExtraSeconds,
                                                  c.SlotId, slotName, seat,
                                                  testName, c.StudentCode,
                                                  !string.IsNullOrEmpty(password), password,
                                                  birthday, gender, durMin, scoreDigits, c.Penalty,
                                                  sumScore));
        }

        // Catalog-wide: one question in any subject marks every subject as published.
        var published = catalog.Questions.Count > 0;
        var subjects = new List<DashboardSubject>();
        foreach (var s in catalog.Subjects.Values.OrderBy(s => s.Id))
        {
            // Counts come from the rows just built, so they share the online snapshot. Offline
            // means Testing and not online.
            var cs = candidates.Where(c => c.SubjectId == s.Id).ToList();
            var (ok, why) = SubjectStartGate.Evaluate(catalog, s.Id);
            // Duration and extra time become whole minutes by integer division, so 90 seconds
            // shows as 1. The final 0 is the prefetch count, which only BuildSubjects fills in.
            subjects.Add(new DashboardSubject(s.Id, s.Title,
                cs.Count,
                cs.Count(c => c.Status == ExamStatus.NotLogin),
                cs.Count(c => c.Status == ExamStatus.Testing),
                cs.Count(c => c.Status == ExamStatus.Finished),
                cs.Count(c => c.Online),
                cs.Count(c => c.Status == ExamStatus.Testing && !c.Online),
                s.Status, s.Time.DurationSec / 60,
                ModeText(s.Time.Mode), s.Time.ExtraSeconds / 60,
                published, ok, why, 0));
        }
        return new DashboardSnapshot(subjects, candidates);
    }

    public static SubjectsOverview BuildSubjects(ExamCatalog catalog, ServerState state)
    {
        // Increments a subject's counter and starts it at 1 when the subject has no entry yet.
        void Bump(Dictionary<int, int> w, int sid) => w[sid] = w.TryGetValue(sid, out var x) ? x + 1 : 1;

        var online = state.GetOnlineCandidates();
        var total = new Dictionary<int, int>();
        var notLogin = new Dictionary<int, int>();
        var testing = new Dictionary<int, int>();
        var finished = new Dictionary<int, int>();
        var onlineBySub = new Dictionary<int, int>();
        var offlineBySub = new Dictionary<int, int>();
        int totalAll = 0, onlineAll = 0, unassigned = 0, offline = 0;

        foreach (var c in catalog.CandidatesById.Values)
        {
            totalAll++;
            // Counts candidates without a room, whatever their test assignment.
            if (c.RoomId is null) unassigned++;
            bool isOnline = online.Contains(c.Id);
            if (isOnline) onlineAll++;

            Bump(total, c.SubjectId);
            if (isOnline) Bump(onlineBySub, c.SubjectId);

            // Statuses other than these three add only to the total and online counts.
            switch (c.Status)
            {
                case ExamStatus.NotLogin: Bump(notLogin, c.SubjectId); break;
                case ExamStatus.Testing:
                    Bump(testing, c.SubjectId);
                    // Only Testing candidates outside the online set count as offline; offline
                    // NotLogin or Finished candidates do not.
                    if (!isOnline) { Bump(offlineBySub, c.SubjectId); offline++; }
                    break;
                case ExamStatus.Finished: Bump(finished, c.SubjectId); break;
            }
        }

        var published = catalog.Questions.Count > 0;
        var subjects = new List<DashboardSubject>();
        foreach (var s in catalog.Subjects.Values.OrderBy(s => s.Id))
        {
            var (ok, why) = SubjectStartGate.Evaluate(catalog, s.Id);
            // GetValueOrDefault gives 0 for empty buckets. A candidate whose SubjectId matches no
            // subject still counts in totalAll but appears in no row. The prefetch count rescans
            // all candidates once per subject.
            subjects.Add(new DashboardSubject(s.Id, s.Title,
                total.GetValueOrDefault(s.Id),
                notLogin.GetValueOrDefault(s.Id),
                testing.GetValueOrDefault(s.Id),
                finished.GetValueOrDefault(s.Id),
                onlineBySub.GetValueOrDefault(s.Id),
                offlineBySub.GetValueOrDefault(s.Id),
                s.Status, s.Time.DurationSec / 60,
                ModeText(s.Time.Mode), s.Time.ExtraSeconds / 60,
                published, ok, why,
                state.CountPrefetchReady(catalog.CandidatesById.Values
                    .Where(c => c.SubjectId == s.Id).Select(c => c.Id))));
        }
        return new SubjectsOverview(subjects, totalAll, onlineAll, unassigned, offline);
    }

    /// <summary>
    /// Any mode not listed shows "?".
    /// </summary>
    private static string ModeText(TimeMode m) => m switch
    {
        TimeMode.Flexible => Loc.T("common.flexible"),
        TimeMode.FixedStart => Loc.T("common.fixed_start"),
        TimeMode.Fixed => Loc.T("common.fixed"),
        TimeMode.FixedEnd => Loc.T("common.fixed_end"),
        _ => "?",
    };
}
