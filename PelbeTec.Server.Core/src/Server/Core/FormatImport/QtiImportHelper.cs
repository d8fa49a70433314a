/*
 * Parses a QTI package, either a ZIP or a lone XML file, into questions, an optional test
 * descriptor, media bytes and warnings. ParseZip reads media entries before any XML so that
 * ParseItem can resolve image and link paths. ParseSingleXml then scans each document for tests
 * and items. ParseItem picks a question type from the interactions it finds and rewrites media
 * references into tokens, which QtiConverter later swaps for asset paths. Element and attribute
 * names go through Normalize, so QTI 2.x camelCase names and QTI 3 hyphenated qti- names match
 * alike.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core.FormatImport;

/// <summary>
/// Mô-đun phân tích một gói kiểm tra QTI (file ZIP) hoặc một file XML đơn lẻ.
/// Đây là phần thuần Core (không phụ thuộc Office) được sử dụng bởi
/// <see cref="QtiConverter"/> để chuyển sang cấu trúc PelbeTec từ cấu trúc nội bộ.
/// Hiện thực hóa các loại item phổ biến của QTI 2.1:
/// choiceInteraction – MCQ, T/F;
/// textEntryInteraction / inlineChoiceInteraction (điền chỗ trống) – FIB;
/// extendedTextInteraction (tự luận) – dạng câu trả lời tự luận.
/// </summary>
public static class QtiImportHelper
{
    public const string Version21 = "2.1";
    public const string Version22 = "2.2";
    public const string Version30 = "3.0";
    /// <summary>
    /// Media references become this prefix plus a MediaFiles key, e.g. qti-media:images/a.png;
    /// QtiConverter matches the same prefix to insert the written asset path.
    /// </summary>
    public const string MediaTokenPrefix = "qti-media:";

    public static QtiParseResult Parse(Stream fileStream, string fileName, string? version = null)
    {
        var result = new QtiParseResult { Version = version };
        // Only an .xml extension, in any case, selects the single-document path; any other name,
        // including null or empty, is read as a ZIP.
        var isZip = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant() != ".xml";
        if (isZip)
            ParseZip(fileStream, result);
        else
        {
            using var ms = new MemoryStream();
            fileStream.CopyTo(ms);
            // Decodes as UTF-8 and trims a leading byte order mark so the parser sees the root
            // element first.
            var xml = Encoding.UTF8.GetString(ms.ToArray()).TrimStart('\uFEFF');
            // No media is loaded on this path, so each local media reference stays as written and
            // produces a warning.
            ParseSingleXml(XDocument.Parse(xml), null, result);
        }

        // If no test descriptor exists, use all questions as the test.
        if (result.Test is null && result.Questions.Count > 0)
            result.Test = new QtiTest
            {
                Identifier = "generated",
                Title = null,
                ItemRefs = result.Questions.Select(q => new QtiTestRef { Identifier = q.Identifier }).ToList()
            };

        // Test is null only when the input held neither an assessmentTest nor any item.
        return result;
    }

    private static void ParseZip(Stream zipStream, QtiParseResult result)
    {
        // leaveOpen keeps the caller's stream open after the archive is disposed.
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);

        // media + data file first (so we know what exists), then tests/items
        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name)) continue; // directory
            var ext = Path.GetExtension(entry.Name).ToLowerInvariant();
            // Every entry that is not XML, DTD or XSD is stored as media, whatever its type.
            if (ext == ".xml" || ext == ".dtd" || ext == ".xsd") continue;

            using var s = entry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            // Keys use forward slashes and no leading slash; the dictionary ignores case, so of
            // two entries differing only in case the first is kept.
            var key = NormalizePath(entry.FullName);
            if (!result.MediaFiles.ContainsKey(key))
                result.MediaFiles[key] = ms.ToArray();
        }

        var docs = archive.Entries
            .Where(x => Path.GetExtension(x.Name).Equals(".xml", StringComparison.OrdinalIgnoreCase)
                        && !x.Name.Equals("imsmanifest.xml", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var loaded = new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in docs)
        {
            // A malformed document becomes a warning and is skipped instead of aborting the
            // import.
            try
            {
                using var s = entry.Open();
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                loaded[entry.FullName] = XDocument.Parse(Encoding.UTF8.GetString(ms.ToArray()).TrimStart('\uFEFF'));
            }
            catch (Exception ex) { result.Warnings.Add(Loc.F("core.could_not_read_xml", entry.FullName, ex.Message)); }
        }

        foreach (var kv in loaded)
            ParseSingleXml(kv.Value, kv.Key, result);
    }

    private static void ParseSingleXml(XDocument doc, string? sourcePath, QtiParseResult result)
    {
        if (doc?.Root is null) return;
        // Descendants covers the whole tree, so one document may hold a test and many items; only
        // the first test found across all documents is kept.
        foreach (var el in doc.Descendants())
        {
            var n = Normalize(el.Name.LocalName);
            if (n == "assessmenttest")
                result.Test ??= ParseTest(el);
            else if (n == "assessmentitem")
            {
                var q = ParseItem(el, result, sourcePath);
                if (q is not null) result.Questions.Add(q);
            }
        }
    }

    // ---------- test descriptor ----------
    private static QtiTest ParseTest(XElement testEl)
    {
        var test = new QtiTest
        {
            Identifier = Attr(testEl, "identifier"),
            Title = Attr(testEl, "title")
        };

        var timeLimits = Children(testEl, "timelimits").FirstOrDefault();
        // maxtime is in seconds and Duration in minutes rounded to two places: 5400 gives 90, 100
        // gives 1.67. A missing, unparsable or non-positive value leaves 0.
        if (timeLimits is not null && double.TryParse(Attr(timeLimits, "maxtime"),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var maxTime)
            && maxTime > 0)
            test.Duration = Math.Round(maxTime / 60d, 2);

        foreach (var sec in testEl.Descendants().Where(x => Normalize(x.Name.LocalName) == "assessmentsection"))
        {
            var sectionTitle = Attr(sec, "title");
            foreach (var itemRef in sec.Descendants().Where(x => Normalize(x.Name.LocalName) == "assessmentitemref"))
                test.ItemRefs.Add(new QtiTestRef { Identifier = Attr(itemRef, "identifier"), SectionTitle = sectionTitle });
        }

        // Tests without sections still get refs from anywhere under the test element, with no
        // section title.
        if (test.ItemRefs.Count == 0)
            foreach (var itemRef in testEl.Descendants().Where(x => Normalize(x.Name.LocalName) == "assessmentitemref"))
                test.ItemRefs.Add(new QtiTestRef { Identifier = Attr(itemRef, "identifier") });

        return test;
    }

    // ---------- item ----------
    private static QtiQuestion? ParseItem(XElement itemEl, QtiParseResult result, string? sourcePath)
    {
        var q = new QtiQuestion
        {
            Identifier = Attr(itemEl, "identifier"),
            Title = Attr(itemEl, "title")
        };

        // correct responses (declared in <qtiResponseDeclaration>)
        var correctValues = new HashSet<string>(StringComparer.Ordinal);
        // Correct values from all response declarations share one ordinal set, trimmed, with empty
        // ones skipped; for choices these are simpleChoice identifiers.
        foreach (var decl in Children(itemEl, "responsedeclaration"))
            foreach (var cr in Children(decl, "correctresponse"))
                foreach (var valueEl in Children(cr, "value"))
                {
                    var v = (valueEl.Value ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(v)) correctValues.Add(v);
                }

        var itemBody = Children(itemEl, "itembody").FirstOrDefault();
        // An item without itemBody yields a warning and no question, so it is also absent from any
        // generated test.
        if (itemBody is null)
        {
            result.Warnings.Add(Loc.F("core.item_has_no_itembody_skipped", q.Identifier));
            return null;
        }

        // Each search keeps only the first match; the branches below test them in a fixed
        // precedence: choice, extended text, text entry or inline choice, match, then the essay
        // fallback.
        var choiceInteraction = itemBody.Descendants().FirstOrDefault(x => Normalize(x.Name.LocalName) == "choiceinteraction");
        var extendedText = itemBody.Descendants().FirstOrDefault(x => Normalize(x.Name.LocalName) == "extendedtextinteraction");
        var textEntry = itemBody.Descendants().FirstOrDefault(x => Normalize(x.Name.LocalName) == "textentryinteraction");
        var inlineChoice = itemBody.Descendants().FirstOrDefault(x => Normalize(x.Name.LocalName) == "inlinechoiceinteraction");
        var matchInteraction = itemBody.Descendants().FirstOrDefault(x => Normalize(x.Name.LocalName) == "matchinteraction");

        if (choiceInteraction is not null)
        {
            var choices = choiceInteraction.Descendants().Where(x => Normalize(x.Name.LocalName) == "simplechoice").ToList();
            foreach (var choice in choices)
            {
                var identifier = Attr(choice, "identifier");
                q.Answers.Add(new QtiAnswer
                {
                    Identifier = identifier,
                    Html = InnerHtml(choice),
                    IsCorrect = identifier is not null && correctValues.Contains(identifier)
                });
            }

            q.Html = BodyHtmlWithoutInteraction(itemBody, choiceInteraction);
            // A missing or non-numeric maxChoices leaves 0, which falls to MultipleChoices; only
            // an explicit 1 gives SingleChoice, and maxChoices="2" gives MultipleChoices.
            var maxChoices = 0;
            int.TryParse(Attr(choiceInteraction, "maxchoices"), out maxChoices);

            // Exactly two choices whose plain text is a true/false word, such as đúng and sai,
            // make a YesNo question regardless of maxChoices.
            if (choices.Count == 2 && choices.All(c => IsTrueFalseText(InnerHtml(c))))
                q.QuestionType = (byte)QuestionType.YesNo;
            else if (maxChoices == 1)
                q.QuestionType = (byte)QuestionType.SingleChoice;
            else
                q.QuestionType = (byte)QuestionType.MultipleChoices;
        }
        else if (extendedText is not null)
        {
            q.QuestionType = (byte)QuestionType.Essay;
            q.Html = BodyHtmlWithoutInteraction(itemBody, extendedText);
        }
        else if (textEntry is not null || inlineChoice is not null)
        {
            q.QuestionType = (byte)QuestionType.FillText;
            // For fill-in-the-blank questions the interactions stay in the HTML because the blanks
            // sit inside the text. Each correct value becomes an answer; an inline choice's
            // identifier becomes that choice's text.
            q.Html = InnerHtml(itemBody);
            foreach (var cv in correctValues)
            {
                var choice = inlineChoice?.Descendants().FirstOrDefault(x => Normalize(x.Name.LocalName) == "inlinechoice" && Attr(x, "identifier") == cv);
                q.Answers.Add(new QtiAnswer { Html = choice is null ? cv : InnerHtml(choice), IsCorrect = true });
            }
        }
        else if (matchInteraction is not null)
        {
            // Matching items keep only the body text and prompt, build no answers, and add a
            // warning.
            q.QuestionType = (byte)QuestionType.Matching;
            q.Html = BodyHtmlWithoutInteraction(itemBody, matchInteraction);
            result.Warnings.Add(Loc.F("core.item_is_a_matching_type_matchinteraction", q.Identifier));
        }
        else
        {
            q.QuestionType = (byte)QuestionType.Essay; // fallback
            // The full body, interaction markup included, becomes the question text.
            q.Html = InnerHtml(itemBody);
            result.Warnings.Add(Loc.F("core.item_has_an_unsupported_interaction_type", q.Identifier));
        }

        // Rewrite media src / href inside question/answer HTML to media tokens.
        var itemDir = sourcePath is null ? string.Empty : NormalizePath(Path.GetDirectoryName(sourcePath) ?? string.Empty);
        // itemDir is the XML entry's folder, or empty for a lone file, so paths like ../img/a.png
        // resolve against it; answers are rewritten too because choices may contain images.
        q.Html = RewriteMediaRefs(q.Html, itemDir, result);
        foreach (var ans in q.Answers)
            ans.Html = RewriteMediaRefs(ans.Html, itemDir, result);

        return q;
    }

    // ---------- helpers ----------
    private static string Normalize(string localName)
    {
        // Hyphens are removed, case is folded and a leading qti is dropped, so
        // qti-choice-interaction and choiceInteraction both become choiceinteraction; the bare
        // name qti stays qti.
        var n = (localName ?? string.Empty).Replace("-", string.Empty).ToLowerInvariant();
        if (n.StartsWith("qti") && n.Length > 3) n = n.Substring(3);
        return n;
    }

    private static IEnumerable<XElement> Children(XElement el, string normalizedName) =>
        el.Elements().Where(x => Normalize(x.Name.LocalName) == normalizedName);

    /// <summary>
    /// Attributes match by normalized local name, so maxChoices and max-choices both resolve; null
    /// when absent.
    /// </summary>
    private static string? Attr(XElement el, string normalizedName) =>
        el.Attributes().FirstOrDefault(x => Normalize(x.Name.LocalName) == normalizedName)?.Value;

    // Inner XML (content of an element) WITHOUT the element's own tag.
    private static string InnerHtml(XElement el)
    {
        var sb = new StringBuilder();
        // XElement.ToString adds namespace declarations to each serialized child, which StripXmlns
        // then removes.
        foreach (var node in el.Nodes()) sb.Append(node.ToString());
        var text = sb.ToString().Trim();
        return StripXmlns(text);
    }

    private static string? StripXmlns(string? html)
    {
        if (string.IsNullOrEmpty(html)) return html;
        return Regex.Replace(html, @"\s+xmlns(:\w+)?\s*=\s*""[^""]*""", string.Empty);
    }

    // Body HTML with the interaction element replaced by its prompt (so its choices don't show in
    // question text, while the prompt's text and pictures do).
    private static string BodyHtmlWithoutInteraction(XElement body, XElement interaction)
    {
        // Works on a copy so the original itemBody, whose choices are still read afterwards, stays
        // unchanged.
        var clone = new XElement(body);
        // The element replaced is the first with the same normalized name, which is the interaction
        // found earlier by the same search.
        var found = clone.Descendants().FirstOrDefault(x => Normalize(x.Name.LocalName) == Normalize(interaction.Name.LocalName));
        // Each prompt becomes a div in the same namespace holding the prompt's nodes; with no
        // prompt the interaction is simply removed.
        found?.ReplaceWith(Children(found, "prompt").Select(p => new XElement(p.Name.Namespace + "div", p.Nodes())).ToList());
        return InnerHtml(clone);
    }

    private static bool IsTrueFalseText(string html)
    {
        // Tags are stripped and case folded, so <b>True</b> counts; only outer whitespace is
        // trimmed.
        var text = StripTags(html).Trim().ToLowerInvariant();
        return text is "true" or "false" or "đúng" or "sai" or "yes" or "no";
    }

    private static string StripTags(string html) => Regex.Replace(html ?? string.Empty, "<.*?>", string.Empty);

    private static string? RewriteMediaRefs(string? html, string? itemDir, QtiParseResult result)
    {
        if (string.IsNullOrEmpty(html)) return html;
        // Only double-quoted src, href or data attributes are matched, in any case; single-quoted
        // ones pass through.
        return Regex.Replace(html, @"(src|href|data)\s*=\s*""([^""]+)""", m =>
        {
            var attr = m.Groups[1].Value;
            var val = m.Groups[2].Value;
            // Absolute http(s) links, data URIs, in-page anchors and already tokenized values are
            // left alone.
            if (val.StartsWith("http", StringComparison.OrdinalIgnoreCase) || val.StartsWith("data:") ||
                val.StartsWith("#") || val.StartsWith(MediaTokenPrefix, StringComparison.OrdinalIgnoreCase))
                return m.Value;

            // Lookup order: path relative to the item's folder, then the value as a package-root
            // path, then the first media key with the same file name in any folder. For example,
            // an item in items/ with ../images/a.png resolves to images/a.png.
            var resolved = ResolveRelative(itemDir, val);
            var key = NormalizePath(val);
            string? found = null;
            if (result.MediaFiles.ContainsKey(resolved)) found = resolved;
            else if (result.MediaFiles.ContainsKey(key)) found = key;
            else found = result.MediaFiles.Keys.FirstOrDefault(k => string.Equals(Path.GetFileName(k), Path.GetFileName(val), StringComparison.OrdinalIgnoreCase));

            if (found is not null)
                return $"{attr}=\"{MediaTokenPrefix}{found}\"";

            // Each unresolved occurrence adds its own warning and keeps its original value.
            result.Warnings.Add(Loc.F("core.resource_not_found_in_the_qti", val));
            return m.Value;
        }, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Backslashes become slashes and leading slashes are dropped, so \img\a.png and /img/a.png
    /// both give img/a.png.
    /// </summary>
    private static string NormalizePath(string? path) => (path ?? string.Empty).Replace("\\", "/").TrimStart('/');

    private static string ResolveRelative(string? baseDir, string rel)
    {
        rel = NormalizePath(rel);
        if (string.IsNullOrEmpty(baseDir)) return rel;
        // . is skipped and .. drops the last part, or nothing once at the root: base items/q1 with
        // ../../../x.png gives x.png.
        var parts = new List<string>(baseDir.Split('/', StringSplitOptions.RemoveEmptyEntries));
        foreach (var seg in rel.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (seg == ".") continue;
            if (seg == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else parts.Add(seg);
        }
        return string.Join("/", parts);
    }

    /// <summary>
    /// Score keeps its default of 1 because ParseItem never sets it; QuestionType holds a
    /// QuestionType enum value as a byte.
    /// </summary>
    public sealed class QtiQuestion
    {
        public string? Identifier { get; set; }
        public byte QuestionType { get; set; }
        public string? Title { get; set; }
        public string? Html { get; set; }
        public double Score { get; set; } = 1;
        public List<QtiAnswer> Answers { get; set; } = new();
    }

    public sealed class QtiAnswer
    {
        public string? Identifier { get; set; }
        public string? Html { get; set; }
        public bool IsCorrect { get; set; }
    }

    public sealed class QtiTestRef
    {
        public string? Identifier { get; set; }
        public string? SectionTitle { get; set; }
    }

    public sealed class QtiTest
    {
        public string? Identifier { get; set; }
        public string? Title { get; set; }
        public double Duration { get; set; } // minutes, 0 = unset
        public List<QtiTestRef> ItemRefs { get; set; } = new();
    }

    public sealed class QtiParseResult
    {
        public string? Version { get; set; }
        public QtiTest? Test { get; set; }
        public List<QtiQuestion> Questions { get; set; } = new();
        /// <summary>
        /// Keys are normalized archive paths compared case-insensitively; token values in rewritten
        /// HTML are these keys.
        /// </summary>
        public Dictionary<string, byte[]> MediaFiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Warnings { get; set; } = new();
    }
}
