/*
 * Reads and writes the SQLite rows for subjects, students and candidates through Dapper. Every
 * write method awaits WriteLockAsync, holds the result in a using scope for the whole operation,
 * and opens its own connection through OpenAsync. The student listing instead opens a connection
 * straight from _connectionString. Candidate inserts and full updates run in one transaction, so
 * the student row they create, update or relink commits together with the candidate row. New
 * student and candidate ids are the current maximum plus one. A student is matched by code, and
 * the sbd is used when no code is given.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    // === SQL ngay từ server ===
    public async Task<IReadOnlyList<StudentStatRow>> GetStudentsWithStatsAsync(CancellationToken ct = default)
    {
        // This read path does not take WriteLockAsync. It opens a separate connection from the
        // connection string.
        await using SqliteConnection read = new(_connectionString);
        await read.OpenAsync(ct);
        // The LEFT JOIN keeps students with no candidate rows, and COUNT(c.id) gives them 0.
        // has_pw is 0 for a NULL password, because NULL IS NOT NULL is false and makes the AND
        // false, and it is also 0 for an empty one.
        const string sql = @"SELECT st.id AS id, st.code AS code, st.full_name AS name, st.birthday AS birthday,
       (st.password IS NOT NULL AND st.password <> '') AS has_pw,
       COUNT(c.id) AS subj_count
FROM student st
LEFT JOIN candidate c ON c.student_id = st.id
GROUP BY st.id, st.code, st.full_name, st.birthday, st.password
ORDER BY st.code;";
        IEnumerable<dynamic> rows = await read.QueryAsync(sql);
        List<StudentStatRow> list = new();
        foreach (dynamic r in rows)
        {
            // Dapper's dynamic rows hand SQLite integers back as long, so each one is unboxed as
            // long before it is narrowed to int. For example, a boxed 7L becomes 7.
            int id = (int)(long)r.id;
            string code = (string)r.code;
            string name = (string?)r.name ?? "";
            int subjCount = (int)(long)r.subj_count;
            // The SQL comparison comes back as the integer 0 or 1, not a bool.
            bool hasPw = (long)r.has_pw != 0;
            string birthday = (string)r.birthday;
            list.Add(new StudentStatRow(id, code, name, subjCount, hasPw, birthday));
        }

        return list;
    }

    // Đổi cấu hình bài thi (tiêu đề, dạng giờ, thời lượng, hạn nộp, kiosk)
    public async Task UpdateSubjectConfigAsync(int id, string title, int timeMode, int durationSec, string? latestJoinUtc, bool kioskMode, CancellationToken ct = default)
    {
        // The time mode and kiosk flag are stored as integers, and kioskMode is written as 1 or 0.
        // A null latestJoinUtc is stored as NULL.
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            await c.ExecuteAsync(
                "UPDATE subject SET title=@t, time_mode=@tm, duration_sec=@d, latest_join_utc=@lj, kiosk_mode=@km WHERE id=@id;",
                new { id, t=title, tm=timeMode, d=durationSec, lj=latestJoinUtc, km=(kioskMode ? 1 : 0) });
        }
    }

    public async Task UpdateSubjectLayoutAsync(int id, int layout, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            // Only display_mode changes. The other subject settings are left as they are.
            await c.ExecuteAsync("UPDATE subject SET display_mode=@dm WHERE id=@id;", new { id, dm=layout });
        }
    }

    // Đổi thời lượng kỳ thi (ThSet)
    public async Task SetSubjectDurationAsync(int id, int durationSec, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            await c.ExecuteAsync("UPDATE subject SET duration_sec=@d WHERE id=@id;", new { id, d=durationSec });
        }
    }

    // Cấu hình thời gian theo đề
    public async Task UpdateTestTimingAsync(int rootTestId, int scope, string? partTimes, int questionSec, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            // A null, empty or whitespace partTimes is stored as NULL rather than as blank text.
            await c.ExecuteAsync(
                "UPDATE test SET timing_scope=@sc, part_times=@pt, question_sec=@qs WHERE id=@id;",
                new { id=rootTestId, sc=scope, pt=(string.IsNullOrWhiteSpace(partTimes)?null:partTimes), qs=questionSec });
        }
    }

    public async Task DeleteSubjectAsync(int id, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            // The three statements run in one command. Candidate and schedule rows that point at
            // the subject are removed before the subject row itself.
            await c.ExecuteAsync("DELETE FROM candidate WHERE subject_id=@id; DELETE FROM schedule WHERE subject_id=@id; DELETE FROM subject WHERE id=@id;", new { id });
        }
    }

    // === Student / candidate management CRUD ===

    /// <summary>Ensures a student row exists for the given code (creates if missing). Returns student id.</summary>
    private static async Task<int> EnsureStudentAsync(SqliteConnection c, string code, string name, SqliteTransaction? tx = null)
    {
        // Looks the student up by code and returns the id unchanged if found. The existing row's
        // name is not updated here, which is what separates this from UpsertStudentAsync.
        int? existingId = await c.ExecuteScalarAsync<int?>("SELECT id FROM student WHERE code=@code;", new { code }, tx);
        if (existingId != null) return existingId.Value;
        // With an empty student table, COALESCE turns the NULL maximum into 0, so the first id is
        // 1. If the largest id is 41, the next is 42.
        int nid = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM student;", transaction: tx);
        await c.ExecuteAsync("INSERT INTO student(id,code,full_name) VALUES(@id,@code,@name);", new { id = nid, code, name }, tx);
        return nid;
    }

    public async Task<long> InsertCandidateAsync(int subjectId, int testId, string sbd, string fullName,
        string studentCode, int? roomId, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            await using SqliteTransaction tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            // A blank studentCode falls back to the sbd as the student's code. For example, sbd
            // "A01" with code "" links to, or creates, the student with code "A01".
            int stu = await EnsureStudentAsync(c, string.IsNullOrWhiteSpace(studentCode) ? sbd : studentCode, fullName, tx);
            long id = await c.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(id),0)+1 FROM candidate;", transaction: tx);
            await c.ExecuteAsync(
                "INSERT INTO candidate(id,sbd,full_name,subject_id,test_id,status,room_id,student_id) VALUES(@id,@sbd,@name,@sid,@tid,'NotLogin',@room,@stu);",
                new { id, sbd, name = fullName, sid = subjectId, tid = testId, room = roomId, stu }, tx);
            // Until this commit, the new student and the new candidate are both uncommitted. An
            // exception before it disposes the transaction uncommitted, so neither row is kept.
            await tx.CommitAsync(ct);
            return id;
        }
    }

    public async Task UpdateCandidateAsync(long id, string sbd, string fullName, int? roomId, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            // Only sbd, name and room are changed. seat_no, slot, test and the linked student stay
            // as they were, unlike in UpdateCandidateFullAsync.
            await c.ExecuteAsync("UPDATE candidate SET sbd=@sbd, full_name=@name, room_id=@room WHERE id=@id;",
                new { id, sbd, name = fullName, room = roomId });
        }
    }

    // ---- Student/candidate CRUD with profile (code, birthday, slot) ----

    private static async Task<int> UpsertStudentAsync(SqliteConnection c, string code, string name, string birthday, SqliteTransaction? tx = null)
    {
        // Unlike EnsureStudentAsync, an existing student found by code has its full_name and
        // birthday overwritten with the given values.
        int? existingId = await c.ExecuteScalarAsync<int?>("SELECT id FROM student WHERE code=@code;", new { code }, tx);
        if (existingId != null)
        {
            int id = existingId.Value;
            await c.ExecuteAsync("UPDATE student SET full_name=@n, birthday=@b WHERE id=@id;", new { id, n=name, b=birthday }, tx);
            return id;
        }
        int nid = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM student;", transaction: tx);
        await c.ExecuteAsync("INSERT INTO student(id,code,full_name,birthday) VALUES(@id,@code,@name,@b);", new { id = nid, code, name, b = birthday }, tx);
        return nid;
    }

    public async Task<long> InsertCandidateFullAsync(int subjectId, int testId, string sbd, string fullName,
        string code, string birthday, int? roomId, int? slotId, string? gender = null, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            await using SqliteTransaction tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            // gender is written separately only when it is non-null, so a null argument keeps
            // whatever gender the student already has.
            int stu = await UpsertStudentAsync(c, string.IsNullOrWhiteSpace(code) ? sbd : code, fullName, birthday, tx);
            // ghi giới tính từ import vào student.gender
            if (gender != null)
            {
                await c.ExecuteAsync("UPDATE student SET gender=@g WHERE id=@stu;", new { g=gender, stu }, tx);
            }
            // New candidates start in status 'NotLogin', with the room and slot given, either of
            // which may be NULL.
            long id = await c.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(id),0)+1 FROM candidate;", transaction: tx);
            await c.ExecuteAsync(
                "INSERT INTO candidate(id,sbd,full_name,subject_id,test_id,status,room_id,slot_id,student_id) VALUES(@id,@sbd,@name,@sid,@tid,'NotLogin',@room,@slot,@stu);",
                new { id, sbd, name = fullName, sid = subjectId, tid = testId, room = roomId, slot = slotId, stu }, tx);
            await tx.CommitAsync(ct);
            return id;
        }
    }

    public async Task UpdateCandidateFullAsync(long id, string sbd, string fullName, string code, string birthday, int? roomId, int? slotId, int testId, string? gender = null, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            await using SqliteTransaction tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            // Moved to another room, the candidate leaves the old room's seat.
            await c.ExecuteAsync("UPDATE candidate SET seat_no=NULL WHERE id=@id AND room_id IS NOT @room;", new { id, room = roomId }, tx);
            // @tid is used only when positive. Passing 0 or a negative testId keeps the
            // candidate's current test_id.
            await c.ExecuteAsync("UPDATE candidate SET sbd=@sbd, full_name=@name, room_id=@room, slot_id=@slot, test_id=CASE WHEN @tid>0 THEN @tid ELSE test_id END WHERE id=@id;",
                new { id, sbd, name = fullName, room = roomId, slot = slotId, tid = testId }, tx);
            // update the linked student's profile (code/name/birthday) so CRUD edits persist
            int? linkedStudentId = await c.ExecuteScalarAsync<int?>("SELECT student_id FROM candidate WHERE id=@id;", new { id }, tx);
            if (linkedStudentId != null)
            {
                int sid = linkedStudentId.Value;
                // The same fallback as on insert applies: a blank code means the sbd becomes the
                // student code.
                string stuCode = string.IsNullOrWhiteSpace(code) ? sbd : code;
                // This rewrites the code of the already linked student. If another student already
                // has that code, the candidate is relinked to that student and its profile is updated.
                int? other = await c.ExecuteScalarAsync<int?>("SELECT id FROM student WHERE code=@code AND id<>@sid;", new { code = stuCode, sid }, tx);
                // After relinking, the previously linked student row is left unchanged, and the
                // profile update below goes to the other student instead.
                if (other != null)
                {
                    sid = other.Value;
                    await c.ExecuteAsync("UPDATE candidate SET student_id=@stu WHERE id=@id;", new { id, stu = sid }, tx);
                }
                await c.ExecuteAsync("UPDATE student SET code=@code, full_name=@name, birthday=@b WHERE id=@sid;",
                    new { sid, code = stuCode, name = fullName, b = birthday }, tx);
                // giữ giới tính cá nhân khi sửa
                if (gender != null)
                {
                    await c.ExecuteAsync("UPDATE student SET gender=@g WHERE id=@sid;", new { g=gender, sid }, tx);
                }
            }
            else
            {
                // When the candidate has no student yet, one is found or created by code, updated
                // with this profile, and linked to the candidate.
                int newStu = await UpsertStudentAsync(c, string.IsNullOrWhiteSpace(code) ? sbd : code, fullName, birthday, tx);
                if (gender != null)
                {
                    await c.ExecuteAsync("UPDATE student SET gender=@g WHERE id=@stu;", new { g=gender, stu = newStu }, tx);
                }
                await c.ExecuteAsync("UPDATE candidate SET student_id=@stu WHERE id=@id;", new { id, stu = newStu }, tx);
            }
            // The seat reset, candidate edit and student changes become visible together only
            // here.
            await tx.CommitAsync(ct);
        }
    }

    public async Task DeleteCandidatesAsync(IReadOnlyList<long> ids, CancellationToken ct = default)
    {
        // An empty list returns before the lock is taken or a connection is opened.
        if (ids.Count == 0) return;
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            // Dapper expands @ids into one parameter per element, so the list is bound in chunks
            // that stay under SQLite's limit on the number of parameters.
            foreach (long[] chunk in ids.Chunk(IdsPerStatement))
                await c.ExecuteAsync("DELETE FROM candidate WHERE id IN @ids;", new { ids = chunk });
        }
    }

    public async Task ClearCandidateAttemptAsync(long id, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            // Answers are removed first. The candidate row is then reset to its never-logged-in
            // state, with the scores and times cleared and penalty set back to 0 rather than NULL.
            await c.ExecuteAsync("DELETE FROM candidate_answer WHERE candidate_id=@id;", new { id });
            await c.ExecuteAsync("UPDATE candidate SET status='NotLogin', start_utc=NULL, finished_utc=NULL, total_score=NULL, raw_score=NULL, raw_max=NULL, percent=NULL, penalty=0, penalty_reason=NULL WHERE id=@id;", new { id });
        }
    }

    public async Task AssignRoomAsync(IReadOnlyList<long> ids, int? roomId, CancellationToken ct = default)
    {
        // Nothing is locked or opened for an empty id list.
        if (ids.Count == 0) return;
        using (await WriteLockAsync(ct))
        {
            await using SqliteConnection c = await OpenAsync(ct);
            // A seat belongs to its room: one moved to another room has none until seating is arranged again.
            await c.ExecuteAsync("UPDATE candidate SET seat_no=NULL WHERE id IN @ids AND room_id IS NOT @room;", new { ids, room = roomId });
            await c.ExecuteAsync("UPDATE candidate SET room_id=@room WHERE id IN @ids;", new { ids, room = roomId });
        }
    }
}
