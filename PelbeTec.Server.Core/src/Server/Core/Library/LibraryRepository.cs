/*
 * Stores rooms, students and reusable tests in their own SQLite file, separate from the per-exam
 * database. The constructor fixes the file path and a non-pooled connection string, and
 * InitializeAsync must run first so that the tables and later-added columns exist. Each public
 * method opens its own connection through OpenAsync, runs its statements and disposes the
 * connection before returning. New ids are computed as MAX(id)+1 rather than left to SQLite.
 */
using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Telemetry;

namespace PelbeTec.Server.Core.Library;

/// <summary>Thư viện: phòng thi, thí sinh và đề dùng lại — file riêng.
/// Khác vòng đời với exam.db: vòng đời là từng kỳ thi; con người và đề thi dùng lại giữa các kỳ.</summary>
public sealed class LibraryRepository
{
    public string DbPath { get; }
    private readonly string _cs;

    public LibraryRepository(string dbPath)
    {
        DbPath = SqlitePath.EnsureWritable(dbPath, "PelbeTecExam");
        // Pooling is off, so disposing a connection really closes the file instead of parking it
        // in a pool.
        _cs = new SqliteConnectionStringBuilder { DataSource = DbPath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString();
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // WAL journal mode is set on every initialization along with the CREATE TABLE IF NOT
        // EXISTS statements, so running this against an existing file changes nothing.
        await c.ExecuteAsync(@"PRAGMA journal_mode = WAL;
CREATE TABLE IF NOT EXISTS room (id INTEGER PRIMARY KEY, name TEXT NOT NULL, capacity INTEGER NOT NULL DEFAULT 40);
CREATE TABLE IF NOT EXISTS student (id INTEGER PRIMARY KEY, code TEXT NOT NULL UNIQUE, full_name TEXT, grp TEXT);

-- Đề dùng lại giữa các kỳ thi. Nội dung để nguyên khối JSON (ImportTest) thay vì tách
-- bảng câu/đáp án/phần: thư viện chỉ liệt kê, lọc theo tên và nhãn môn, rồi nạp TRỌN
-- đề — không có truy vấn nào đi vào bên trong. Cùng lối với room.layout.
-- subject_label là chữ tự do, KHÔNG khóa ngoại: test.subject_id chỉ có nghĩa trong exam.db.
CREATE TABLE IF NOT EXISTS lib_test (
    id             INTEGER PRIMARY KEY,
    name           TEXT NOT NULL,
    subject_label  TEXT,
    question_count INTEGER NOT NULL DEFAULT 0,
    max_score      REAL    NOT NULL DEFAULT 0,
    created_utc    TEXT NOT NULL,
    content_json   TEXT NOT NULL
);");
        // Databases made before these columns existed get them added here; on newer files each
        // ALTER fails and TryAddColumn ignores the failure.
        await TryAddColumn(c, "room", "rows", "INTEGER");
        await TryAddColumn(c, "room", "cols", "INTEGER");
        await TryAddColumn(c, "room", "layout", "TEXT");
        await TryAddColumn(c, "student", "birthday", "TEXT");
        await TryAddColumn(c, "student", "gender", "TEXT");
    }

    /// <summary>Them cot neu chua co — an loi "duplicate column".</summary>
    private static async Task TryAddColumn(SqliteConnection c, string table, string col, string type)
    {
        // Every SqliteException is swallowed, not only the duplicate-column case. Table and column
        // names are pasted into the SQL text, so only the constant names from InitializeAsync are
        // passed.
        try { await c.ExecuteAsync($"ALTER TABLE {table} ADD COLUMN {col} {type};"); }
        catch (SqliteException) { }
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it with await using.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var c = new SqliteConnection(_cs);
        await c.OpenAsync(ct);
        return c;
    }

    // ---- ROOM ----
    public async Task<IReadOnlyList<LibRoom>> RoomsAsync()
    {
        await using var c = await OpenAsync(default);
        var rows = await c.QueryAsync("SELECT id,name,capacity,rows,cols,layout FROM room ORDER BY name;");
        // Dapper's dynamic rows carry SQLite integers as long, hence the (int)(long) casts. A NULL
        // rows or cols, as left in rooms from before those columns existed, becomes 0.
        return rows.Select(r => new LibRoom((int)(long)r.id, (string)r.name, (int)(long)r.capacity, r.rows != null ? (int)(long)r.rows : 0, r.cols != null ? (int)(long)r.cols : 0, (string?)r.layout)).ToList();
    }

    public async Task<int> AddRoomAsync(string name, int capacity, int rows = 0, int cols = 0, string? layout = null)
    {
        await using var c = await OpenAsync(default);
        // Next id is the largest existing id plus one, so existing ids 1 and 3 give 4, and an
        // empty table gives 1.
        var id = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM room;");
        await c.ExecuteAsync("INSERT INTO room(id,name,capacity,rows,cols,layout) VALUES(@id,@n,@c,@r,@cl,@lay);", new { id, n = name, c = capacity, r = rows, cl = cols, lay = layout });
        return id;
    }

    /// <summary>Them phong neu chua co phong cung ten (khong phan biet hoa thuong).
    /// Dung cho len ca thi — de tu tao phong khi ngan hang chua co, nhung khong nhan ban moi lan len ca.</summary>
    public async Task<bool> AddRoomIfMissingAsync(string name, int capacity, int rows = 0, int cols = 0, string? layout = null)
    {
        await using var c = await OpenAsync(default);
        // COLLATE NOCASE in SQLite folds only ASCII letters, so names differing only in the case
        // of accented letters count as different rooms.
        var ton = await c.ExecuteScalarAsync<int?>("SELECT id FROM room WHERE name=@n COLLATE NOCASE;", new { n = name });
        if (ton != null) return false;
        var id = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM room;");
        await c.ExecuteAsync("INSERT INTO room(id,name,capacity,rows,cols,layout) VALUES(@id,@n,@c,@r,@cl,@lay);", new { id, n = name, c = capacity, r = rows, cl = cols, lay = layout });
        return true;
    }

    /// <summary>Sửa phòng.</summary>
    public async Task UpdateRoomAsync(int id, string name, int capacity, int rows = 0, int cols = 0, string? layout = null)
    {
        await using var c = await OpenAsync(default);
        // Every column is overwritten, so callers that leave rows, cols or layout at their
        // defaults reset them to 0, 0 and NULL.
        await c.ExecuteAsync("UPDATE room SET name=@n, capacity=@c, rows=@r, cols=@cl, layout=@lay WHERE id=@id;", new { id, n = name, c = capacity, r = rows, cl = cols, lay = layout });
    }

    public async Task DeleteRoomAsync(int id)
    {
        await using var c = await OpenAsync(default);
        await c.ExecuteAsync("DELETE FROM room WHERE id=@id;", new { id });
    }

    // ---- STUDENT ----
    public async Task<IReadOnlyList<LibStudent>> StudentsAsync(string? keyword = null)
    {
        await using var c = await OpenAsync(default);
        // A NULL full_name becomes an empty string so the keyword filter below can call Contains
        // on it.
        var rows = (await c.QueryAsync("SELECT id,code,full_name,grp,birthday,gender FROM student ORDER BY code;")).Select(r => new LibStudent((int)(long)r.id, (string)r.code, (string?)r.full_name ?? "", (string?)r.grp, (string?)r.birthday, (string?)r.gender));
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var k = keyword.Trim();
            // Filtering happens in memory after all students are loaded, matching the trimmed
            // keyword anywhere in the code or name.
            rows = rows.Where(s => s.Code.Contains(k, StringComparison.OrdinalIgnoreCase) || s.FullName.Contains(k, StringComparison.OrdinalIgnoreCase));
        }
        return rows.ToList();
    }

    public async Task<int> AddStudentAsync(string code, string fullName, string? group, string? birthday = null, string? gender = null)
    {
        await using var c = await OpenAsync(default);
        var ton = await c.ExecuteScalarAsync<int?>("SELECT id FROM student WHERE code=@code;", new { code });
        // An existing code turns the add into an update and returns the existing id. Name and
        // group are always overwritten, even when group is null.
        if (ton is { } id)
        {
            // birthday/gender: COALESCE — truyen null thi GIU gia tri
            // da co; co thi ghi de.
            await c.ExecuteAsync("UPDATE student SET full_name=@n, grp=@g, birthday=COALESCE(@b, birthday), gender=COALESCE(@gd, gender) WHERE id=@id;", new { id, n = fullName, g = group, b = birthday, gd = gender });
            return id;
        }
        // New students get the largest existing id plus one, the same way as rooms.
        var nid = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM student;");
        await c.ExecuteAsync("INSERT INTO student(id,code,full_name,grp,birthday,gender) VALUES(@id,@code,@n,@g,@b,@gd);", new { id = nid, code, n = fullName, g = group, b = birthday, gd = gender });
        return nid;
    }

    public async Task UpdateStudentAsync(int id, string code, string fullName, string? group, string? birthday, string? gender = null)
    {
        await using var c = await OpenAsync(default);
        // Unlike AddStudentAsync, a null birthday or gender here clears the stored value. Changing
        // code to one another student already has breaks the UNIQUE constraint and makes SQLite
        // throw.
        await c.ExecuteAsync("UPDATE student SET code=@code, full_name=@n, grp=@g, birthday=@b, gender=@gd WHERE id=@id;", new { id, code, n = fullName, g = group, b = birthday, gd = gender });
    }

    public async Task DeleteStudentAsync(int id)
    {
        await using var c = await OpenAsync(default);
        await c.ExecuteAsync("DELETE FROM student WHERE id=@id;", new { id });
    }

    /// <summary>Xóa nhiều thí sinh một lần (chọn bằng ô checkbox trên trang quản trị).</summary>
    public async Task<int> DeleteStudentsAsync(IEnumerable<int> ids)
    {
        var list = ids.Distinct().ToArray();
        // Duplicates are removed before the query, and an empty selection returns 0 without
        // opening a connection. Otherwise the result is the number of rows deleted.
        if (list.Length == 0) return 0;
        await using var c = await OpenAsync(default);
        return await c.ExecuteAsync("DELETE FROM student WHERE id IN @ids;", new { ids = list });
    }

    /// <summary>Gán lớp hàng loạt (chọn hoặc nhập tay).
    /// Chuỗi rỗng là hợp lệ: nghĩa là "để bỏ trống", không bị coi là null rồi giữ nguyên.</summary>
    public async Task<int> SetStudentGroupAsync(IEnumerable<int> ids, string group)
    {
        var list = ids.Distinct().ToArray();
        if (list.Length == 0) return 0;
        await using var c = await OpenAsync(default);
        // Dapper expands the id array into an IN list, and the return value is the number of rows
        // changed.
        return await c.ExecuteAsync("UPDATE student SET grp=@g WHERE id IN @ids;", new { g = group, ids = list });
    }

    /// <summary>Nhập hàng loạt từ Excel: Code | FullName | Group.</summary>
    public async Task<int> ImportStudentsAsync(string xlsxPath)
    {
        var data = ExcelHelper.ReadGrid(xlsxPath, null, 2);
        var count = 0;
        foreach (var row in data)
        {
            // Rows need at least two cells and a non-blank first cell (the code). Other rows are
            // skipped.
            if (row.Length >= 2 && !string.IsNullOrWhiteSpace(row[0]))
            {
                // Each row goes through AddStudentAsync, opening its own connection, so a code
                // already present updates that student instead of adding a new one.
                await AddStudentAsync(row[0].Trim(), row[1].Trim(), row.Length > 2 ? row[2].Trim() : null);
                // Updates are counted too, so a code that appears twice in the sheet adds 2 to the
                // result.
                count++;
            }
        }
        return count;
    }
}
