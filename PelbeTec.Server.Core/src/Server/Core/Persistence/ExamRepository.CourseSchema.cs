/*
 * Reads and writes an SQLite exam database through Dapper. It assembles a whole catalog snapshot
 * in memory, covering tests with per-test counts, a question tree with position labels, answers
 * grouped by question, students and packages. It also adds answers and attachments, fetches
 * attachments, builds a per-test public survey, and deletes students or packages statement by
 * statement. Every method gets its own connection from Open, which sets a busy timeout and makes
 * sure questions has an attachment_id column before any query runs. Each course_prices row counts
 * as one package, identified by its test and candidate.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Dapper;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Packaging;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    /// <summary>
    /// Loads each table whole and joins in memory, so per-test counts come from nested scans of the
    /// row lists. Example: test 1 owns subjects 10 and 11, question 5 sits in subject 10 and has
    /// answers 100 and 101, giving Subjects 2, Questions 1 and Answers 2.
    /// </summary>
    public async Task<ExamCatalog> GetCatalogAsync(CancellationToken ct = default)
    {
        await using var c = Open();

        // ---- Tests + counts (event-bus shape: subjects/tests/questions/answers/course_prices/students) ----
        var testRows = await c.QueryAsync<(int Id, string Name)>(
            "SELECT id AS Id, name AS Name FROM tests ORDER BY id;");
        // Materialised with ToList because the count lambdas below enumerate these rows once per
        // test.
        var subjRows = (await c.QueryAsync<(int TestId, int Id, string Name)>(
            "SELECT test_id AS TestId, id AS Id, name AS Name FROM subjects ORDER BY test_id, id;")).ToList();
        var qSubjRows = (await c.QueryAsync<(int Id, int SubjectId, string? ParentId)>(
            "SELECT id AS Id, subject_id AS SubjectId, parent_id AS ParentId FROM questions ORDER BY id;")).AsList();
        var aQRows = (await c.QueryAsync<(long Id, int QuestionId)>(
            "SELECT id AS Id, question_id AS QuestionId FROM answers ORDER BY id;")).AsList();
        // Each course_prices row adds one to the Packages count of its test.
        var pRows = await c.QueryAsync<(int TestId, long CandidateId)>(
            "SELECT test_id AS TestId, candidate_id AS CandidateId FROM course_prices;");
        // Answers are keyed by question id, and a question with no answers has no entry.
        var answers = await LoadAllAnswersAsync(c, ct);
        var tests = testRows.Select(t => new TestRecord
        {
            Id          = t.Id,
            Name        = t.Name,
            Subjects    = subjRows.Count(s => s.TestId == t.Id),
            Questions   = qSubjRows.Count(q => subjRows.Any(s => s.Id == q.SubjectId && s.TestId == t.Id)),
            Answers     = aQRows.Count(a => qSubjRows.Any(q => q.Id == a.QuestionId && subjRows.Any(s => s.Id == q.SubjectId && s.TestId == t.Id))),
            Packages    = pRows.Count(p => p.TestId == t.Id),
        }).ToList();

        // ---- Full questions + per-session bindings ----
        // event-bus questions has (id, subject_id, parent_id) + stem_json (server-only) + sort_order.
        var allQuestions = (await c.QueryAsync<(int Id, int SubjectId, string? ParentId, string? StemJson, int SortOrder)>(
            "SELECT id AS Id, subject_id AS SubjectId, parent_id AS ParentId, stem_json AS StemJson, sort_order AS SortOrder FROM questions ORDER BY sort_order;")).AsList();
        // Makes sure the column exists before it is selected, so the binding query does not fail
        // on an older schema.
        DocCodec.ApplyIfMissing(c, "questions", "attachment_id", "INTEGER");
        var bindingRows = await c.QueryAsync<(int QuestionId, long? AttachmentId, int SortOrder)>(
            "SELECT id AS QuestionId, attachment_id AS AttachmentId, sort_order AS SortOrder FROM questions ORDER BY sort_order;");
        // Keyed by question id, and gives each question its attachment and sort order.
        var bindings = bindingRows.ToDictionary(b => b.QuestionId, b => (b.AttachmentId, b.SortOrder));
        var qById = allQuestions.ToDictionary(q => q.Id);
        var byParent = new Dictionary<int, List<int>>();
        var roots = new List<int>();
        // allQuestions is in sort_order, so roots and each child list keep that order. parent_id
        // is stored as text and parsed with int.Parse, so a non-numeric value throws here.
        foreach (var q in allQuestions)
        {
            if (q.ParentId is null) { roots.Add(q.Id); continue; }
            var p = int.Parse(q.ParentId);
            if (!byParent.TryGetValue(p, out var l)) { l = []; byParent[p] = l; }
            l.Add(q.Id);
        }
        var ordered = new List<(int id, int depth, string? pos)>();
        // Depth-first preorder walk that emits each parent before its children, adding one to the
        // depth per level. Roots get a null position. Children are numbered from 1 with a
        // one-character prefix, and labels do not include the parent's label. A question whose
        // parent_id matches no question is neither a root nor reachable, so it never appears in
        // the result.
        void Visit(int id, int depth, string? pos)
        {
            ordered.Add((id, depth, pos));
            if (byParent.TryGetValue(id, out var ch))
            {
                char pref;
                // The subject of the first child picks the prefix for all of its siblings.
                // Example: two children in subject 3 become "b.1" and "b.2", and subject 9 falls
                // to the default, giving "0.1".
                switch (qById[ch[0]].SubjectId)
                {
                    case 2:
                        pref = '1';
                        break;
                    case 3:
                        pref = 'b';
                        break;
                    case 4:
                        pref = 'a';
                        break;
                    default:
                        pref = '0';
                        break;
                }
                for (int k = 0; k < ch.Count; k++)
                    Visit(ch[k], depth + 1, pref + "." + (k + 1));
            }
        }
        // Roots are visited in sort_order, so the final question list follows tree order rather
        // than raw sort_order.
        foreach (var r in roots) Visit(r, 0, null);

        var questions = ordered.Select(t =>
        {
            var q = qById[t.id];
            // A question missing from bindings gets no attachment and a binding sort order of 0.
            var b = bindings.TryGetValue(t.id, out var v) ? v : (null, 0);
            return new QuestionRecord
            {
                Id = q.Id, SubjectId = q.SubjectId, ParentId = q.ParentId, PositionNumber = t.pos,
                StemJson = q.StemJson, SortOrder = q.SortOrder,
                AttachmentId = b.Item1, BindingSortOrder = b.Item2, Depth = t.depth,
            };
        }).ToList();

        // ---- Students + packages ----
        var studentsList = (await c.QueryAsync<(long Id, string Name, string Sid, string? Created)>(
            "SELECT id AS Id, name AS Name, sid AS Sid, created_at AS Created FROM students ORDER BY id;")).AsList();
        // Rows are ordered by candidate then test, so each candidate group below lists its tests
        // in ascending order.
        var pkgs = await c.QueryAsync<(int TestId, long CandidateId, long CreatedMs, DateTime Created)>(
            "SELECT test_id AS TestId, candidate_id AS CandidateId, created_at_ms AS CreatedMs, created_at AS Created FROM course_prices ORDER BY candidate_id, test_id;");
        var pkgsByCandidate = pkgs.GroupBy(p => p.CandidateId).ToDictionary(g => g.Key, g => g);
        // The 64-bit student id is narrowed to int, and a student with no course_prices rows gets
        // Packages 0.
        var students = studentsList.Select(s => new StudentRecord
        {
            Id         = (int)s.Id,
            Pid        = s.Name,
            Sid        = s.Sid,
            Created    = s.Created,
            Packages   = pkgsByCandidate.TryGetValue(s.Id, out var g) ? g.Count() : 0,
            FinishedAt = null,
        }).ToList();
        // A package is a pair of test id and candidate id, with the candidate id written as a
        // decimal string.
        var packages = pkgs.Select(p => (
            testId: p.TestId,
            packageId: p.CandidateId.ToString()
        )).ToList();

        return new ExamCatalog
        {
            Tests = tests,
            Questions = questions,
            AnswersByQuestion = answers,
            Students = students,
            Packages = packages,
        };
    }

    /// <summary>
    /// The next sort order is the current maximum for the question plus one, and starts at 1 when
    /// none exist. Example: existing orders 1 and 3 give 4. The work runs synchronously and is
    /// returned as an already completed task.
    /// </summary>
    public Task<AnswerRecord> AddAnswerAsync(long questionId, string text, CancellationToken ct = default)
    {
        using var c = Open();
        var sortOrder = c.ExecuteScalar<int>(
            "SELECT COALESCE(MAX(sort_order), 0) + 1 FROM answers WHERE question_id = @q;",
            new { q = questionId });
        var feedback = c.ExecuteScalar<long>(
            "INSERT INTO answers (question_id, text, sort_order) VALUES (@q, @t,@s) " +
              "RETURNING id;",
            new { t = text, q = questionId, s = sortOrder });
        return Task.FromResult(new AnswerRecord
        {
            Id         = feedback,
            QuestionId = questionId,
            Text       = text,
            SortOrder  = sortOrder,
        });
    }

    /// <summary>
    /// Name, MIME type and owning candidate of an attachment, without its bytes.
    /// </summary>
    public sealed record AttachmentInfo(string Name, string MimeType, long? CandidateId);

    /// <summary>
    /// Stores the bytes together with their SHA-256 digest and returns the new row id from
    /// RETURNING.
    /// </summary>
    public async Task<long?> AddAttachmentAsync(int testId, long? candidateId, string fileName, string mime, byte[] data, CancellationToken ct = default)
    {
        using var c = Open();
        var cmd = "INSERT INTO attachments (test_id, candidate_id, file_name, mime, data, sha256) VALUES (@t, @c, @f, @m, @d, @s) RETURNING id;";
        var sha = System.Security.Cryptography.SHA256.HashData(data);
        long id = c.ExecuteScalar<long>(cmd,
            new { t = testId, c = candidateId, f = fileName, m = mime, d = data, s = sha });
        return id;
    }

    /// <summary>
    /// An unknown id does not throw. It returns a fallback named "document" with a generic binary
    /// MIME type, empty data and a null candidate.
    /// </summary>
    public async Task<(string Name, string MimeType, byte[] Data, long? CandidateId)> GetAttachmentByIdAsync(long id, CancellationToken ct = default)
    {
        using var c = Open();
        var row = await c.QueryAsync<(string Name, string MimeType, byte[] Data, long? CandidateId)>(
            "SELECT file_name AS Name, mime AS MimeType, data AS Data, candidate_id AS CandidateId FROM attachments WHERE id = @id;", new { id });
        var list = row.ToList();
        if (list.Count == 0)
        {
            return ("document", "application/octet-stream", Array.Empty<byte>(), null);
        }
        return (list[0].Name, list[0].MimeType, list[0].Data, list[0].CandidateId);
    }

    private Microsoft.Data.Sqlite.SqliteConnection Open()
    {
        var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_dbPath}");
        c.Open();
        c.Execute("PRAGMA busy_timeout = 10000;");
        c.Execute("PRAGMA journal_mode;");
        DocCodec.ApplyIfMissing(c, "questions", "attachment_id", "INTEGER");
        return c;
    }

    // Load every answer in one query, ordered by question_id and stable within.
    private static async Task<Dictionary<int, List<AnswerRecord>>> LoadAllAnswersAsync(
        Microsoft.Data.Sqlite.SqliteConnection c, CancellationToken ct)
    {
        // Rows are ordered by question_id and then id, so each grouped list below comes out in
        // answer id order.
        var rows = await c.QueryAsync(@"
SELECT a.id,           a.question_id,        a.text, a.sort_order
  FROM answers a
 ORDER BY a.question_id, a.id;
")
            .ConfigureAwait(continueOnCapturedContext: false);
        return rows.Select(r => new AnswerRecord
        {
            Id         = (long)   ((dynamic)r).id,
            QuestionId = (int)    ((dynamic)r).question_id,
            Text       = (string) ((dynamic)r).text,
            SortOrder  = (int)    ((dynamic)r).sort_order,
        }).GroupBy(a => a.QuestionId).ToDictionary(g => g.Key, g => g.ToList());
    }

    // ---------- Public projections (server-role) ----------

    public async Task<PublicSurvey?> GetPublicSurveyAsync(int testId, CancellationToken ct = default)
    {
        // A non-positive test id returns null without opening the database, and an unknown test id
        // also returns null.
        if (testId <= 0) return null;
        using var c = Open();
        var name = await c.ExecuteScalarAsync<string?>("SELECT name FROM tests WHERE id = @tid;",
            new { tid = testId });
        if (name is null) return null;
        // Every student is listed, whatever the test, and students without a package for this test
        // get an empty package list.
        var candidates = (await c.QueryAsync(@"SELECT id, name, sid FROM students ORDER BY id;",
            new { })).ToList();
        // The alias sid holds the candidate id, and offer_ms orders each candidate's packages by
        // creation time.
        var packages = (await c.QueryAsync(@"SELECT candidate_id AS sid, created_at_ms AS offer_ms FROM course_prices WHERE test_id = @tid
                                       ORDER BY created_at_ms, candidate_id;", new { tid = testId })).ToList();
        var pkgByCandidate = packages
            .SelectMany(p => new[] { new { Key = (long) p.sid, P = p } })
            .GroupBy(x => x.Key, x => x.P)
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.offer_ms).ToList());
        var cand = candidates.Select(s => new PublicSurveyCandidate
        {
            Id   = s.id,
            Pid  = s.name,
            Sid  = s.sid,
            Active = null,
            Packages = pkgByCandidate.TryGetValue((long) s.id, out var pl)
                ? pl.Select(p => new PublicSurveyPackage
                    { Id = p.sid.ToString() }).ToList()
                : new List<PublicSurveyPackage>(),
            FinishedAt = null,
        }).ToList();
        return new PublicSurvey { TestId = testId, TestName = name, Candidates = cand };
    }

    /// <summary>
    /// Rows that refer to the candidate go first and the student row goes last. Returns true only
    /// if a student row was removed, so it returns false for an unknown id even when dependent rows
    /// were deleted.
    /// </summary>
    public async Task<bool> DeleteStudentAsync(long candidateId, CancellationToken ct = default)
    {
        await using var cn = Open();
        // Transactionless cascade: attachments/answers/answer_logs/student_questions
        // are independently columned; each statement is idempotent and re-runnable.
        await cn.ExecuteAsync("DELETE FROM attachments WHERE candidate_id = @cid;",
            new { cid = candidateId });
        await cn.ExecuteAsync("DELETE FROM answers WHERE candidate_id = @cid;",
            new { cid = candidateId });
        await cn.ExecuteAsync("DELETE FROM answer_logs WHERE candidate_id = @cid;",
            new { cid = candidateId });
        await cn.ExecuteAsync("DELETE FROM student_questions WHERE candidate_id = @cid;",
            new { cid = candidateId });
        await cn.ExecuteAsync("DELETE FROM course_prices WHERE candidate_id = @cid;",
            new { cid = candidateId });
        return await cn.ExecuteAsync("DELETE FROM students WHERE id = @cid;", new { cid = candidateId })
            .ConfigureAwait(continueOnCapturedContext: false) > 0;
    }

    /// <summary>
    /// Removes only rows matching both the test and the candidate. Returns true when the
    /// course_prices row itself was deleted.
    /// </summary>
    public async Task<bool> DeletePackageAsync(int testId, long candidateId, CancellationToken ct = default)
    {
        await using var cn = Open();
        // Transactionless cascade: attachments/answers/answer_logs are independently
        // columned; each statement is idempotent and re-runnable if interrupted.
        await cn.ExecuteAsync("DELETE FROM attachments WHERE candidate_id = @a AND test_id = @t;",
            new { a = candidateId, t = testId });
        await cn.ExecuteAsync("DELETE FROM answers WHERE candidate_id = @a AND test_id = @t;",
            new { a = candidateId, t = testId });
        await cn.ExecuteAsync("DELETE FROM answer_logs WHERE candidate_id = @a AND test_id = @t;",
            new { a = candidateId, t = testId });
        return await cn.ExecuteAsync("DELETE FROM course_prices WHERE test_id = @t AND candidate_id = @c;",
            new { t = testId, c = candidateId })
            .ConfigureAwait(continueOnCapturedContext: false) > 0;
    }

    /// <summary>
    /// identityKey must parse as a long, or long.Parse throws before the query runs.
    /// </summary>
    public async Task<object> GetPackageMetaAsync(int testId, string identityKey, CancellationToken cancellationToken)
    {
        await using var conn = Open();
        var n = await conn.QuerySingleOrDefaultAsync<int>(
                "SELECT COUNT(*) FROM course_prices WHERE test_id = @t AND candidate_id = @c;",
                new { t = testId, c = long.Parse(identityKey) });
        // Only an existing package gets a sid, which is the Base64 of the UTF-8 text
        // "testId:identityKey". Example: test 7 with key "42" gives Base64 of "7:42", which is
        // "Nzo0Mg==". Otherwise sid is an empty string.
        var sid = n > 0
            ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{testId}:{identityKey}"))
            : "";
        // Returns an anonymous object with one badge when the package exists and an empty badge
        // array when it does not.
        return new { packageId = identityKey, testId, sid,
            proofBadges = n > 0 ? new[] { BadgeFor("SP") } : Array.Empty<object>() };
    }
}
