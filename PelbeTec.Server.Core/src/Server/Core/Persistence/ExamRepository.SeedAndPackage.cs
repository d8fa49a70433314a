/*
 * Loads an empty exam store in one of two ways, either a fixed load-test dataset or a received
 * package, and also edits subject scoring settings and student passwords. Every write method first
 * takes the shared write lock. Both bulk loaders use the long-lived write connection inside one
 * transaction and return without changes when any subject row already exists. The single-row edits
 * open a fresh connection per call. The write connection must already be set up, or both bulk
 * loaders throw.
 */
using System.Text.Json;
using Dapper;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Packaging;
using PelbeTec.Shared;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    /// <summary>Nạp dữ liệu mẫu cho kiểm thử tải. TẤT CẢ thay đổi nằm trong MỘT giao dịch: thành công hoàn toàn hoặc
    /// không thay đổi gì (kiểm tra CountSubjectsAsync() chạy trước giao dịch và khóa ghi mang suốt giao dịch).</summary>
    public async Task SeedLoadAsync(int subjectCount = 2, int perSubject = 20, CancellationToken ct = default)
    {
        // The write connection only exists after initialization, so seeding fails fast instead of
        // hitting a null connection.
        if (_writeConn is null) throw new InvalidOperationException("InitializeAsync has not been called.");
        using var wl = await WriteLockAsync(ct);
        // The write lock is held from this check through the commit, so a second caller waits and
        // then sees the subjects the first one committed.
        if (await CountSubjectsAsync(ct) > 0) return;
        // If an insert throws, the transaction is disposed without a commit and rolls back,
        // leaving the store untouched.
        await using var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
        // Insert subject rows
        await _writeConn.ExecuteAsync(
            "INSERT INTO subject (id,title,time_mode,duration_sec,status) VALUES (@Id,@Title,0,1800,'Testing');",
            Enumerable.Range(1, subjectCount).Select(s => new { Id = s, Title = $"Môn {s}" }), tx);
        // Câu hỏi x5, câu trả lời, gán cho Đề 1, phòng x2, Ca 1.
        await _writeConn.ExecuteAsync(
            "INSERT INTO test (id, code) VALUES (1, 'A01');\r\n" +
            "INSERT INTO question (id, type, html, score, allowed_choices) VALUES\r\n" +
            "  (1, 0, '2 + 2 = 4 ?', 1, 0), (2, 1, 'Thủ đô Việt Nam?', 1, 0),\r\n" +
            "  (3, 2, 'Chọn số chẵn:', 2, 3), (4, 3, '5 × 3 = ?', 1, 0),\r\n" +
            "  (5, 7, 'Màu của lá?', 1, 0);\r\n" +
            "INSERT INTO answer (id, question_id, html, display_index, is_corrected) VALUES\r\n" +
            "  (1,1,'Đúng',0,1),(2,1,'Sai',1,0),\r\n" +
            "  (3,2,'Hà Nội',0,1),(4,2,'TP.HCM',1,0),(5,2,'Huế',2,0),\r\n" +
            "  (6,3,'2',0,1),(7,3,'3',1,0),(8,3,'4',2,1),(9,3,'5',3,0),\r\n" +
            "  (10,4,'15',0,1),(11,4,'mười lăm',1,1),\r\n" +
            "  (12,5,'Xanh',0,1),(13,5,'Đỏ',1,0);\r\n" +
            "INSERT INTO test_question (test_id, question_id, display_index) VALUES\r\n" +
            "  (1,1,0),(1,2,1),(1,3,2),(1,4,3),(1,5,4);", null, tx);
        // Two rooms and one morning slot with no date; candidates below get rooms 1 and 2 but no
        // slot.
        await _writeConn.ExecuteAsync(
            "INSERT INTO room (id,name,capacity,password) VALUES (1,'Phòng A1',40,'A1-2601'),(2,'Phòng A2',40,'A2-2602');\r\n" +
            "INSERT INTO slot (id,name,slot_date,slot_time) VALUES (1,'Ca sáng',NULL,'08:00');", null, tx);
        // Thí sinh: stuCount × subjectCount (phân đều phòng 1/2; cùng học sinh bốc đủ mọi môn)
        int stuCount = perSubject;
        // Student ids run 1..perSubject with zero-padded codes, for example 7 becomes HS007.
        await _writeConn.ExecuteAsync(
            "INSERT INTO student (id,code,full_name) VALUES (@Id,@Code,@Name);",
            Enumerable.Range(1, stuCount).Select(i => new { Id = i, Code = $"HS{i:D3}", Name = $"Học sinh {i}" }), tx);
        // sbdSeq numbers candidates across all students and subjects, so ids and SBDs are unique
        // and consecutive.
        var rows = new List<object>(); long sbdSeq = 1;
        for (int i = 1; i <= stuCount; i++)
            for (int s = 1; s <= subjectCount; s++)
            {
                // The room alternates with the sequence. With 2 subjects, student 1 gets SV0001
                // (subject 1, room 1) and SV0002 (subject 2, room 2), and student 2 gets SV0003
                // (room 1), giving 40 candidates for the defaults.
                rows.Add(new { Id = sbdSeq, Sbd = $"SV{sbdSeq:D4}", Name = $"Học sinh {i}", SubjectId = s, StudentId = i, RoomId = (int)((sbdSeq - 1) % 2) + 1 });
                sbdSeq++;
            }
        // Every candidate, whatever its subject, is assigned test 1 and starts as NotLogin.
        await _writeConn.ExecuteAsync("INSERT INTO candidate (id,sbd,full_name,subject_id,test_id,status,student_id,room_id) VALUES (@Id,@Sbd,@Name,@SubjectId,1,'NotLogin',@StudentId,@RoomId);", rows, tx);
        // Nothing is visible to other connections until this commit succeeds.
        await tx.CommitAsync(ct);
    }

    public async Task WritePackageAsync(PackageData data, CancellationToken ct = default)
    {
        if (_writeConn is null) throw new InvalidOperationException("InitializeAsync has not been called.");
        using var wl = await WriteLockAsync(ct);
        // A store that already holds subjects keeps its data, and a repeated package is silently
        // ignored.
        if (await CountSubjectsAsync(ct) > 0) return; // store-once: bỏ qua gói trùng — giữ nguyên dữ liệu
        // All package rows go in under this one transaction, so a failure in any insert leaves no
        // partial package.
        await using var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
        await _writeConn.ExecuteAsync(
            "INSERT INTO subject (id,title,time_mode,duration_sec,scheduled_start_utc,scheduled_end_utc,status,extra_seconds,latest_join_utc) VALUES (@Id,@Title,@TimeMode,@DurationSec,@SchedStart,@SchedEnd,@Status,@ExtraSeconds,@LatestJoin);",
            data.Subjects, tx);
        await _writeConn.ExecuteAsync(
            "INSERT INTO room (id,name,capacity,password) VALUES (@Id,@Name,@Capacity,@Password);",
            data.Rooms, tx);
        // Tests are stored with an empty code; only their ids and question lists come from the
        // package.
        await _writeConn.ExecuteAsync(
            "INSERT INTO test (id,code) VALUES (@Id,'');",
            data.Tests, tx);
        // Display order is each question's position in the test's QuestionIds list, so [7, 3]
        // becomes (7, 0) and (3, 1).
        var testQs = data.Tests.SelectMany(t => t.QuestionIds.Select((qid, i) => new { TestId = t.Id, QuestionId = qid, DisplayIndex = i })).ToList();
        await _writeConn.ExecuteAsync("INSERT INTO test_question (test_id,question_id,display_index) VALUES (@TestId,@QuestionId,@DisplayIndex);", testQs, tx);
        await _writeConn.ExecuteAsync(
            "INSERT INTO question (id,type,html,score,allowed_choices,parent_id) VALUES (@Id,@Type,@Html,@Score,@Allowed,@ParentId);",
            data.Questions, tx);
        // Answers are flattened from their questions, and the boolean flags become 0/1 integers
        // for the SQLite columns.
        var answers = data.Questions.SelectMany(q => q.Answers.Select(a => new { a.Id, QuestionId = q.Id, a.Html, a.DisplayIndex, IsCorrected = a.IsCorrected ? 1 : 0, IsFixed = a.IsFixed ? 1 : 0 })).ToList();
        await _writeConn.ExecuteAsync(
            "INSERT INTO answer (id,question_id,html,display_index,is_corrected,is_fixed) VALUES (@Id,@QuestionId,@Html,@DisplayIndex,@IsCorrected,@IsFixed);",
            answers, tx);
        // Student codes are matched case-insensitively, so a candidate SBD of "hs001" finds
        // student code "HS001".
        var codeToStu = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (data.Students != null && data.Students.Count > 0)
        {
            await _writeConn.ExecuteAsync(
                "INSERT INTO student (id,code,full_name,password,birthday,gender) VALUES (@Id,@Code,@FullName,@Password,@Birthday,@Gender);",
                data.Students, tx);
            foreach (var s in data.Students) codeToStu[s.Code] = s.Id;
        }
        // Read inside the transaction, so it counts the package students just inserted. If they
        // have ids 1..50, generated students get 51, 52 and so on.
        int nextStu = await _writeConn.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM student;", null, tx);
        var candRows = new List<object>();
        foreach (var c in data.Candidates)
        {
            int stuId;
            // A student is chosen in order of preference: the candidate's explicit StudentId, then
            // a student whose code equals the SBD, otherwise a new student named after the
            // candidate. Adding that new student to the map lets later candidates with the same
            // SBD reuse it.
            if (c.StudentId is int sid) stuId = sid;
            else if (codeToStu.TryGetValue(c.Sbd, out var s)) stuId = s;
            else { stuId = ++nextStu; await _writeConn.ExecuteAsync("INSERT INTO student(id,code,full_name) VALUES(@id,@c,@n);", new { id = stuId, c = c.Sbd, n = c.FullName }, tx); codeToStu[c.Sbd] = stuId; }
            candRows.Add(new { c.Id, c.Sbd, c.FullName, c.SubjectId, c.TestId, c.RoomId, c.SlotId, Stu = stuId });
        }
        // Package candidates keep their own slot, unlike seeded ones, and all start as NotLogin.
        await _writeConn.ExecuteAsync(
            "INSERT INTO candidate (id,sbd,full_name,subject_id,test_id,room_id,slot_id,status,student_id) VALUES (@Id,@Sbd,@FullName,@SubjectId,@TestId,@RoomId,@SlotId,'NotLogin',@Stu);",
            candRows, tx);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it, as every caller here does
    /// with await using.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var c = new SqliteConnection(_connectionString);
        await c.OpenAsync(ct);
        return c;
    }

    public async Task<int> InsertSubjectAsync(string title, int timeMode, int durationSec, double maxScore, double passScore, CancellationToken ct = default)
    {
        using var wl = await WriteLockAsync(ct);
        await using var conn = await OpenAsync(ct);
        // The next id is max + 1, or 1 on an empty table. It is read under the write lock, so two
        // callers in this process cannot get the same id.
        var id = await conn.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM subject;");
        // New subjects start in Prepare status with no extra time and view_score 1.
        await conn.ExecuteAsync(
            "INSERT INTO subject(id,title,time_mode,duration_sec,status,extra_seconds,max_score,pass_score,view_score) VALUES(@id,@t,@tm,@d,'Prepare',0,@max,@pass,1);",
            new { id, t = title, tm = timeMode, d = durationSec, max = maxScore, pass = passScore });
        return id;
    }

    public async Task UpdateSubjectResultConfigAsync(int id, double passScore, int viewScore, double maxScore, CancellationToken ct = default)
    {
        using var wl = await WriteLockAsync(ct);
        await using var conn = await OpenAsync(ct);
        // Only the three result settings change; a missing id updates no rows and raises no error.
        await conn.ExecuteAsync("UPDATE subject SET pass_score=@pass, view_score=@vs, max_score=@max WHERE id=@id;",
            new { id, pass = passScore, vs = viewScore, max = maxScore });
    }

    public async Task UpdateSubjectScoreFormulaAsync(int id, double maxScore, int roundRule, int roundDigit, CancellationToken ct = default)
    {
        using var wl = await WriteLockAsync(ct);
        await using var conn = await OpenAsync(ct);
        await conn.ExecuteAsync("UPDATE subject SET max_score=@max, round_rule=@rule, round_digit=@digit WHERE id=@id;", new { id, max = maxScore, rule = roundRule, digit = roundDigit });
    }

    public async Task SetStudentPasswordAsync(int studentId, string password, CancellationToken ct = default)
    {
        using var wl = await WriteLockAsync(ct);
        await using var conn = await OpenAsync(ct);
        // An empty or null password is stored as NULL rather than as an empty string.
        await conn.ExecuteAsync("UPDATE student SET password=@p WHERE id=@id;", new { id = studentId, p = string.IsNullOrEmpty(password) ? null : password });
    }

    public async Task<int> SetDefaultPasswordsToCodeAsync(bool overwrite, CancellationToken ct = default)
    {
        using var wl = await WriteLockAsync(ct);
        await using var conn = await OpenAsync(ct);
        // overwrite resets every student's password to their code; otherwise only students with a
        // NULL or empty password are filled. The result is the number of rows changed.
        var sql = overwrite
            ? "UPDATE student SET password = code;"
            : "UPDATE student SET password = code WHERE password IS NULL OR password = '';";
        return await conn.ExecuteAsync(sql);
    }
}
