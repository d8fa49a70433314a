using PelbeTec.Server.App.Reports;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Accounts;
using PelbeTec.Server.Core.Library;
using PelbeTec.Server.Core.Packaging;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PelbeTec.Server.App;

/// <summary>
/// Model ở lớp app: file sổ (&lt;AppData&gt;/app.db) + thư viện bài thi (&lt;AppData&gt;/ExamSessions/*/exam.db).
/// </summary>
public sealed class AppContext
{
    /// <summary>
    /// Every exam lives in its own subfolder here holding exam.db and optional exam.json; ListExams
    /// skips folders without exam.db.
    /// </summary>
    private static string SessionsDir => Path.Combine(AppDataPaths.Root, "ExamSessions");

    public LibraryRepository Library { get; }                // sổ chung
    public LibraryTestStore LibraryTests { get; }            // đề trong ngân hàng
    public AccountRepository Accounts { get; }               // tài khoản GV

    public int CurrentUserId { get; set; }                   // 0 = chưa đăng nhập
    public bool IsAdmin { get; set; }                        // thấy/xoá mọi bài

    /// <summary>Đuôi file .stbak (gửi GV để lưu trữ/khôi phục).</summary>
    public const string ArchiveExtension = ".stbak";

    /// <summary>
    /// Migration must run before app.db is opened, otherwise opening it would create an empty file
    /// in the new root and the legacy copy would be skipped.
    /// </summary>
    public AppContext()
    {
        // Di chuyển 1 lần từ thư mục cũ sang AppData chung.
        AppDataPaths.MigrateLegacyIfNeeded();
        var appDbPath = Path.Combine(AppDataPaths.Root, "app.db");
        Library = new LibraryRepository(appDbPath);
        // The InitializeAsync results are not awaited, so schema setup may still be running when
        // the constructor returns.
        Library.InitializeAsync();
        LibraryTests = new LibraryTestStore(Library.DbPath);
        Accounts = new AccountRepository(appDbPath);
        Accounts.InitializeAsync();
    }

    /// <summary>Lọc theo quyền: admin thấy hết, GV chỉ thấy bài của mình (Owner).</summary>
    public IReadOnlyList<ExamEntry> ListExams()
    {
        if (!Directory.Exists(SessionsDir)) return System.Array.Empty<ExamEntry>();
        var list = new List<ExamEntry>();
        // Newest folders come first, by folder write time rather than by exam.db time.
        foreach (var dir in Directory.GetDirectories(SessionsDir).OrderByDescending(Directory.GetLastWriteTime))
        {
            var db = Path.Combine(dir, "exam.db");
            if (!File.Exists(db)) continue;
            var meta = TryReadMeta(dir);
            // A missing or unreadable exam.json gives owner 0, which only admins see, since a
            // signed-in teacher id is never 0.
            var owner = meta?.OwnerUserId ?? 0;
            if (!IsAdmin && owner != CurrentUserId) continue;        // GV chỉ thấy bài mình
            // Falls back to the folder id when the meta name is blank, so every entry always has a
            // display name.
            var name = string.IsNullOrWhiteSpace(meta?.Name) ? Path.GetFileName(dir) : meta!.Name;
            list.Add(new ExamEntry(Path.GetFileName(dir), name, db, Loc.F("srv.last_edited", File.GetLastWriteTime(db)), owner));
        }
        return list;
    }

    /// <summary>Tạo session demo mới trong thư mục của riêng app này, gắn chủ = người tạo.</summary>
    public async Task<ExamEntry> CreateDemoAsync(string name)
    {
        var (id, dir, dbPath) = NewExamDir();
        using var repo = new ExamRepository(dbPath);
        await repo.InitializeAsync();
        await repo.SeedLoadAsync();
        WriteMeta(dir, name, CurrentUserId);
        // The returned owner is 0 even though the meta records CurrentUserId; the owner is read
        // back correctly on the next ListExams.
        return new ExamEntry(id, name, dbPath, "demo", 0);
    }

    /// <summary>Tạo session RỖNG (chưa có môn) trong thư mục riêng.</summary>
    public async Task<ExamEntry> CreateEmptyAsync(string name)
    {
        var (id, dir, dbPath) = NewExamDir();
        using var repo = new ExamRepository(dbPath);
        await repo.InitializeAsync();
        WriteMeta(dir, name, CurrentUserId);
        return new ExamEntry(id, name, dbPath, Loc.T("srv.new_exam"), 0);
    }

    /// <summary>Tạo 1 bài thi trong thư viện từ 1 gói đề — tên mặc định = tên trong gói hoặc tên file.</summary>
    public async Task<ExamEntry> ImportPackageAsync(string packagePath, string? password = null)
    {
        var (id, dir, dbPath) = NewExamDir();
        // Only the exam name from the import result is used; if it is blank, the package file name
        // without its extension becomes the title.
        string examName;
        try { examName = (await ExamPackage.ImportAsync(packagePath, dbPath, password)).Item1; }
        catch
        {
            // A failed import leaves no empty exam folder behind.
            RetryFileOp(() => Directory.Delete(dir, recursive: true));
            throw;
        }
        var name = string.IsNullOrWhiteSpace(examName) ? Path.GetFileNameWithoutExtension(packagePath) : examName;
        WriteMeta(dir, name, CurrentUserId);
        return new ExamEntry(id, name, dbPath, Loc.T("srv.loaded_from_package"), 0);
    }

    /// <summary>Mở một session: khởi host lên DB của session đó.</summary>
    public async Task<AppState> OpenExamAsync(ExamEntry entry)
    {
        // Mở cổng Windows — trước khi khởi host.
        await FirewallSetup.EnsureAsync();
        var server = new ExamServer { ExamName = entry.Name };    // hiện tên bài trên web Người thi
        try
        {
            // A start failure, for example a port held by another open exam, lands in the catch
            // below.
            await server.StartAsync(dbPath: entry.DbPath);
        }
        catch
        {
            // Disposing here releases the exam.db handle so the folder can still be deleted or
            // reopened after the error.
            await server.DisposeAsync();    // cổng đã bị bài khác giữ → giải phóng DB trước khi báo lỗi
            throw;
        }
        // Telemetry failures are swallowed so they can never stop an exam from opening.
        try { PelbeTec.Telemetry.Track.Feature(Loc.T("srv.open_exam")); } catch { }
        return new AppState(server, entry.Name, Library, LibraryTests);
    }

    /// <summary>Xoá cả thư mục session (DB + exam.json). Mở khoá file SQLite trước → tránh IOException treo giao diện.</summary>
    public async Task DeleteExamAsync(ExamEntry entry)
    {
        await Task.Run(() =>
        {
            // The exam folder is derived from DbPath, so deleting removes exam.db, exam.json and
            // any other files beside them.
            var dir = Path.GetDirectoryName(entry.DbPath);
            if (dir != null && Directory.Exists(dir))
                RetryFileOp(() => Directory.Delete(dir, recursive: true));
        });
    }

    /// <summary>Đổi tên bài thi (sửa exam.json trong thư mục session). Trả bản ghi mới để làm mới danh sách.</summary>
    public ExamEntry RenameExam(ExamEntry entry, string newName)
    {
        // No owner is passed, so renaming keeps the existing OwnerUserId and CreatedUtc.
        WriteMeta(Path.GetDirectoryName(entry.DbPath)!, newName);
        return entry with { Name = newName };
    }

    /// <summary>Gửi GV (lưu trữ): xuất cả thư mục bài (exam.db + thư mục bài nếu có) thành 1 file nén có đuôi .stbak.</summary>
    public Task ExportArchiveAsync(ExamEntry entry, string outPath)
    {
        var dir = Path.GetDirectoryName(entry.DbPath)
                  ?? throw new System.InvalidOperationException(Loc.T("srv.cannot_determine_the_exam_folder"));
        return Task.Run(() =>
        {
            // Đảm bảo SQLite xả WAL vào exam.db trước khi nén (poolless + GC để giải phóng handle).
            SqliteConnection.ClearAllPools();
            // Clearing pools and running finalizers lets pooled SQLite connections close, so
            // exam.db is complete and not locked while it is zipped.
            System.GC.Collect(); System.GC.WaitForPendingFinalizers();
            var parent = Path.GetDirectoryName(Path.GetFullPath(outPath));
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            // Writing to a .tmp file and then moving it means a failed export never leaves a
            // half-written .stbak at outPath.
            var tmp = outPath + ".tmp";
            RetryFileOp(() => { if (File.Exists(tmp)) File.Delete(tmp); });
            using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            {
                var root = Path.GetFullPath(dir);
                foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    // Entry names use forward slashes so the archive paths are portable; for
                    // example "sub\a.png" is stored as "sub/a.png".
                    var rel = Path.GetRelativePath(root, f).Replace('\\', '/');
                    zip.CreateEntryFromFile(f, rel, CompressionLevel.Optimal);
                }
            }
            RetryFileOp(() => { if (File.Exists(outPath)) File.Delete(outPath); File.Move(tmp, outPath); });
        });
    }

    /// <summary>Nhận từ GV (phục hồi): giải nén .stbak thành 1 bài thi mới trong thư viện.</summary>
    public Task<ExamEntry> ImportArchiveAsync(string archivePath)
    {
        return Task.Run(() =>
        {
            var (id, dir, dbPath) = NewExamDir();
            var full = Path.GetFullPath(dir);
            using (var zip = ZipFile.OpenRead(archivePath))
            {
                foreach (var e in zip.Entries)
                {
                    // Directory entries have an empty Name and are skipped; their folders are
                    // created from the file paths instead.
                    if (string.IsNullOrEmpty(e.Name)) continue;          // bỏ qua thư mục
                    var dest = Path.GetFullPath(Path.Combine(full, e.FullName));
                    // Any entry that resolves outside the new exam folder, such as "../x", is
                    // dropped silently.
                    if (dest != full && !dest.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue; // chống zip-slip
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    e.ExtractToFile(dest, overwrite: true);
                }
            }
            // An archive with no root exam.db is rejected, and the folder just created for it is
            // removed.
            if (!File.Exists(dbPath))
            {
                RetryFileOp(() => Directory.Delete(dir, recursive: true));
                throw new System.IO.InvalidDataException(Loc.T("srv.invalid_archive_file_exam_db_is"));
            }
            var meta = TryReadMeta(dir);
            var name = string.IsNullOrWhiteSpace(meta?.Name) ? Path.GetFileNameWithoutExtension(archivePath) : meta!.Name;
            // forceOwner replaces the owner stored in the archive's exam.json, so a restored exam
            // always belongs to the current user.
            WriteMeta(dir, name, CurrentUserId, forceOwner: true); // bài phục hồi thuộc GV đang đăng nhập
            return new ExamEntry(id, name, dbPath, Loc.T("srv.restored_from_archive"), CurrentUserId);
        });
    }

    // ---------- Thư mục session + exam.json (do lớp app đặt tên, < 50 ký tự ASCII) ----------
    private static (string id, string dir, string dbPath) NewExamDir()
    {
        // The id is a UTC timestamp to the millisecond plus 6 hex characters from a GUID, e.g.
        // exam_20240101120000123_a1b2c3, 31 characters in all, so ids stay unique and sort by
        // creation time.
        var id = $"exam_{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid().ToString("N")[..6]}";
        var dir = Path.Combine(SessionsDir, id);
        Directory.CreateDirectory(dir);
        return (id, dir, Path.Combine(dir, "exam.db"));
    }

    private sealed class ExamMeta
    {
        public string Name { get; set; } = "";
        public string CreatedUtc { get; set; } = "";
        public int OwnerUserId { get; set; }                 // 0 = bài cũ chưa có chủ
        /// <summary>
        /// Unknown JSON fields are kept here, so a read-then-write in WriteMeta does not drop them.
        /// </summary>
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; } // giữ trường lạ (nếu bản sau thêm)
    }
    private static readonly JsonSerializerOptions JsonOpts = new()
    { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }; // giữ Unicode (tên escape \uXXXX dễ vỡ)

    private static string MetaPath(string dir) => Path.Combine(dir, "exam.json");

    private static ExamMeta? TryReadMeta(string dir)
    {
        try
        {
            var p = MetaPath(dir);
            // A missing file or bad JSON both return null, so callers treat the exam as having no
            // name and owner 0.
            return File.Exists(p) ? JsonSerializer.Deserialize<ExamMeta>(File.ReadAllText(p)) : null;
        }
        catch { return null; }
    }

    /// <summary>ownerUserId chỉ ghi nếu bài mới/chưa có chủ; forceOwner ghi đè (đổi tên/đồng bộ không phá chủ).</summary>
    private static void WriteMeta(string dir, string name, int? ownerUserId = null, bool forceOwner = false)
    {
        var meta = TryReadMeta(dir) ?? new ExamMeta();
        meta.Name = name;
        if (string.IsNullOrEmpty(meta.CreatedUtc)) meta.CreatedUtc = DateTime.UtcNow.ToString("o");
        // When the owner is null it is never changed. Otherwise it is set only if the exam is
        // unowned (0) or forceOwner is true.
        if (ownerUserId is int owner && (forceOwner || meta.OwnerUserId == 0)) meta.OwnerUserId = owner;
        File.WriteAllText(MetaPath(dir), JsonSerializer.Serialize(meta, JsonOpts));
    }

    // ---------- File I/O có retry (Windows giữ handle SQLite rất lâu dù đã Dispose) ----------
    private static void RetryFileOp(System.Action op)
    {
        SqliteConnection.ClearAllPools();
        System.GC.Collect(); System.GC.WaitForPendingFinalizers();
        // Makes up to 5 attempts, 120 ms apart, on IO or access errors; on the 5th failure the
        // exception is thrown to the caller.
        for (int attempt = 1; ; attempt++)
        {
            try { op(); return; }
            catch (IOException) when (attempt < 5) { System.Threading.Thread.Sleep(120); }
            catch (UnauthorizedAccessException) when (attempt < 5) { System.Threading.Thread.Sleep(120); }
        }
    }
}
