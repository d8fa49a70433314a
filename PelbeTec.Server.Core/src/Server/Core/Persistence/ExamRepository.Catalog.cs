/*
 * Reads every exam table once, on its own connection and without the write lock, into one
 * in-memory catalog, and reads a candidate's answers on demand. Rows come back as Dapper
 * dictionaries and pass through the small converters at the end, which map NULL to 0, an empty
 * string or null. Index maps are filled as rows arrive. Questions are loaded before answers so
 * answers can attach to them, and child lists are built only once all questions exist.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using PelbeTec.Server.Core.Content;
using PelbeTec.Shared.Exam;
using PelbeTec.Shared.Time;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository
{
    /// <summary>Reads the whole exam (subjects, tests, questions, parts, candidates, rooms, slots,
    /// schedules, students, test–slot links) into a new catalog.</summary>
    public async Task<ExamCatalog> LoadCatalogAsync(CancellationToken ct = default)
    {
        await using var c = new SqliteConnection(_connectionString);
        await c.OpenAsync(ct);
        var cat = new ExamCatalog();
        // Dapper's dynamic rows implement IDictionary<string, object>, so the cast lets each
        // column be read by name.
        async Task<IEnumerable<IDictionary<string, object?>>> Rows(string sql) =>
            (await c.QueryAsync(sql)).Cast<IDictionary<string, object?>>();

        // Subjects are keyed by id; the display_mode column feeds DisplayLayout and 0/1 integers
        // become bools.
        foreach (var r in await Rows("SELECT * FROM subject;"))
            cat.Subjects[I(r["id"])] = new SubjectRecord
            {
                Id = I(r["id"]), Title = S(r["title"]), Status = S(r["status"]),
                Time = new SubjectTimeInfo((TimeMode)I(r["time_mode"]), I(r["duration_sec"]), Utc(r["scheduled_start_utc"]),
                                           Utc(r["scheduled_end_utc"]), I(r["extra_seconds"])),
                LatestJoinUtc = Utc(r["latest_join_utc"]), PassScore = D(r["pass_score"]), MaxScore = D(r["max_score"]),
                RoundRule = I(r["round_rule"]), RoundDigit = I(r["round_digit"]), DisplayLayout = I(r["display_mode"]),
                PracticalMode = I(r["practical_mode"]) != 0, IgnorePatterns = (string?)r["ignore_patterns"],
                KioskMode = I(r["kiosk_mode"]) != 0, ViewScore = I(r["view_score"]), AutosaveSec = I(r["autosave_sec"]),
                MaxFileMb = I(r["max_file_mb"]),
            };

        // Question ids are grouped per test in display_index order; e.g. test 7 with question 12
        // at index 0 and question 5 at index 1 gets the list [12, 5].
        var questionIds = (await Rows("SELECT test_id, question_id FROM test_question ORDER BY test_id, display_index;"))
            .GroupBy(r => I(r["test_id"])).ToDictionary(g => g.Key, g => g.Select(r => I(r["question_id"])).ToList());
        foreach (var r in await Rows("SELECT * FROM test;"))
        {
            var id = I(r["id"]);
            int? parent = r["parent_id"] is null ? null : I(r["parent_id"]);
            // A test with no linked questions still gets an empty list rather than being left out.
            cat.Tests[id] = new TestPaper(id, questionIds.GetValueOrDefault(id) ?? new List<int>());
            cat.TestCodes[id] = S(r["code"]);
            // A null or blank name falls back to the test's code.
            cat.TestNames[id] = r["name"] is string n && n.Trim().Length > 0 ? n : S(r["code"]);
            cat.TestParent[id] = parent;
            // Timing settings are kept only for root tests; variants, which have a parent, get no
            // entry.
            if (parent is null) cat.TestTimings[id] = new TestTimingInfo(I(r["timing_scope"]), (string?)r["part_times"], I(r["question_sec"]));
            // Tests with no subject are left out of TestsBySubject.
            if (r["subject_id"] is not null)
            {
                var sid = I(r["subject_id"]);
                if (!cat.TestsBySubject.TryGetValue(sid, out var list)) cat.TestsBySubject[sid] = list = new List<int>();
                list.Add(id);
            }
        }

        foreach (var r in await Rows("SELECT * FROM test_part ORDER BY test_id, display_index;"))
        {
            var tid = I(r["test_id"]);
            // Parts arrive ordered by test and display_index, so each test's list is in display
            // order.
            if (!cat.PartsByTest.TryGetValue(tid, out var parts)) cat.PartsByTest[tid] = parts = new List<TestPartRecord>();
            parts.Add(new TestPartRecord(I(r["display_index"]), (string?)r["group_key"], (string?)r["html"], r["score"]?.ToString(),
                D(r["duration"]), I(r["question_type"]), I(r["layout_cols"]), I(r["fixed_order"]) != 0));
        }

        foreach (var r in await Rows("SELECT * FROM question ORDER BY id;"))
        {
            var q = new QuestionRecord
            {
                Id = I(r["id"]), Type = (QuestionType)I(r["type"]), Html = S(r["html"]), Score = D(r["score"]),
                AllowedChoices = I(r["allowed_choices"]), ParentId = r["parent_id"] is null ? null : I(r["parent_id"]),
                Code = (string?)r["code"], DisplayType = I(r["display_type"]), ChildCols = I(r["child_cols"]),
                Group = (string?)r["question_group"], Note = (string?)r["note"], MixChildren = I(r["mix_children"]) != 0,
                SourceQuestionId = r["source_question_id"] is null ? null : I(r["source_question_id"]),
            };
            cat.Questions[q.Id] = q;
        }
        // Answers whose question id is not in the question table are skipped; the ordering gives
        // each question its answers in display order.
        foreach (var r in await Rows("SELECT * FROM answer ORDER BY question_id, display_index;"))
            if (cat.Questions.TryGetValue(I(r["question_id"]), out var q))
                q.Answers.Add(new AnswerRecord
                {
                    Id = I(r["id"]), Html = S(r["html"]), DisplayIndex = I(r["display_index"]),
                    IsCorrected = I(r["is_corrected"]) != 0, IsFixed = I(r["is_fixed"]) != 0, Score = D(r["score"]), Note = (string?)r["note"],
                    SourceAnswerId = r["source_answer_id"] is null ? null : I(r["source_answer_id"]),
                });
        // Built after all questions are read, so a child listed before its parent still finds the
        // parent's list.
        foreach (var q in cat.Questions.Values)
            if (q.ParentId is int p)
            {
                if (!cat.ChildrenByParent.TryGetValue(p, out var kids)) cat.ChildrenByParent[p] = kids = new List<QuestionRecord>();
                kids.Add(q);
            }

        foreach (var r in await Rows("SELECT * FROM room;"))
            cat.Rooms[I(r["id"])] = new RoomRecord
            {
                Id = I(r["id"]), Name = S(r["name"]), Capacity = I(r["capacity"]), Password = (string?)r["password"],
                Rows = I(r["rows"]), Cols = I(r["cols"]), Layout = (string?)r["layout"],
            };
        foreach (var r in await Rows("SELECT * FROM slot;"))
            cat.Slots[I(r["id"])] = new SlotRecord { Id = I(r["id"]), Name = S(r["name"]), SlotDate = (string?)r["slot_date"], SlotTime = (string?)r["slot_time"] };
        foreach (var r in await Rows("SELECT * FROM schedule ORDER BY id;"))
            cat.Schedules.Add(new ScheduleRecord
            {
                Id = I(r["id"]), SubjectId = I(r["subject_id"]), RoomId = I(r["room_id"]),
                SlotId = r["slot_id"] is null ? null : I(r["slot_id"]), Password = (string?)r["password"],
            });
        foreach (var r in await Rows("SELECT * FROM student;"))
        {
            var st = new StudentRecord
            {
                Id = I(r["id"]), Code = S(r["code"]), FullName = S(r["full_name"]), Password = (string?)r["password"],
                Birthday = (string?)r["birthday"], Gender = (string?)r["gender"],
            };
            cat.Students[st.Id] = st;
            // Also keyed by code; if two rows share a code, the one read later replaces the
            // earlier in StudentsByCode.
            cat.StudentsByCode[st.Code] = st;
        }
        // The LEFT JOIN keeps candidates without a student; their missing code becomes an empty
        // string through S.
        foreach (var r in await Rows("SELECT c.*, st.code AS student_code FROM candidate c LEFT JOIN student st ON st.id = c.student_id ORDER BY c.id;"))
        {
            var cand = new CandidateRecord
            {
                Id = L(r["id"]), Sbd = S(r["sbd"]), FullName = S(r["full_name"]), SubjectId = I(r["subject_id"]), TestId = I(r["test_id"]),
                Status = S(r["status"]), StartUtc = Utc(r["start_utc"]), FinishedUtc = Utc(r["finished_utc"]),
                Score = N(r["total_score"]), RawScore = N(r["raw_score"]), RawMax = N(r["raw_max"]), Percent = N(r["percent"]),
                Penalty = I(r["penalty"]), PenaltyReason = (string?)r["penalty_reason"], ExtraSeconds = I(r["extra_seconds"]),
                RoomId = r["room_id"] is null ? null : I(r["room_id"]), SeatNo = (string?)r["seat_no"],
                StudentId = r["student_id"] is null ? null : I(r["student_id"]), SlotId = r["slot_id"] is null ? null : I(r["slot_id"]),
                StudentCode = S(r["student_code"]),
            };
            cat.CandidatesById[cand.Id] = cand;
            // Keyed by SBD alone, so when the same SBD appears in two subjects the candidate with
            // the higher id is the one kept here.
            cat.CandidatesBySbd[cand.Sbd] = cand;
        }
        foreach (var r in await Rows("SELECT test_id, slot_id FROM test_slot;"))
            cat.TestSlotLinks.Add((I(r["test_id"]), I(r["slot_id"])));
        return cat;
    }

    /// <summary>The candidate's stored answers, read on the calling thread.</summary>
    public IEnumerable<AnswerRow> GetAnswerRowsForCandidate(long candidateId)
    {
        // Synchronous, with its own short-lived connection.
        using var c = new SqliteConnection(_connectionString);
        c.Open();
        // SQLite returns integers as Int64, hence the (long) casts; a null answers_text becomes an
        // empty string, and ToList finishes the projection before the connection is disposed.
        return c.Query("SELECT candidate_id, question_id, answers_text, client_seq FROM candidate_answer WHERE candidate_id=@candidateId;", new { candidateId })
            .Select(r => new AnswerRow((long)r.candidate_id, (int)(long)r.question_id, (string?)r.answers_text ?? "", (long)r.client_seq))
            .ToList();
    }

    /// <summary>
    /// NULL reads as 0; e.g. a subject row with NULL time_mode becomes TimeMode value 0.
    /// </summary>
    private static int I(object? v) => v is null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
    private static long L(object? v) => v is null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    private static double D(object? v) => v is null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// Unlike D, keeps NULL as null, for score columns that are not yet set.
    /// </summary>
    private static double? N(object? v) => v is null ? null : Convert.ToDouble(v, CultureInfo.InvariantCulture);
    private static string S(object? v) => v?.ToString() ?? "";
    /// <summary>
    /// Only string values are parsed; NULL or a value of any other type gives null.
    /// </summary>
    private static DateTime? Utc(object? v) => v is string s ? ParseUtc(s) : null;
}
