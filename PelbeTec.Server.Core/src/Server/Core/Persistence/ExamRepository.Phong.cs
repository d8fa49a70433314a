/*
 * Provides the write operations for exam rooms, slots, schedules and student passwords on the
 * SQLite store through Dapper. Each public method first takes the repository's write gate and only
 * then opens a connection, so writers run one at a time. Bulk id updates are split into chunks of
 * IdsPerStatement, and multi-row writes keyed by code or per student run inside one transaction.
 * ApplyPasswordModeAsync picks its target students, then builds each new password with
 * FormatBirthday or RandomPassword. New room, slot and schedule ids come from MAX(id)+1, which
 * only avoids collisions because it is read under the same gate.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dapper;

namespace PelbeTec.Server.Core.Persistence;

/// <summary>Repository phần Phòng & Lịch: CRUD phòng/slot/schedule, mật khẩu hàng loạt,
/// đổi mật khẩu phòng.</summary>
public sealed partial class ExamRepository
{
    // ---------- Candidate batch / student password mutators ----------

    public async Task SetCandidatesTestAsync(IReadOnlyList<long> ids, int testId, CancellationToken ct = default)
    {
        // An empty list returns at once, so no lock is taken and no connection is opened.
        if (ids.Count == 0) return;
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        // Dapper turns IN @ids into one parameter per element, so chunking limits the parameter
        // count of each statement. The chunks are not wrapped in a transaction, so a failure
        // partway through leaves the earlier chunks applied.
        foreach (long[] chunk in ids.Chunk(IdsPerStatement))
            await c.ExecuteAsync("UPDATE candidate SET test_id=@t WHERE id IN @ids;", new { ids = chunk, t = testId });
    }

    /// <summary>
    /// Candidates are mapped to students through candidate.student_id. Candidates with no student
    /// are skipped, and several candidates sharing one student update that student once per
    /// statement.
    /// </summary>
    public async Task SetPasswordForCandidatesAsync(IReadOnlyList<long> ids, string? password, CancellationToken ct = default)
    {
        if (ids.Count == 0) return;
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        // A null or empty password is written as SQL NULL, which clears the password rather than
        // storing an empty string.
        foreach (long[] chunk in ids.Chunk(IdsPerStatement))
            await c.ExecuteAsync(
                "UPDATE student SET password=@p WHERE id IN (SELECT student_id FROM candidate WHERE id IN @ids AND student_id IS NOT NULL);",
                new { ids = chunk, p = string.IsNullOrEmpty(password) ? null : password });
    }

    /// <summary>
    /// Copies each linked student's own code column into its password in SQL, so no values travel
    /// from the client.
    /// </summary>
    public async Task SetPasswordToCodeForCandidatesAsync(IReadOnlyList<long> ids, CancellationToken ct = default)
    {
        if (ids.Count == 0) return;
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        foreach (long[] chunk in ids.Chunk(IdsPerStatement))
            await c.ExecuteAsync(
                "UPDATE student SET password=code WHERE id IN (SELECT student_id FROM candidate WHERE id IN @ids AND student_id IS NOT NULL);",
                new { ids = chunk });
    }

    /// <summary>
    /// Runs one UPDATE per item inside a single transaction, so either every item is applied or
    /// none is. A code that matches no student changes nothing, and if a code appears twice the
    /// later item wins.
    /// </summary>
    public async Task SetStudentBirthdaysAsync(IReadOnlyList<(string Code, string Birthday)> items, CancellationToken ct = default)
    {
        if (items.Count == 0) return;
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        await using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        foreach (var (code0, bd) in items)
            await c.ExecuteAsync("UPDATE student SET birthday=@b WHERE code=@code;", new { code = code0, b = bd }, tx);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Follows the same pattern as the birthday update: one statement per item in one transaction,
    /// with the last duplicate code winning.
    /// </summary>
    public async Task SetStudentGendersAsync(IReadOnlyList<(string Code, string Gender)> items, CancellationToken ct = default)
    {
        if (items.Count == 0) return;
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        await using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        foreach (var (code0, gender) in items)
            await c.ExecuteAsync("UPDATE student SET gender=@g WHERE code=@code;", new { code = code0, g = gender }, tx);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Đặt mật khẩu student theo <see cref="PasswordMode"/> (Fixed/Code/Birthday/Random). Ưu tiên lọc theo candidateIds,
    /// rồi studentIds, cuối cùng là tất cả student. Không ghi đè mật khẩu sẵn có trừ khi overwrite.
    /// Ghi theo lô trong 1 transaction; trả về số student đã đổi mật khẩu.
    /// </summary>
    public async Task<int> ApplyPasswordModeAsync(
        PasswordMode mode,
        string? fixedValue,
        int randomLength,
        bool overwrite,
        IReadOnlyList<int>? studentIds = null,
        IReadOnlyList<long>? candidateIds = null,
        CancellationToken ct = default)
    {
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);

        // candidateIds takes precedence over studentIds. A null or empty list counts as absent, so
        // calling with neither list targets every student.
        IEnumerable<dynamic> targets;
        if (candidateIds is { Count: > 0 })
            targets = await c.QueryAsync(
                "SELECT id, code, birthday, password FROM student WHERE id IN (SELECT student_id FROM candidate WHERE id IN @ids AND student_id IS NOT NULL);",
                new { ids = candidateIds });
        else if (studentIds is { Count: > 0 })
            targets = await c.QueryAsync(
                "SELECT id, code, birthday, password FROM student WHERE id IN @ids;",
                new { ids = studentIds });
        else
            targets = await c.QueryAsync(
                "SELECT id, code, birthday, password FROM student;");

        // A non-positive length falls back to 6 characters, which is only used in Random mode.
        var len = randomLength <= 0 ? 6 : randomLength;
        var n = 0;
        // The target rows were read before this transaction began. Only the UPDATEs below are
        // atomic together.
        await using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        foreach (var s in targets)
        {
            // SQLite returns integers as Int64, so the value is unboxed as long before it is
            // narrowed to int.
            var sid = (int)(long)s.id;
            string code = (string)s.code;
            string? bday = (string?)s.birthday;
            string? curPwd = (string?)s.password;

            // Without overwrite, students who already have a non-empty password keep it. A NULL or
            // empty password counts as unset.
            if (!overwrite && !string.IsNullOrEmpty(curPwd))
                continue;

            string? newPwd = mode switch
            {
                PasswordMode.Fixed    => string.IsNullOrEmpty(fixedValue) ? null : fixedValue,
                PasswordMode.Code     => code,
                PasswordMode.Birthday => FormatBirthday(bday),
                PasswordMode.Random   => RandomPassword(len),
                _ => null,
            };
            // Rows with no usable value are skipped and not counted. A Fixed mode with an empty
            // fixedValue, or an unparseable birthday, leaves those passwords unchanged, and n can
            // end up 0.
            if (string.IsNullOrEmpty(newPwd)) continue;

            await c.ExecuteAsync("UPDATE student SET password=@p WHERE id=@id;", new { id = sid, p = newPwd }, tx);
            n++;
        }
        await tx.CommitAsync(ct);
        return n;
    }

    /// <summary>
    /// Chuỗi ngày sinh lưu trong DB ở dạng bất kỳ → chuẩn hóa ddMMyyyy để đặt mật khẩu.
    /// Hỗ trợ dd/MM/yyyy, dd-MM-yyyy, yyyy-MM-dd; thất bại trả null.
    /// </summary>
    private static string? FormatBirthday(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // The vi-VN culture reads day-first, so "25/01/2012" parses as 25 January and yields
        // "25012012".
        if (DateTime.TryParse(raw, CultureInfo.GetCultureInfo("vi-VN"), DateTimeStyles.None, out var d1))
            return d1.ToString("ddMMyyyy");
        // The invariant culture is tried second, for strings the Vietnamese culture rejects.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d2))
            return d2.ToString("ddMMyyyy");
        // Cuối cùng: giữ chỉ chữ số từ chuỗi gốc (vd "25/01/2012" → "25012012").
        var digits = new StringBuilder();
        foreach (var ch in raw)
            if (char.IsDigit(ch)) digits.Append(ch);
        // When neither parse succeeds, the raw digits are used only if there are at least four of
        // them. For example, "1/2" gives "12", which returns null.
        return digits.Length >= 4 ? digits.ToString() : null;
    }

    private static string RandomPassword(int len)
    {
        const string L = "23456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz"; // bỏ ký tự dễ nhầm I/O/l/o/0/1
        var chars = new char[len];
        // Each position draws uniformly from the 56-symbol alphabet using a cryptographic RNG, so
        // the default 6 characters give about 35 bits.
        for (int i = 0; i < len; i++) chars[i] = L[RandomNumberGenerator.GetInt32(L.Length)];
        return new string(chars);
    }
    public async Task<int> InsertRoomAsync(string name, int capacity, string? password, int rows = 0, int cols = 0, string? layout = null, CancellationToken ct = default)
    {
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        // The next id is MAX+1, or 1 on an empty table. For example, existing ids 1, 2 and 5 give
        // 6, and gaps are never reused. This is only collision-free because the write gate is held
        // until the INSERT finishes.
        var id = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM room;");
        await c.ExecuteAsync(
            "INSERT INTO room(id,name,capacity,password,rows,cols,layout) VALUES(@id,@n,@cap,@p,@r,@cl,@lay);",
            new { id, n = name, cap = capacity, p = password, r = rows, cl = cols, lay = layout });
        return id;
    }

    /// <summary>
    /// Replaces name, capacity and password together, while rows, cols and layout stay as they are.
    /// A null password stores NULL.
    /// </summary>
    public async Task UpdateRoomAsync(int id, string name, int capacity, string? password, CancellationToken ct = default)
    {
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        await c.ExecuteAsync("UPDATE room SET name=@n, capacity=@cap, password=@p WHERE id=@id;", new { id, n = name, cap = capacity, p = password });
    }

    /// <summary>Xóa phòng thi. Candidate của phòng được gỡ phòng (room_id=NULL); lịch (schedule) của phòng xóa luôn.</summary>
    public async Task DeleteRoomAsync(int id, CancellationToken ct = default)
    {
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        // The statements run in this order: candidates are unlinked first, then schedules are
        // removed, and the room goes last. The batch has no explicit transaction.
        await c.ExecuteAsync(
            "UPDATE candidate SET room_id=NULL WHERE room_id=@id; " +
            "DELETE FROM schedule WHERE room_id=@id; " +
            "DELETE FROM room WHERE id=@id;",
            new { id });
    }

    public async Task<int> InsertSlotAsync(string name, string date, string time, CancellationToken ct = default)
    {
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        // Same MAX+1 id scheme as rooms, protected by the write gate.
        var id = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM slot;");
        await c.ExecuteAsync("INSERT INTO slot(id,name,slot_date,slot_time) VALUES(@id,@n,@d,@t);", new { id, n = name, d = date, t = time });
        return id;
    }

    /// <summary>Xóa ca thi. Schedule và test_slot của ca này xóa theo (tránh orphan).</summary>
    public async Task DeleteSlotAsync(int id, CancellationToken ct = default)
    {
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        // Dependent schedule and test_slot rows are deleted before the slot row itself.
        await c.ExecuteAsync(
            "DELETE FROM schedule WHERE slot_id=@id; " +
            "DELETE FROM test_slot WHERE slot_id=@id; " +
            "DELETE FROM slot WHERE id=@id;",
            new { id });
    }

    /// <summary>Lưu toàn bộ lịch cho 1 môn: xóa lịch cũ của môn rồi ghi lại các dòng đã cho.</summary>
    public async Task SaveSchedulesAsync(int subjectId, IReadOnlyList<(int RoomId, int? SlotId, string Password)> items, CancellationToken ct = default)
    {
        using var gate = await WriteLockAsync(ct);
        using var c = await OpenAsync(ct);
        await using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // Every existing schedule row for the subject is dropped first. Passing an empty items
        // list therefore clears the subject's schedule.
        await c.ExecuteAsync("DELETE FROM schedule WHERE subject_id=@sid;", new { sid = subjectId }, tx);
        // The next id is read after the delete, inside the transaction. If this subject held the
        // highest id, that id can be handed out again: for example, if ids 7 and 10 exist and 10
        // belonged to the subject, numbering restarts at 8.
        var nextId = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM schedule;", transaction: tx);
        foreach (var r in items)
        {
            await c.ExecuteAsync(
                "INSERT INTO schedule(id,subject_id,room_id,slot_id,password) VALUES(@id,@sid,@room,@slot,@p);",
                new { id = nextId++, sid = subjectId, room = r.RoomId, slot = r.SlotId, p = r.Password }, tx);
        }
        // The delete and all inserts commit together. If any insert fails, the old schedule
        // remains in place.
        await tx.CommitAsync(ct);
    }
}
