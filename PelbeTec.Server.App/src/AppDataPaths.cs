using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PelbeTec.Server.App;

/// <summary>Thư mục dữ liệu DÙNG CHUNG cho MỌI bản app Hub (prod lẫn dev) — tách khỏi thư mục Binaries.
/// macOS: ~/Library/Application Support/PelbeTec/data · Windows: %ProgramData%/PelbeTec/data.</summary>
public static class AppDataPaths
{
    /// <summary>
    /// Resolved once, on first use; the directory is created at that point.
    /// </summary>
    public static string Root { get; } = ResolveRoot();

    private static string ResolveRoot()
    {
        var root = Path.Combine(
            System.Environment.GetFolderPath(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? System.Environment.SpecialFolder.CommonApplicationData
                : System.Environment.SpecialFolder.LocalApplicationData),
            "PelbeTec", "data");
        Directory.CreateDirectory(root);
        return root;
    }

    private static volatile bool _migrated;
    private static readonly object _gate = new();

    /// <summary>Chép data từ vị trí cũ sang AppData.
    /// Copy (không move) → an toàn nếu bản cũ vẫn chạy; chạy 1 lần rồi đặt cờ.</summary>
    public static void MigrateLegacyIfNeeded()
    {
        if (_migrated) return;
        lock (_gate)
        {
            if (_migrated) return;
            // The flag is set before Migrate runs, so a failed migration is not retried until the
            // next process start.
            _migrated = true; // chạy 1 lần, kể cả lỗi (không retry I/O mỗi lần mở)
            try { Migrate(); }
            catch { /* không có gì để copy / không ghi được → bỏ qua, app vẫn chạy */ }
        }
    }

    private static void Migrate()
    {
        var stamp = Path.Combine(Root, ".migrated");
        // The .migrated stamp file makes the migration run once per data root, across processes.
        if (File.Exists(stamp)) return;
        var appDb = Path.Combine(Root, "app.db");
        var sessions = Path.Combine(Root, "ExamSessions");
        // Legacy data is pulled only when the new root has neither app.db nor ExamSessions, so
        // existing data is never mixed with it. The stamp is still written either way.
        if (!File.Exists(appDb) && !Directory.Exists(sessions))     // đích trống → thử kéo từ bản cũ
        {
            var src = FindLegacySource();
            if (src != null)
            {
                var srcDb = Path.Combine(src, "app.db");
                // overwrite:false plus copying (not moving) leaves the legacy source untouched.
                if (File.Exists(srcDb)) File.Copy(srcDb, appDb, overwrite: false);
                var srcSessions = Path.Combine(src, "ExamSessions");
                if (Directory.Exists(srcSessions)) CopyDir(srcSessions, sessions);
            }
        }
        File.WriteAllText(stamp, System.DateTime.UtcNow.ToString("o"));
    }

    /// <summary>Tìm thư mục data cũ nguồn: thư mục chạy hiện tại, sau đó mọi thư mục anh em
    /// — lấy cái có dữ liệu mới nhất.</summary>
    private static string? FindLegacySource()
    {
        var candidates = new List<string>();
        var current = System.AppContext.BaseDirectory;
        candidates.Add(current);
        // Trimming the trailing separator makes GetParent return the real parent folder instead of
        // the same directory.
        var parent = Directory.GetParent(current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName;
        if (parent != null && Directory.Exists(parent)) candidates.AddRange(Directory.GetDirectories(parent));
        // Candidates are the current app folder and its sibling folders; the one with the newest
        // app.db or ExamSessions write time wins.
        return candidates.Where(HasLegacyData).OrderByDescending(LegacyStamp).FirstOrDefault();
    }

    private static bool HasLegacyData(string dir)
        => System.IO.File.Exists(Path.Combine(dir, "app.db")) || Directory.Exists(Path.Combine(dir, "ExamSessions"));

    private static System.DateTime LegacyStamp(string dir)
    {
        var dates = new List<System.DateTime>();
        var db = Path.Combine(dir, "app.db");
        if (File.Exists(db)) dates.Add(File.GetLastWriteTimeUtc(db));
        var sessions = Path.Combine(dir, "ExamSessions");
        if (Directory.Exists(sessions)) dates.Add(Directory.GetLastWriteTimeUtc(sessions));
        // MinValue ranks a folder without timestamps last.
        return dates.Count == 0 ? System.DateTime.MinValue : dates.Max();
    }

    private static void CopyDir(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: false);
        foreach (var sub in Directory.GetDirectories(source))
            CopyDir(sub, Path.Combine(dest, Path.GetFileName(sub)));
    }
}
