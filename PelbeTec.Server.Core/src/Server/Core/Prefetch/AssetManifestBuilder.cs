using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PelbeTec.Server.Core.Content;
using PelbeTec.Shared.Prefetch;

namespace PelbeTec.Server.Core.Prefetch;

/// <summary>Manifest hiện hành, theo từng môn.</summary>
public sealed class AssetManifestSet
{
    public static readonly AssetManifestSet Empty = new(
        new Dictionary<int, SubjectAssetManifest>(),
        new Dictionary<string, IReadOnlyList<int>>());

    public AssetManifestSet(
        IReadOnlyDictionary<int, SubjectAssetManifest> bySubject,
        IReadOnlyDictionary<string, IReadOnlyList<int>> subjectsByAsset)
    {
        BySubject = bySubject;
        SubjectsByAsset = subjectsByAsset;
    }

    /// <summary>Manifest riêng từng môn.</summary>
    public IReadOnlyDictionary<int, SubjectAssetManifest> BySubject { get; }

    /// <summary>Tên tệp → mã môn (không phân biệt hoa thường). Dùng bởi <see cref="AssetGate"/>.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> SubjectsByAsset { get; }
}

/// <summary>
/// Dựng manifest tài nguyên từ danh mục thi.
/// <para>
/// Với mỗi môn, duyệt các đề của môn: HTML các phần của đề gốc, HTML từng câu, từng đáp án và đệ quy
/// xuống các câu con; mọi tham chiếu <c>src/href="assets/..."</c> an toàn được gom lại, băm và xếp theo
/// loại tài nguyên rồi theo tên.
/// </para>
/// </summary>
public static class AssetManifestBuilder
{
    /// <summary>Tham chiếu tài nguyên trong HTML đề: src/href="assets/...".</summary>
    private static readonly Regex AssetRef =
        new(@"(?:src|href)\s*=\s*(""|')assets/(.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly HashSet<string> ImageExt =
        new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".svg" };

    private static readonly HashSet<string> MediaExt =
        new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".opus", ".mp4", ".webm", ".mov" };

    public static AssetManifestSet Build(ExamCatalog catalog, string assetDir, AssetHashCache? cache = null)
    {
        // Without a shared cache, every file is hashed again on each build.
        cache ??= new AssetHashCache();

        // Gom THEO TỪNG MÔN. Tệp có thể thuộc nhiều môn; khi đó nó thuộc MỌI môn đó.
        // Đề không thuộc môn nào thì không đưa vào bất kỳ manifest nào.
        var namesBySubject = new Dictionary<int, SortedSet<string>>();
        foreach (var (subjectId, testIds) in catalog.TestsBySubject)
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var testId in testIds)
            {
                CollectFromTest(catalog, testId, names);
            }

            // A subject with no asset references gets no manifest entry at all, not even an empty
            // one.
            if (names.Count > 0)
            {
                namesBySubject[subjectId] = names;
            }
        }

        var manifests = new Dictionary<int, SubjectAssetManifest>();
        var subjectsByAsset = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        foreach (var (subjectId, names) in namesBySubject)
        {
            // Tệp mất/không an toàn thì BỎ khỏi manifest: thà thiếu gợi ý còn hơn đưa ra một mục
            // client không thể xác minh.
            var entries = new List<AssetEntry>(names.Count);
            foreach (var name in names)
            {
                var entry = cache.Describe(assetDir, name);
                // A missing or unreadable file is left out here and also does not get recorded in
                // subjectsByAsset.
                if (entry is null)
                {
                    continue;
                }

                entries.Add(entry);

                if (!subjectsByAsset.TryGetValue(name, out var owners))
                {
                    subjectsByAsset[name] = owners = new List<int>();
                }

                // A subject can reach the same name only once per loop, because the names come
                // from a set, so this check keeps the owner list free of duplicates.
                if (!owners.Contains(subjectId))
                {
                    owners.Add(subjectId);
                }
            }

            // Tier first, then name, so images come before media and other files. ComputeVersion
            // hashes this same order.
            entries.Sort((a, b) =>
            {
                var tier = a.Tier.CompareTo(b.Tier);
                return tier != 0 ? tier : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            manifests[subjectId] = new SubjectAssetManifest(
                subjectId,
                ComputeVersion(entries),
                entries,
                entries.Sum(static f => f.Size));
        }

        return new AssetManifestSet(
            manifests,
            subjectsByAsset.ToDictionary(
                kv => kv.Key,
                kv => (IReadOnlyList<int>)kv.Value,
                StringComparer.OrdinalIgnoreCase));
    }

    private static void CollectFromTest(ExamCatalog catalog, int testId, SortedSet<string> into)
    {
        // Part HTML is read from the root test, so a derived test still picks up the assets of its
        // root test's parts.
        if (catalog.PartsByTest.TryGetValue(catalog.RootTestId(testId), out var parts))
        {
            foreach (var part in parts)
            {
                Scan(part.Html, into);
            }
        }

        if (!catalog.Tests.TryGetValue(testId, out var test))
        {
            return;
        }

        foreach (var id in test.QuestionIds)
        {
            if (catalog.Questions.TryGetValue(id, out var question))
            {
                CollectFromQuestion(catalog, question, into);
            }
        }
    }

    /// <remarks>
    /// Phần hậu duệ duyệt qua <see cref="ExamCatalog.ChildrenOf"/>. Tham chiếu trùng giữa câu cha và
    /// câu con được khử nhờ tập đã sắp xếp.
    /// </remarks>
    private static void CollectFromQuestion(ExamCatalog catalog, QuestionRecord q, SortedSet<string> into)
    {
        Scan(q.Html, into);
        foreach (var answer in q.Answers)
        {
            Scan(answer.Html, into);
        }

        // This recurses with no visited set, so it relies on the child links never forming a
        // cycle.
        foreach (var child in catalog.ChildrenOf(q.Id))
        {
            CollectFromQuestion(catalog, child, into);
        }
    }

    /// <summary>Gom <c>assets/...</c> từ một đoạn HTML.</summary>
    internal static void ScanHtml(string? html, ICollection<string> into) => Scan(html, into);

    private static void Scan(string? html, ICollection<string> into)
    {
        if (string.IsNullOrEmpty(html))
        {
            return;
        }

        foreach (Match m in AssetRef.Matches(html))
        {
            // Group 2 is the text between the opening quote and the first matching quote of the
            // same kind.
            var raw = m.Groups[2].Value;
            if (raw.Length == 0)
            {
                continue;             // "assets/" trần
            }

            // The query and fragment are removed before unescaping, so an encoded ? or # stays
            // part of the file name.
            var cut = raw.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0)
            {
                raw = raw[..cut];
            }

            var name = Uri.UnescapeDataString(raw);
            // The check runs on the decoded name, so %2e%2e/ is rejected as a ".." segment.
            if (!IsSafeRelative(name))
            {
                continue;
            }

            into.Add(name);
        }
    }

    internal static bool IsSafeRelative(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // A colon would allow drive letters and alternate data streams, and a backslash would
        // allow Windows separators that skip the segment check.
        if (name.Contains('\\') || name.Contains(':'))
        {
            return false;     // thoát được thành đường dẫn tuyệt đối hoặc ký pháp Windows
        }

        if (name[0] == '/')
        {
            return false;
        }

        foreach (var segment in name.Split('/'))
        {
            // Empty segments catch "a//b" and a trailing slash, not only "." and "..".
            if (segment.Length == 0 || segment == "." || segment == "..")
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Phiên bản của MỘT MÔN, tính từ <b>nội dung</b>: SHA-256 của các dòng "tên:mã-băm" theo thứ tự đã
    /// sắp, lấy 12 hex đầu. Danh sách rỗng cho "empty". Tính riêng từng môn nên đổi tệp của một môn không
    /// làm đổi phiên bản môn khác.
    /// </summary>
    private static string ComputeVersion(List<AssetEntry> files)
    {
        if (files.Count == 0)
        {
            return "empty";
        }

        var sb = new StringBuilder(files.Count * 80);
        foreach (var f in files)
        {
            // The newline separator keeps different name and hash pairs from joining into the same
            // text.
            sb.Append(f.Name).Append(':').Append(f.Sha256).Append('\n');
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Six bytes gives 12 hex characters.
        return Convert.ToHexString(bytes, 0, 6).ToLowerInvariant();   // 12 hex đầu
    }

    internal static AssetTier TierOf(string name)
    {
        var ext = Path.GetExtension(name);
        if (ImageExt.Contains(ext))
        {
            return AssetTier.Image;
        }

        return MediaExt.Contains(ext) ? AssetTier.Media : AssetTier.Other;
    }
}

/// <summary>
/// Cache băm theo tên tệp, chỉ dùng lại khi <b>kích thước và thời điểm sửa đổi</b> vẫn khớp; lệch thì
/// băm lại. Cache chỉ nằm trong RAM, không tạo tệp nào dưới <c>Assets/</c>.
/// </summary>
public sealed class AssetHashCache
{
    private readonly ConcurrentDictionary<string, (long Length, DateTime LastWriteUtc, string Sha256)> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Mô tả một tệp trong <c>Assets/</c>. <c>null</c> nếu tệp không tồn tại, nằm ngoài thư mục
    /// tài nguyên, hoặc đọc lỗi — tệp mất thì đơn giản là không đưa vào manifest, chứ không đoán.
    /// </summary>
    public AssetEntry? Describe(string assetDir, string name)
    {
        try
        {
            var path = Path.Combine(assetDir, name);
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                return null;
            }

            // Kiểm lần cuối phòng trường hợp gọi thẳng với tên thoát khỏi thư mục tài nguyên.
            var root = Path.GetFullPath(assetDir + Path.DirectorySeparatorChar);
            // The file exists check runs before the boundary check, so an outside file only costs
            // one stat call before it is rejected.
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The entry is reused only when both length and last write time match. A change of
            // content that keeps both would return a stale hash.
            if (_cache.TryGetValue(name, out var hit) && hit.Length == file.Length && hit.LastWriteUtc == file.LastWriteTimeUtc)
            {
                return new AssetEntry(name, file.Length, hit.Sha256, AssetManifestBuilder.TierOf(name));
            }

            string sha;
            using (var fs = file.OpenRead())
            {
                sha = Convert.ToHexString(Net6Compat.Sha256(fs)).ToLowerInvariant();
            }

            _cache[name] = (file.Length, file.LastWriteTimeUtc, sha);
            return new AssetEntry(name, file.Length, sha, AssetManifestBuilder.TierOf(name));
        }
        catch
        {
            // Any IO or access error leaves the file out of the manifest instead of failing the
            // whole build.
            return null;
        }
    }
}

/// <summary>
/// Giữ manifest hiện hành; đọc/ghi nguyên tử qua một tham chiếu volatile.
/// </summary>
public sealed class AssetManifestHolder
{
    /// <summary>
    /// volatile lets readers see a newly swapped set without a lock; the set must not be changed
    /// after it is published.
    /// </summary>
    private volatile AssetManifestSet _current = AssetManifestSet.Empty;

    public AssetManifestSet Current
    {
        get => _current;
        set => _current = value;
    }
}
