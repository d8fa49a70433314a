using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using PelbeTec.Telemetry;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    private readonly string _connectionString;
    // The server is the single writer (WAL allows concurrent readers).
    // All WRITES go through ONE dedicated connection, gated by a semaphore so a heartbeat can
    // never get SQLITE_BUSY. Reads open their own short-lived connection (WAL → never blocked).
    private SqliteConnection? _writeConn;
    /// <summary>
    /// The count is 1, so at most one write holds the shared connection at a time.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public string DbPath { get; }

    public ExamRepository(string dbPath)
    {
        DbPath = dbPath;
        // GetFullPath is applied first, so a bare file name still gives its directory. An empty
        // directory name is skipped because CreateDirectory would throw on it.
        var dir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // An imported/copied DB can arrive read-only (e.g. came from a CD) — Microsoft.Data.Sqlite
        // then fails with "attempt to write a readonly database" even though we own this file.
        SqlitePath.ClearReadOnly(dbPath);
        // Pooling lets short-lived read connections reuse open handles. The write connection is
        // opened once and kept.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true
        }.ToString();
    }

    /// <summary>
    /// Gate every write so two never overlap on the single connection. The gate is a
    /// SemaphoreSlim, so a waiter suspends instead of blocking a thread.
    /// </summary>
sealed class GateReleaser : IDisposable
    {
        private readonly SemaphoreSlim _gate;
        public GateReleaser(SemaphoreSlim gate) => _gate = gate;
        public void Dispose() => _gate.Release();
    }

    /// <summary>
    /// Callers must dispose the result exactly once. Each dispose releases the semaphore once, so a
    /// double dispose would raise the count beyond 1. A cancelled wait throws before a releaser
    /// exists, so nothing is released.
    /// </summary>
    private async Task<IDisposable> WriteLockAsync(CancellationToken ct)
    {
        await _writeGate.WaitAsync(ct);
        return new GateReleaser(_writeGate);
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // A single persistent writer: allowing concurrent writers just invites SQLITE_BUSY.
        // Writer is the dedicated serialized connection.
        _writeConn = new SqliteConnection(_connectionString);
        // Every write helper uses _writeConn, so this must run before any write.
        // UpdateCandidateResultsAsync checks for null and throws.
        await _writeConn!.OpenAsync(ct);

        // busy_timeout makes readers on other connections wait up to 5000 ms rather than fail at
        // once. foreign_keys is set per connection, so it applies only to this writer.
        await _writeConn!.ExecuteAsync("""
PRAGMA journal_mode = WAL;
PRAGMA synchronous   = NORMAL;
PRAGMA busy_timeout  = 5000;
PRAGMA foreign_keys  = ON;

CREATE TABLE IF NOT EXISTS subject (
    id INTEGER PRIMARY KEY,
    title TEXT NOT NULL,
    time_mode INTEGER NOT NULL,
    duration_sec INTEGER NOT NULL,
    scheduled_start_utc TEXT,
    scheduled_end_utc   TEXT,
    status TEXT NOT NULL,
    extra_seconds INTEGER NOT NULL DEFAULT 0,
    latest_join_utc TEXT
);

CREATE TABLE IF NOT EXISTS room (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL,
    capacity INTEGER NOT NULL DEFAULT 50,
    password TEXT
);

CREATE TABLE IF NOT EXISTS slot (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL,
    slot_date TEXT,
    slot_time TEXT
);

CREATE TABLE IF NOT EXISTS schedule (
    id INTEGER PRIMARY KEY,
    subject_id INTEGER NOT NULL,
    room_id INTEGER NOT NULL,
    slot_id INTEGER,
    password TEXT
);

CREATE TABLE IF NOT EXISTS student (
    id INTEGER PRIMARY KEY,
    code TEXT NOT NULL UNIQUE,
    full_name TEXT
);

CREATE TABLE IF NOT EXISTS candidate (
    id INTEGER PRIMARY KEY,
    sbd TEXT NOT NULL,
    full_name TEXT,
    subject_id INTEGER NOT NULL,
    test_id INTEGER NOT NULL,
    status TEXT NOT NULL,
    start_utc TEXT,
    finished_utc TEXT,
    total_score REAL,
    extra_seconds INTEGER NOT NULL DEFAULT 0,
    room_id INTEGER,
    seat_no TEXT,
    student_id INTEGER,
    -- SBD chỉ DUY NHẤT TRONG MỘT MÔN (nhãn hiển thị/xếp), KHÔNG unique toàn cục:
    -- một người (cùng mã) dự nhiều môn có thể mang cùng SBD.
    UNIQUE (subject_id, sbd)
);

CREATE TABLE IF NOT EXISTS test (
    id INTEGER PRIMARY KEY,
    code TEXT
);

CREATE TABLE IF NOT EXISTS test_question (
    test_id INTEGER NOT NULL,
    question_id INTEGER NOT NULL,
    display_index INTEGER NOT NULL,
    PRIMARY KEY (test_id, question_id)
);

CREATE TABLE IF NOT EXISTS question (
    id INTEGER PRIMARY KEY,
    type INTEGER NOT NULL,
    html TEXT,
    score REAL NOT NULL,
    allowed_choices INTEGER NOT NULL DEFAULT 0,
    parent_id INTEGER
);

-- PHẦN (GR) của đề: nội dung dùng chung (đoạn văn/hướng dẫn) cho một NHÓM câu.
-- group_key khớp question.question_group → mã đề con (hoán vị) DÙNG CHUNG phần của ĐỀ GỐC
-- qua tra theo group_key, nên chỉ lưu phần ở đề gốc (không nhân bản khi permute).
CREATE TABLE IF NOT EXISTS test_part (
    test_id       INTEGER NOT NULL,
    display_index INTEGER NOT NULL,
    group_key     TEXT,
    html          TEXT,
    score         TEXT,
    duration      REAL NOT NULL DEFAULT 0,
    question_type INTEGER NOT NULL DEFAULT 0,
    layout_cols   INTEGER NOT NULL DEFAULT 0,
    fixed_order   INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (test_id, display_index)
);

CREATE TABLE IF NOT EXISTS answer (
    id INTEGER PRIMARY KEY,
    question_id INTEGER NOT NULL,
    html TEXT,
    display_index INTEGER NOT NULL,
    is_corrected INTEGER NOT NULL DEFAULT 0,
    is_fixed INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS candidate_answer (
    candidate_id INTEGER NOT NULL,
    question_id  INTEGER NOT NULL,
    answers_text TEXT,
    client_seq   INTEGER NOT NULL,
    answered_utc TEXT NOT NULL,
    PRIMARY KEY (candidate_id, question_id)
) WITHOUT ROWID;

CREATE TABLE IF NOT EXISTS test_slot (
    test_id INTEGER NOT NULL,
    slot_id INTEGER NOT NULL,
    PRIMARY KEY (test_id, slot_id)
);

CREATE TABLE IF NOT EXISTS answer_log (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    candidate_id INTEGER NOT NULL,
    question_id  INTEGER NOT NULL,
    answers_text TEXT,
    client_seq   INTEGER NOT NULL,
    attempt      INTEGER NOT NULL DEFAULT 1,
    logged_utc   TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_answer_log_cand ON answer_log(candidate_id, id);

-- Tra cứu theo Môn: nạp thí sinh của một môn + tổng hợp dashboard (GROUP BY subject_id, status).
-- Có index thì truy vấn môn thứ N nhanh như môn đầu (B-tree O(log N)) thay vì quét cạn bảng.
CREATE INDEX IF NOT EXISTS ix_candidate_subject ON candidate(subject_id, status);
CREATE INDEX IF NOT EXISTS ix_candidate_room    ON candidate(room_id);
CREATE INDEX IF NOT EXISTS ix_candidate_student ON candidate(student_id);
CREATE INDEX IF NOT EXISTS ix_schedule_subject  ON schedule(subject_id);
CREATE INDEX IF NOT EXISTS ix_test_question_test ON test_question(test_id);
""");

        // Migrations for an EXISTING database.
        await TryAddColumnAsync(_writeConn!, "test", "subject_id", "INTEGER");
        // Tên nhóm đề "Mã nhóm" (do thầy nhập). Trống → hiển thị/ghi nhãn mặc định "Mã nhóm #<id>".
        await TryAddColumnAsync(_writeConn!, "test", "name", "TEXT");
        // Mã nhóm đề CHA (A) + hoán vị của một mã: A + bài tập + bài trắc nghiệm (xem Test.ParentId).
        await TryAddColumnAsync(_writeConn!, "test", "parent_id", "INTEGER");
        // Layout phòng = sơ đồ vị trí thí sinh (hàng × cột, GHẾ NỐI LIỀN bỏ khe trống). Dùng ROWS
        // thay vì ROW: `row` là từ khoá dự trữ bắt đầu ansi-SQLite 3.25 → lọt IF NOT EXISTS (nuốt
        // "duplicate column") và UPDATE/SELECT đều bung "near row: syntax error" → layout không lưu/đọc.
        await TryAddColumnAsync(_writeConn!, "room", "rows", "INTEGER");
        await TryAddColumnAsync(_writeConn!, "room", "cols", "INTEGER");
        await TryAddColumnAsync(_writeConn!, "room", "layout", "TEXT");
        // SQLite can add a NOT NULL column only when it has a non-null DEFAULT. Existing rows take
        // the default, so every NOT NULL column added here carries one.
        await TryAddColumnAsync(_writeConn!, "subject", "kiosk_mode", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(_writeConn!, "candidate", "slot_id", "INTEGER");
        await TryAddColumnAsync(_writeConn!, "student", "password", "TEXT");
        // P41 thí sinh dùng BIRTH_DATE/GENDER (bắt buộc khi đăng nhập lần 1). Đồng bộ lần trước
        // hoặc bản import cũ có thể chưa có cột này, và UPSERT bên dưới ghi đủ 3 cột.
        await TryAddColumnAsync(_writeConn!, "student", "birthday", "TEXT");
        await TryAddColumnAsync(_writeConn!, "student", "gender", "TEXT");
        await TryAddColumnAsync(_writeConn!, "subject", "pass_score", "REAL NOT NULL DEFAULT 0");
        // Xem điểm lúc nộp bài (ExamConfig.ViewCa.ViewScore). Mặc định BẬT để DB mới giữ hành vi cũ.
        await TryAddColumnAsync(_writeConn!, "subject", "view_score", "INTEGER NOT NULL DEFAULT 1");
        // Căn điểm đầy đủ theo Phần 4 tài liệu thuật toán.
        await TryAddColumnAsync(_writeConn!, "subject", "max_score", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "subject", "round_rule", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "subject", "round_digit", "INTEGER NOT NULL DEFAULT 2");
        await TryAddColumnAsync(_writeConn!, "candidate", "raw_score", "REAL");
        await TryAddColumnAsync(_writeConn!, "candidate", "raw_max", "REAL");
        await TryAddColumnAsync(_writeConn!, "candidate", "percent", "REAL");
        await TryAddColumnAsync(_writeConn!, "candidate", "penalty", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "candidate", "penalty_reason", "TEXT");
        // Kiểu bài tập (ExamConfig exam_info.json display_mode): 1=P40 REVIEW, 2=TIMING FREE, 3=TIMING.
        await TryAddColumnAsync(_writeConn!, "subject", "display_mode", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "subject", "part_times", "TEXT");
        await TryAddColumnAsync(_writeConn!, "subject", "question_sec", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "subject", "practical_mode", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "subject", "autosave_sec", "INTEGER NOT NULL DEFAULT 60");
        await TryAddColumnAsync(_writeConn!, "subject", "ignore_patterns", "TEXT");
        await TryAddColumnAsync(_writeConn!, "subject", "max_file_mb", "INTEGER NOT NULL DEFAULT 50");
        // P60 multi-part timing: mode 3 is PARENT-wide. asset_scope reuses the old practical checker.
        await TryAddColumnAsync(_writeConn!, "test", "asset_scope", "TEXT");
        // This column is added with a default of 0. The user_version 1 block below then sets 1 or
        // 2 for root tests of old display modes 3 and 4.
        await TryAddColumnAsync(_writeConn!, "test", "timing_scope", "INTEGER NOT NULL DEFAULT 0"); // 0 none, 1 parent, 2 question
        await TryAddColumnAsync(_writeConn!, "test", "part_times", "TEXT");
        await TryAddColumnAsync(_writeConn!, "test", "question_sec", "INTEGER NOT NULL DEFAULT 0");
        // P60 question metadata: exact layout and grouping are read from DB, no ??group? heuristic.
        await TryAddColumnAsync(_writeConn!, "question", "code", "TEXT");
        await TryAddColumnAsync(_writeConn!, "question", "display_type", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "question", "child_cols", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "question", "question_group", "TEXT");
        await TryAddColumnAsync(_writeConn!, "question", "note", "TEXT");
        await TryAddColumnAsync(_writeConn!, "question", "child_count", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "question", "mix_children", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "test_part", "fixed_order", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "answer", "score", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn!, "answer", "note", "TEXT");

        // P60: asset/permutation lineage.
        // Real P60 ExamInfo does not carry QUESTION_MAP/DATA_SOURCE: it has QUESTION.CODE,
        // SOURCE_QUESTION_ID, ANSWER.SOURCE_ANSWER_ID and TEST_PART_ITEM instead.
        await TryAddColumnAsync(_writeConn!, "question", "source_question_id", "INTEGER");
        // These two lineage columns must exist before the code-copy UPDATE below runs, or that
        // statement fails with "no such column".
        await TryAddColumnAsync(_writeConn!, "answer", "source_answer_id", "INTEGER");
        // Copy row "code" for a derived row that lacks one from its SOURCE question.
        await _writeConn!.ExecuteAsync("""
UPDATE question SET code = (SELECT s.code FROM question s WHERE s.id = question.source_question_id)
 WHERE code IS NULL AND source_question_id IS NOT NULL
   AND (SELECT s.code FROM question s WHERE s.id = question.source_question_id) IS NOT NULL;
""");

        // Links every candidate that has no student to the student with its SBD as code.
        await RepairCandidateStudentLinksAsync(_writeConn!);

        // ── MIGRATIONS DỰA TRÊN VERSION ──
        // PRAGMA user_version = bộ đếm migration đã áp dụng: mỗi khối chỉ chạy khi DB còn thiếu nó.
        // CẤM đặt version trước khi áp dụng — nếu khối đó ai đó thêm lỡ-mất thì sẽ KHÔNG chạy.
        var userVersion = await _writeConn!.ExecuteScalarAsync<long>("PRAGMA user_version;");
        // Each version block sets user_version inside the same script, after its updates. A
        // failure part-way leaves the version unchanged, so the block runs again on the next
        // start.
        if (userVersion < 1)
        {
            // P60 không còn kiểu 3/4 pha; mode 3 giờ là TIMING PATH ở đề cha (parent-wide).
            await _writeConn!.ExecuteAsync("""
UPDATE test SET timing_scope = 1,
    part_times = (SELECT part_times FROM subject WHERE id = test.subject_id)
  WHERE parent_id IS NULL
    AND subject_id IN (SELECT id FROM subject WHERE display_mode = 3);
UPDATE test SET timing_scope = 2,
    question_sec = (SELECT question_sec FROM subject WHERE id = test.subject_id)
  WHERE parent_id IS NULL
    AND subject_id IN (SELECT id FROM subject WHERE display_mode = 4);
UPDATE subject SET display_mode = 1 WHERE display_mode = 3;
UPDATE subject SET display_mode = 2 WHERE display_mode = 4;
PRAGMA user_version = 1;
""");
        }

        // The version is read again, because the block above may have just set it to 1. Each block
        // checks the value as it stands at that point.
        userVersion = await _writeConn!.ExecuteScalarAsync<long>("PRAGMA user_version;");
        // This rebuild reads penalty, penalty_reason, slot_id and the score columns from
        // candidate_old. It works only because the ADD COLUMN calls above always run first.
        if (userVersion < 2)
        {
            // Rebuild `candidate` with the full live column list (including the columns added above).
            await _writeConn!.ExecuteAsync("""
ALTER TABLE candidate RENAME TO candidate_old;
-- LƯU Ý: danh sách cột phải KHỚP ĐỦ schema hiện hành (các ALTER bên trên chạy TRƯỚC khối này
-- nên candidate_old luôn đã có penalty/penalty_reason). Từng thiếu 2 cột penalty → DB MỚI
-- nào cũng bị rớt cột ngay lần khởi tạo đầu ('no such column: penalty' khi nạp catalog).
CREATE TABLE candidate (
    id INTEGER PRIMARY KEY,
    sbd TEXT NOT NULL,
    full_name TEXT,
    subject_id INTEGER NOT NULL,
    test_id INTEGER NOT NULL,
    status TEXT NOT NULL,
    start_utc TEXT,
    finished_utc TEXT,
    total_score REAL,
    extra_seconds INTEGER NOT NULL DEFAULT 0,
    room_id INTEGER,
    seat_no TEXT,
    student_id INTEGER,
    slot_id INTEGER,
    raw_score REAL,
    raw_max REAL,
    percent REAL,
    penalty INTEGER NOT NULL DEFAULT 0,
    penalty_reason TEXT,
    UNIQUE (subject_id, sbd)
);
INSERT INTO candidate
    (id, sbd, full_name, subject_id, test_id, status, start_utc, finished_utc,
     total_score, extra_seconds, room_id, seat_no, student_id, slot_id, raw_score, raw_max, percent,
     penalty, penalty_reason)
SELECT
    id, sbd, full_name, subject_id, test_id, status, start_utc, finished_utc,
    total_score, extra_seconds, room_id, seat_no, student_id, slot_id, raw_score, raw_max, percent,
    penalty, penalty_reason
  FROM candidate_old;
DROP TABLE candidate_old;
CREATE INDEX IF NOT EXISTS ix_candidate_subject ON candidate(subject_id, status);
CREATE INDEX IF NOT EXISTS ix_candidate_room    ON candidate(room_id);
CREATE INDEX IF NOT EXISTS ix_candidate_student ON candidate(student_id);
PRAGMA user_version = 2;
""");
        }

        // Indexes that reference columns added by the migrations above (test.subject_id)
        // must be created AFTER them.
        await _writeConn!.ExecuteAsync("""
CREATE INDEX IF NOT EXISTS ix_test_subject ON test(subject_id);
ANALYZE;
""");
    }

    /// <summary>
    /// Links every candidate without a student to the student whose code is the candidate's SBD,
    /// creating that student when missing. Runs on every boot (idempotent); only unlinked rows
    /// are touched, so it's cheap after the first repair.
    /// </summary>
    private static async Task RepairCandidateStudentLinksAsync(SqliteConnection c, CancellationToken ct = default)
    {
        // Only rows with a null student_id are read, so each boot repeats work just for candidates
        // still unlinked; an empty result returns before opening a transaction.
        var rows = (await c.QueryAsync("SELECT id, sbd, full_name FROM candidate WHERE student_id IS NULL;")).ToList();
        if (rows.Count == 0) return;
        // All links are committed together. If any insert or update throws, the transaction is
        // disposed without commit and none of the links stay.
        await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
        foreach (var r in rows)
        {
            string sbd = (string)r.sbd;
            // A candidate with no full_name gives its SBD as the new student's name, because
            // student.full_name is the only name the new row can get.
            string name = (string?)r.full_name ?? sbd;
            // student.code is UNIQUE, so this finds at most one row. Two candidates with the same
            // SBD in different subjects share one student.
            int? stuId = await c.ExecuteScalarAsync<int?>("SELECT id FROM student WHERE code=@c;", new { c = sbd }, tx);
            if (stuId == null)
            {
                // The id is picked as MAX(id)+1 inside the same transaction, so a student inserted
                // earlier in this loop is counted and two new students never get the same id.
                // Example: ids 1, 2 and 7 give 8.
                stuId = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM student;", transaction: tx);
                await c.ExecuteAsync("INSERT INTO student(id,code,full_name) VALUES(@id,@c,@n);",
                    new { id = stuId, c = sbd, n = name }, tx);
            }
            await c.ExecuteAsync("UPDATE candidate SET student_id=@s WHERE id=@id;",
                new { s = stuId, id = (long)r.id }, tx);
        }
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// A SqliteException is treated as "column already exists". Any other ALTER failure, such as a
    /// missing table, is also dropped silently here. Table, column and type are pasted into the SQL
    /// text, so only literal names may be passed.
    /// </summary>
    private static async Task TryAddColumnAsync(SqliteConnection c, string table, string column, string type)
    {
        try
        {
            await c.ExecuteAsync($"ALTER TABLE {table} ADD COLUMN {column} {type};");
        }
        catch (SqliteException)
        {
            // Column already exists — safe to ignore.
        }
    }

    public async Task UpdateCandidateResultsAsync(
        IReadOnlyList<CandidateFinished> batch,
        CancellationToken ct = default)
    {
        // This check runs before the gate, so a call made before initialisation fails fast instead
        // of waiting.
        if (_writeConn is null) throw new InvalidOperationException("InitializeAsync has not been called.");
        // An empty batch returns before taking the gate or starting a transaction.
        if (batch.Count == 0) return;

        // The gate is taken before the transaction begins and released after it ends, because a
        // using declaration disposes in reverse order. This means no other gated write can start a
        // transaction on the same connection mid-batch.
        using var _ = await WriteLockAsync(ct);
        await using var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
        await UpdateCandidateResultsCoreAsync(tx, batch);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Dapper runs this statement once for each item in the sequence, all inside tx. An id that
    /// matches no candidate updates zero rows and does not raise an error.
    /// </summary>
    private Task UpdateCandidateResultsCoreAsync(
        SqliteTransaction tx, IReadOnlyList<CandidateFinished> batch) =>
        _writeConn!.ExecuteAsync("""
UPDATE candidate SET status='Finished', total_score=@TotalScore,
       raw_score=@RawScore, raw_max=@RawMax, percent=@Percent, finished_utc=@FinishedUtc
WHERE id=@CandidateId;
""", batch.Select(f => new
        {
            f.CandidateId,
            f.TotalScore,
            f.RawScore,
            f.RawMax,
            f.Percent,
            FinishedUtc = f.FinishedUtc.ToString("o")
        }), tx);

}
