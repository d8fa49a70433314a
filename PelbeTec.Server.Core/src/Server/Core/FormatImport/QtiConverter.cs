using PelbeTec.Server.Core.Persistence;

namespace PelbeTec.Server.Core.FormatImport;

/// <summary>
/// Chuyển gói QTI (Question &amp; Test Interoperability) thành định dạng import nội bộ
/// (question/answer) của PelbeTec. Hỗ trợ các item kiểu nhiều lựa chọn (MCQ),
/// Đúng/Sai (T/F), câu trả lời ngắn (FIB) và câu tự luận – xem
/// <see cref="QtiImportHelper"/>.
/// </summary>
public static class QtiConverter
{
    /// <summary>Chuyển một file QTI/ZIP thành ImportTest, ghi media ra thư mục asset.</summary>
    public static QtiImportResult Convert(string qtiPath, string assetDir, string assetPrefix = "assets")
    {
        using var fs = File.OpenRead(qtiPath);
        return Convert(fs, Path.GetFileName(qtiPath), assetDir, assetPrefix);
    }

    /// <summary>
    /// Chuyển một luồng QTI/ZIP thành ImportTest. Tệp media đi kèm được ghi vào
    /// <paramref name="assetDir"/> và được tham chiếu trong nội dung HTML bằng
    /// tiếp đầu ngữ <paramref name="assetPrefix"/>.
    /// </summary>
    public static QtiImportResult Convert(Stream stream, string fileName, string assetDir, string assetPrefix = "assets")
    {
        Directory.CreateDirectory(assetDir);

        var parsed = QtiImportHelper.Parse(stream, fileName);

        var vpathByKey = WriteMedia(parsed.MediaFiles, assetDir, assetPrefix);

        // The first question wins for each identifier, so an item defined in two XML files maps
        // only once. Questions with no identifier are left out of this lookup.
        var questions = new Dictionary<string, QtiImportHelper.QtiQuestion>(StringComparer.Ordinal);
        foreach (var q in parsed.Questions)
            if (!string.IsNullOrEmpty(q.Identifier) && !questions.ContainsKey(q.Identifier!))
                questions[q.Identifier!] = q;

        IEnumerable<QtiImportHelper.QtiQuestion> ordered;
        if (parsed.Test?.ItemRefs is { Count: > 0 })
        {
            var list = new List<QtiImportHelper.QtiQuestion>();
            // consumed stops an item referenced twice in the test from being imported twice.
            var consumed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in parsed.Test.ItemRefs)
            {
                // A reference without an identifier cannot be matched and is skipped.
                if (r.Identifier is null) continue;
                if (questions.TryGetValue(r.Identifier, out var q) && consumed.Add(r.Identifier))
                    list.Add(q);
            }
            // get any questions defined but not referenced by the test, too
            foreach (var q in parsed.Questions)
                if (q.Identifier is null || !consumed.Contains(q.Identifier))
                    list.Add(q);
            ordered = list;
        }
        else ordered = parsed.Questions;

        var doc = new ImportTest();
        foreach (var q in ordered)
        {
            var iq = new ImportQuestion
            {
                QuestionType = (sbyte)q.QuestionType,
                HtmlContent = ReplaceMediaTokens(q.Html, vpathByKey),
                Score = q.Score <= 0 ? 1f : (float)q.Score,
                Code = string.IsNullOrWhiteSpace(q.Identifier) ? null : q.Identifier
            };
            var idx = 0;
            foreach (var a in q.Answers)
            {
                iq.Answers.Add(new ImportAnswer
                {
                    HtmlContent = ReplaceMediaTokens(a.Html, vpathByKey),
                    IsCorrected = a.IsCorrect,
                    Score = a.IsCorrect == true ? 1 : 0,
                    DisplayIndex = idx++
                });
            }
            doc.Questions.Add(iq);
        }

        // Duration comes from the test's timeLimits maxTime in minutes; 0 means no limit was given
        // or the package has no test.
        return new QtiImportResult(doc, parsed.Test?.Duration ?? 0, parsed.Warnings);
    }

    // Writes each media file under assetDir, returns key -> assetPrefix/safeName.
    private static Dictionary<string, string> WriteMedia(
        Dictionary<string, byte[]> media, string assetDir, string assetPrefix)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in media)
        {
            var fileName = SafeUniqueName(Path.GetFileName(kv.Key), usedNames);
            var diskPath = Path.Combine(assetDir, fileName);
            // A media file that cannot be written is left out of the map, so tokens pointing to it
            // fall back to the raw key in ReplaceMediaTokens.
            try { File.WriteAllBytes(diskPath, kv.Value); }
            catch { continue; }
            // TrimEnd keeps "assets/" and "assets" both producing "assets/name.png" with a single
            // slash.
            map[kv.Key] = assetPrefix.TrimEnd('/') + "/" + fileName;
        }
        return map;
    }

    private static string SafeUniqueName(string fileName, HashSet<string> used) =>
        MediaFileName.SafeUnique(fileName, used);

    private static string? ReplaceMediaTokens(string? html, Dictionary<string, string> vpathByKey)
    {
        if (string.IsNullOrEmpty(html)) return html;
        return System.Text.RegularExpressions.Regex.Replace(
            html,
            System.Text.RegularExpressions.Regex.Escape(QtiImportHelper.MediaTokenPrefix) + @"([^""']+)",
            m =>
            {
                var key = m.Groups[1].Value;
                // An unknown key is returned without the prefix, so no "qti-media:" token is left
                // in the saved HTML.
                return vpathByKey.TryGetValue(key, out var vp) ? vp : key;
            });
    }
}
