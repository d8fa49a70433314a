/*
 * Builds the pieces for turning a Word document into question data and HTML: Open XML for a
 * six-column output table with bold header cells, compiled regexes that spot parts, Roman-numbered
 * sections, questions, group and block tags, option letters, answer keys and lead-in markers, and
 * small mutable records for options, questions, parts and tokens. The nested Impl keeps
 * per-document state (main part, XSL transform, asset folder and prefix, numbering resolver, image
 * counter) and renders the body to HTML in document order, recursing into table cells.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Shared;

namespace PelbeTec.Server.Core.WordImport;

public static partial class FossWordConverter
{
// Bảng FOSS: rộng 100%, viền đơn. Cell margin trái/phải 108 dxa, trên/dưới 0
    static TableProperties BuildTableProps() => new(
        new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" },
        new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4, Color = "auto" },
            new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "auto" },
            new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "auto" },
            new RightBorder { Val = BorderValues.Single, Size = 4, Color = "auto" },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "auto" },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "auto" }),
        new TableCellMarginDefault(
            new TopMargin { Type = TableWidthUnitValues.Dxa, Width = "0" },
            new TableCellLeftMargin { Type = TableWidthValues.Dxa, Width = 108 },
            new BottomMargin { Type = TableWidthUnitValues.Dxa, Width = "0" },
            new TableCellRightMargin { Type = TableWidthValues.Dxa, Width = 108 }));

    /// <summary>
    /// The six widths are in twentieths of a point and sum to 10600; each one matches the width
    /// passed to BoldTextCell for the same header column, so the two lists must change together.
    /// </summary>
    static TableGrid BuildGrid() => new(new[] { 600, 900, 6000, 1200, 1000, 900 }
        .Select(w => new GridColumn { Width = w.ToString() }));

    /// <summary>
    /// Each header width equals the matching BuildGrid column; only the first label is a literal,
    /// the other five come from Loc.T.
    /// </summary>
    static TableRow HeaderRow() => new(
        BoldTextCell("STT", 600), BoldTextCell(Loc.T("common.code_2"), 900),
        BoldTextCell(Loc.T("core.content"), 6000),
        BoldTextCell(Loc.T("common.answer"), 1200), BoldTextCell(Loc.T("core.type"), 1000), BoldTextCell(Loc.T("common.fixed"), 900));

    /// <summary>
    /// The fields set from WordKeywords reuse the shared patterns; the others are defined locally.
    /// </summary>
    private static readonly Regex RePart = PelbeTec.ExamKeywords.WordKeywords.PartHeading;
    /// <summary>
    /// Matches one to four of I, V, X, then a dot, whitespace and a letter (the À-ỹ range takes
    /// Vietnamese letters): "II. Tự luận" matches, "II.5" does not, and IgnoreCase lets "ii. a"
    /// match too.
    /// </summary>
    private static readonly Regex ReSection = new(@"^\s*([IVX]{1,4})\.\s+[A-Za-zÀ-ỹ]", RegexOptions.IgnoreCase);
    private static readonly Regex ReQ = PelbeTec.ExamKeywords.WordKeywords.QuestionStart;
    /// <summary>
    /// Group 1 is the tag text without angle brackets: "&lt;g1#2&gt; text" gives "g1#2", and
    /// "&lt;#g&gt;" gives "#g".
    /// </summary>
    private static readonly Regex ReGroupMark = new(@"^\s*<(#?g[0-9a-z]*(?:#[0-9]+)?)>\s*", RegexOptions.IgnoreCase);
    private static readonly Regex RePrMark = new(@"^\s*<(pr|mpr|dvt)>\s*", RegexOptions.IgnoreCase);
    private static readonly Regex RePrEnd = new(@"^\s*</(pr|mpr|dvt)>\s*", RegexOptions.IgnoreCase);
    /// <summary>
    /// ReMcLead works only at line start and ReMcAny anywhere; ReMcStrip also matches the escaped
    /// form "&amp;lt;mc1&amp;gt;", so it still removes the tag once text is HTML-encoded.
    /// </summary>
    private static readonly Regex ReMcLead = new(@"^\s*<mc\d*>\s*", RegexOptions.IgnoreCase);
    private static readonly Regex ReMcAny = new(@"<mc\d*>", RegexOptions.IgnoreCase);
    private static readonly Regex ReMcStrip = new(@"(?:<|&lt;)mc\d*(?:>|&gt;)", RegexOptions.IgnoreCase);
    private static readonly Regex ReShortKey = PelbeTec.ExamKeywords.WordKeywords.AnswerKey;
    private static readonly Regex ReSolution = PelbeTec.ExamKeywords.WordKeywords.SolutionLine;
    /// <summary>
    /// The lookbehind needs line start, whitespace or □ before the letter, so "DNA." gives no A; in
    /// "A. x #B. y" group 1 is "" then "#", group 2 is "A" then "B".
    /// </summary>
    private static readonly Regex ReOptMarker = new(@"(?<=^|\s|□)(#?)([A-D])\.");
    private static readonly Regex ReMcqAnswerLine = PelbeTec.ExamKeywords.WordKeywords.McqAnswerLine;
    /// <summary>
    /// Only one of groups 2 and 3 is set: group 2 for the lowercase "a)" form, group 3 for the
    /// uppercase "A." form.
    /// </summary>
    private static readonly Regex ReTfMarker = new(@"(?<=^|\s|□)(#?)(?:([a-d])\)|([A-D])\.)");
    private static readonly Regex ReTfAnswerLine = PelbeTec.ExamKeywords.WordKeywords.TfAnswerLine;
    private static readonly Regex ReTfVerdict = PelbeTec.ExamKeywords.WordKeywords.TfVerdict;
    /// <summary>
    /// The \b keeps "&lt;pre" and "&lt;tbody" from matching, while "&lt;/p", "&lt; br" and "&lt;td"
    /// do.
    /// </summary>
    private static readonly Regex ReBlockBreak = new(@"<\s*/?\s*(?:br|p|div|li|tr|td|table)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// The backreference and lazy .*? take from an opening math, script or style tag to the first
    /// closing tag of the same name, across newlines because of Singleline.
    /// </summary>
    private static readonly Regex ReRawBlock = new(
        @"<(math|script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
// ≥3 từ liên tiếp, mỗi từ ≥2 chữ cái.
    private static readonly Regex ReProseRun = new(@"\p{L}{2,}\s+\p{L}{2,}\s+\p{L}{2,}");
    /// <summary>
    /// Case-sensitive, so only one uppercase letter from A to M matches.
    /// </summary>
    private static readonly Regex ReKeyLetter = new(@"[A-M]");
    /// <summary>
    /// "A: 0.5" captures "A" and "0.5"; IgnoreCase also lets "b.1" match with "b" and "1".
    /// </summary>
    private static readonly Regex ReEssayKey = new(@"([A-M])\s*[:.]\s*([\d.]+)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Consumes leading tags or bracketed chunks, a question word from the shared pattern, an
    /// optional number abbreviation such as "No." or "n°", the digits, and one separator, which may
    /// be the full-width colon.
    /// </summary>
    private static readonly Regex ReLeadMarker = new(@"^\s*(?:(?:<[^>]*>|\[[^\]]*\])\s*)*"
        + PelbeTec.ExamKeywords.WordKeywords.QuestionWordsPattern
        + @"(?:\s*(?:n\s*[°º˚]|n\.\s*[°º˚]?|nr\.?|no\.?|nomor|n[uú]m(?:ero|\.)?)\s*)?\s*\d+\s*[:：.\)]?\s*", RegexOptions.IgnoreCase);
    private static readonly Regex ReLeadTag = new(@"^\s*(?:<[^>]*>\s*)+");
    /// <summary>
    /// With RegexOptions.None, "A." and "a)" match but "a." and "A)" do not.
    /// </summary>
    private static readonly Regex ReLeadOptLetter = new(@"^\s*#?(?:[A-D]\.|[a-d]\))", RegexOptions.None);

    /// <summary>
    /// The width is in dxa, and the text sits in a single bold run in one paragraph.
    /// </summary>
    internal static TableCell BoldTextCell(string s, int w) => new(
        new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = w.ToString() }),
        new Paragraph(new Run(new RunProperties(new Bold()), new Text(s))));

    sealed class Opt { public char Letter; public string Html = ""; public bool U, B, Red, Correct, Fixed; }
    /// <summary>
    /// A new question starts as SINGLE_CHOICE with empty strings and lists, so code that reads it
    /// needs no null checks.
    /// </summary>
    sealed class Q
    {
        public string No = "", StemHtml = "", Answer = "", AnswerKey = "", Note = "";
        public string Type = "SINGLE_CHOICE";
        public List<Opt> Opts = new();
        public List<Q> Children = new();
        public List<OpenXmlElement> Src = new();
        public bool MaybeMatch, MixChildren;
    }
    sealed class Part
    {
        public string Title = "";
        public bool Named;
        public Mode PMode;
        public bool Fixed;
        public List<Q> Qs = new();
        public List<OpenXmlElement> TitleSrc = new();
    }

    /// <summary>
    /// Raw starts as □, the same character that ReOptMarker and ReTfMarker accept before an option
    /// letter.
    /// </summary>
    sealed class Tok
    {
        public string Raw = "□", Html = "";
        public bool Atomic = false;
        public bool U, B, Red;
        public byte Vert;
    }

    sealed partial class Impl
    {
        readonly MainDocumentPart _main;
        readonly System.Xml.Xsl.XslCompiledTransform _xsl;
        readonly string _assetDir; readonly string _assetPrefix;
        readonly NumberingResolver _numbering;
        int _imgN;
        double _lineWidthPt;
        Paragraph? _curPara;
        const int MinStemChars = 20;
        const int MaxBareOptionChars = 40;
        const string NsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
        const string NsWpg = "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup";
        const string NsWps = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape";
        const string NsWpDr = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessing";
        const string NsW = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// 914400 EMU per inch divided by 96 pixels per inch gives 9525.
        /// </summary>
        const double Emu = 9525d; // EMU per pixel @96dpi
        const float Scale = 2f;
        readonly WebSite.MtefToMathML _mtef = new();
        int _defaultTabTwip = -1;
        int _defHalfPt = -1;

        /// <summary>
        /// Trailing slashes are trimmed from the prefix, so "assets/" and "assets" give the same
        /// value; the XSL and the numbering resolver are built once for each instance.
        /// </summary>
        public Impl(MainDocumentPart main, string assetDir, string assetPrefix)
        { _main = main; _assetDir = assetDir; _assetPrefix = assetPrefix.TrimEnd('/'); _xsl = LoadXsl(); _numbering = new NumberingResolver(main); }

        // ---- HTML TRUNG THỰC (đúng thứ tự tài liệu, mọi bảng) ----
        public string RenderBodyFaithful(WordprocessingDocument doc)
        {
            var sb = new System.Text.StringBuilder();
            // Only the top-level body children are walked, in order; the null-forgiving operators
            // throw if the document has no main part, document or body.
            foreach (var el in doc.MainDocumentPart!.Document!.Body!.ChildElements) FaithfulBlock(sb, el, 0);
            return sb.ToString();
        }
        /// <summary>
        /// Only paragraphs and tables produce output; any other element, such as section
        /// properties, adds nothing.
        /// </summary>
        void FaithfulBlock(System.Text.StringBuilder o, OpenXmlElement el, int depth)
        {
            // Content nested more than 64 levels deep is dropped without output.
            if (depth > 64) return;  // chặn bảng lồng quá sâu
            if (el is Paragraph p)
            {
                var align = p.ParagraphProperties?.Justification?.Val?.Value;
                // Only center, right and both become a style; left or no justification adds no
                // attribute.
                string st = align == JustificationValues.Center ? " style=\"text-align:center\"" :
                            align == JustificationValues.Right ? " style=\"text-align:right\"" :
                            align == JustificationValues.Both ? " style=\"text-align:justify\"" : "";
                var sb = new System.Text.StringBuilder();
                FaithfulInlines(sb, p);
                // Tabs are trimmed from the end of the inline HTML before the empty check, so a
                // paragraph holding only tabs is also written as &nbsp;.
                string inner = TrimTrailingTabs(sb.ToString());
                // An empty paragraph is written as &nbsp; because an empty p collapses in HTML and
                // the vertical gap from Word would be lost.
                o.Append("<p").Append(st).Append('>')
                 .Append(inner.Length == 0 ? "&nbsp;" : inner).Append("</p>");
            }
            else if (el is Table t)
            {
                o.Append("<table style=\"border-collapse:collapse\">");
                // Elements<T> reads direct children only, so rows and cells are taken just from
                // the table's own child list.
                foreach (var tr in t.Elements<TableRow>())
                {
                    o.Append("<tr>");
                    foreach (var tc in tr.Elements<TableCell>())
                    {
                        // Each cell's children go back through FaithfulBlock at depth + 1, so
                        // nested tables count toward the depth limit.
                        o.Append("<td").Append(CellStyle(t, tc)).Append(CellSpan(tc)).Append('>');
                        foreach (var c in tc.ChildElements) FaithfulBlock(o, c, depth + 1);
                        o.Append("</td>");
                    }
                    o.Append("</tr>");
                }
                o.Append("</table>");
            }
        }
        // borders có thể đến từ styleId liên kết (TableGrid→TableNormal), không chỉ bảng trực tiếp.
        TableBorders? StyleBorders(string? styleId)
        {
            // Follows BasedOn up to 10 styles and returns the first table borders found; a
            // TableGrid style without borders based on TableNormal with borders yields
            // TableNormal's, and a cycle in BasedOn ends at the guard.
            for (int guard = 0; !string.IsNullOrEmpty(styleId) && guard++ < 10; )
            {
                var st = _main.StyleDefinitionsPart?.Styles?.Elements<Style>()
                    .FirstOrDefault(s => s.StyleId?.Value == styleId);
                // An unknown style id ends the search with null instead of going on to another
                // style.
                if (st == null) return null;
                var b = st.StyleTableProperties?.TableBorders;
                if (b != null) return b;
                styleId = st.BasedOn?.Val?.Value;
            }
            return null;
        }
        /// <summary>
        /// A gridSpan of 2 gives ` colspan="2"`, with a leading space so it joins the td tag; a
        /// span of 1 or none gives an empty string.
        /// </summary>
        static string CellSpan(TableCell cell)
        {
            var gs = cell.TableCellProperties?.GridSpan?.Val?.Value;
            return gs is > 1 ? $" colspan=\"{gs}\"" : "";
        }
    }
}
