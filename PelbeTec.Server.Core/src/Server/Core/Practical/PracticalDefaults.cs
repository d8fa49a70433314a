using System;
using System.Collections.Generic;

namespace PelbeTec.Server.Core.Practical;

/// <summary>
/// Giá trị mặc định cho bài thi thực hành.
/// </summary>
public static class PracticalDefaults
{
    /// <summary>CSV → mảng mẫu; rỗng dùng <see cref="IgnorePatterns"/>.</summary>
    public static string[] ParseIgnore(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return IgnorePatterns;
        }

        // A list of only commas gives an empty array, not the defaults.
        return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// <paramref name="relPath"/> có khớp một trong các mẫu hay không. Mẫu kiểu glob rút gọn (<c>*</c> = chuỗi bất kỳ,
    /// <c>?</c> = một ký tự, đối chiếu tên <b>và</b> đường dẫn tương đối). Mẫu dạng <c>dir/*</c> khớp mọi tệp
    /// nằm dưới thư mục <c>dir</c> ở bất kỳ cấp nào; đường dẫn được đổi sang <c>/</c> trước khi khớp.
    /// </summary>
    public static bool IsIgnored(string relPath, IReadOnlyList<string> patterns)
    {
        var path = relPath.Replace('\\', '/');
        var name = global::System.IO.Path.GetFileName(path);
        foreach (var raw in patterns)
        {
            var p = raw.Trim();
            if (p.Length == 0)
            {
                continue;
            }

            if (p.EndsWith("/*"))
            {
                var dir = p[..^2];
                if (path.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase)
                    || path.Contains("/" + dir + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                continue;
            }

            // Matching the bare name lets "*.exe" hit files in subfolders, and matching the full
            // path lets patterns that contain a slash work.
            if (Glob(name, p) || Glob(path, p))
            {
                return true;
            }
        }

        return false;
    }

    private static bool Glob(string text, string pattern)
    {
        int ti = 0, pi = 0, star = -1, resumeText = 0;
        while (ti < text.Length)
        {
            // The match ignores case; a literal '?' or '*' in the pattern is never matched
            // literally.
            if (pi < pattern.Length && (pattern[pi] == '?' || char.ToLowerInvariant(pattern[pi]) == char.ToLowerInvariant(text[ti])))
            {
                ti++;
                pi++;
            }
            else if (pi < pattern.Length && pattern[pi] == '*')
            {
                // Remembers the last star. On a later mismatch, matching restarts with the star
                // taking one more character.
                star = pi++;
                resumeText = ti;
            }
            else if (star != -1)
            {
                pi = star + 1;
                ti = ++resumeText;
            }
            else
            {
                return false;
            }
        }

        // Trailing stars match empty text, so "a*" matches "a".
        while (pi < pattern.Length && pattern[pi] == '*')
        {
            pi++;
        }

        return pi == pattern.Length;
    }

    /// <summary>Mẫu bỏ qua mặc định: tệp thực thi/nhị phân, tệp tạm và thư mục công cụ.</summary>
    public static readonly string[] IgnorePatterns =
    {
        "*.exe", "*.dll", "*.bin", "*.msi", "*.bat", "*.cmd", "*.com", "*.scr", "*.ps1",
        "*.tmp", "*.temp", "*.log", "*.obj", "*.pdb", "*.lock", "~$*", ".git/*",
        "node_modules/*", "bin/*", "obj/*", ".vs/*", ".vscode/*", "Thumbs.db", "desktop.ini",
    };

    /// <summary>
    /// Tên tiến trình bị coi là ứng dụng không được phép chạy trong lúc thi.
    /// </summary>
    public static readonly string[] ProcessBlacklist = new[]
    {
        // Trình duyệt
        "chrome", "msedge", "firefox", "brave", "opera", "iexplore", "vivaldi", "chromium",
        // Liên lạc / họp
        "zalo", "telegram", "discord", "teams", "zoom", "slack", "skype", "messenger",
        // Điều khiển từ xa
        "mstsc", "teamviewer", "anydesk", "rustdesk", "ultraviewer", "vncviewer",
        // AI
        "chatgpt", "ollama", "lmstudio", "copilot",
        // Quay / chụp
        "obs64", "obs", "bandicam", "camtasia", "snippingtool", "screenrec",
    };
}
