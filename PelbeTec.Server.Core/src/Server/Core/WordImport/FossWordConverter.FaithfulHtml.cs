/*
 * Renders Word body content into HTML that follows the source layout, and decides which tables
 * only lay out question text or answer options. FaithfulInlines walks a paragraph's children and
 * resets the running x-position `_lineWidthPt` and the current paragraph `_curPara`. FaithfulRun
 * then advances that position by measured text width, and TabSpan reads it to reach the next tab
 * stop, so TabSpan depends on FaithfulInlines having started the paragraph. CellStyle builds
 * per-cell border, alignment and shading CSS. Flatten, IsUnlabeledOptionTable and
 * BuildOptionsFromCells turn layout tables into plain paragraphs or into options A to E.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using M = DocumentFormat.OpenXml.Math;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using V = DocumentFormat.OpenXml.Vml;

namespace PelbeTec.Server.Core.WordImport;

public static partial class FossWordConverter
{
    private sealed partial class Impl
    {
        /// <summary>
        /// Returns a complete ` style="..."` attribute with a leading space, ready to append right
        /// after a tag name. For each edge the cell's own border is used first, then the table's,
        /// then the table style's.
        /// </summary>
        private string CellStyle(Table t, W.TableCell cell)
        {
            // Takes the first of h and i whose value is set and is neither None nor Nil, else
            // "none". Size is in eighths of a point and defaults to 4; for example Size 12 gives
            // "1.5pt", and anything under 0.5pt is raised to 0.5pt.
            string Edge(BorderType? h, BorderType? i)
            {
                var b = h is { Val: not null } && h.Val != BorderValues.None && h.Val != BorderValues.Nil ? h
                    : (i is { Val: not null } && i.Val != BorderValues.None && i.Val != BorderValues.Nil ? i : null);
                if (b == null) return "none";
                double pt = (b.Size?.Value ?? 4u) / 8.0;
                if (pt < 0.5) pt = 0.5;
                // Color: prefer the border's declared color, else black.
                string? bc = b.Color?.Value;
                if (string.IsNullOrEmpty(bc) || bc == "auto" || !IsHexColor(bc)) bc = "000000";
                // Only double, dotted and dashed are mapped; every other border style is drawn
                // solid.
                string kw = b.Val == BorderValues.Double ? "double"
                    : b.Val == BorderValues.Dotted ? "dotted"
                    : b.Val == BorderValues.Dashed ? "dashed" : "solid";
                return $"{pt.ToString(CultureInfo.InvariantCulture)}pt {kw} #{bc}";
            }
            var cp = cell.TableCellProperties;
            var tp = t.GetFirstChild<TableProperties>();
            // Edges declared by the parent table; a border the cell omits falls
            // back to these instead of drawing none.
            var tb = tp?.TableBorders
                // Fall back to the table style’s TableBorders to pick up its borders.
                ?? StyleBorders(tp?.TableStyle?.Val?.Value);
            // `cb` is null when the cell declares no borders, so every edge then comes from the
            // table.
            var cb = cp?.TableCellBorders;
            var s = new StringBuilder(" style=\"");
            // The `??` tests only whether the outer border element exists. A declared outer border
            // of none therefore yields "none" and the inside border is not consulted.
            s.Append("border-top:").Append(Edge(cb?.TopBorder, (BorderType?)tb?.TopBorder ?? tb?.InsideHorizontalBorder)).Append(';');
            s.Append("border-left:").Append(Edge(cb?.LeftBorder, (BorderType?)tb?.LeftBorder ?? tb?.InsideVerticalBorder)).Append(';');
            s.Append("border-bottom:").Append(Edge(cb?.BottomBorder, (BorderType?)tb?.BottomBorder ?? tb?.InsideHorizontalBorder)).Append(';');
            s.Append("border-right:").Append(Edge(cb?.RightBorder, (BorderType?)tb?.RightBorder ?? tb?.InsideVerticalBorder)).Append(';');
            var va = cp?.TableCellVerticalAlignment?.Val;
            // Vertical alignment defaults to top when it is unset or has any value other than
            // center or bottom.
            if (va != null && va == TableVerticalAlignmentValues.Center) s.Append("vertical-align:middle;");
            else if (va != null && va == TableVerticalAlignmentValues.Bottom) s.Append("vertical-align:bottom;");
            else s.Append("vertical-align:top;");
            var sh = cp?.Shading?.Fill?.Value;
            // A fill is emitted only when it is a bare hex value; "auto" and non-hex fills leave
            // the cell without a background.
            if (!string.IsNullOrEmpty(sh) && sh != "auto" && IsHexColor(sh)) s.Append("background-color:#").Append(sh).Append(';');
            s.Append("padding:2pt 4pt;\"");
            return s.ToString();
        }

        // A Word color value in hexadecimal RGB form (e.g. "FF0000").
        private static bool IsHexColor(string s)
            => s.Length > 0 && s.All(Uri.IsHexDigit);

        // Absorbs the trailing whitespace, tab spans and &nbsp;/&emsp; entities
        // a line carries at its end.
        private static string TrimTrailingTabs(string html)
        {
            // Each pass removes one trailing layer and restarts, so interleaved layers all go. For
            // example "x&nbsp; <span ...></span>" loses the span, then the space, then the entity,
            // leaving "x". The regex matches exactly the filler span that TabSpan emits.
            if (string.IsNullOrEmpty(html)) return html;
            var s = html;
            while (true)
            {
                var t = s.TrimEnd();
                if (t.Length != s.Length) { s = t; continue; }
                var m = Regex.Match(s, $"<span style=\"display:inline-block;width:[0-9.]+pt\"></span>\\s*$");
                if (m.Success) { s = s.Substring(0, m.Index); continue; }
                if (s.EndsWith("&nbsp;")) { s = s.Substring(0, s.Length - 6); continue; }
                if (s.EndsWith("&emsp;")) { s = s.Substring(0, s.Length - 6); continue; }
                break;
            }
            return s;
        }

        // Default tab-stop width in twips from the DocumentSettingsPart (word/settings.xml
        // ::defaultTabStop), 720 when absent or unreadable.
        private int DefaultTabTwip
        {
            get
            {
                // Any non-negative cached value counts as already loaded, so settings are read at
                // most once per instance.
                if (_defaultTabTwip >= 0) return _defaultTabTwip;
                try
                {
                    var v = _main.DocumentSettingsPart?.Settings?.GetFirstChild<W.DefaultTabStop>()?.Val?.Value;
                    // A missing, zero or negative setting gives 720 twips, which is 36pt.
                    _defaultTabTwip = (v != null && v.Value > 0) ? v.Value : 720;
                }
                catch { _defaultTabTwip = 720; }
                return _defaultTabTwip;
            }
        }

        // Effective font size (pt) for a run, used to measure tab-stop widths.
        private static double FontSizePt(W.Run run)
        {
            // Only the run's direct size is read, not style inheritance. A value of 24 half-points
            // gives 12pt, and a missing or unparsable value gives 13pt.
            var fs = run?.RunProperties?.FontSize?.Val?.Value;  // half-points
            return (fs != null && double.TryParse(fs, NumberStyles.Any, CultureInfo.InvariantCulture, out var hp) && hp > 0)
                ? hp / 2.0 : 13.0;
        }

        /// <summary>
        /// Only the run's direct ASCII font is used; without one, widths are measured in Times New
        /// Roman.
        /// </summary>
        private static string FontName(W.Run run)
            => run?.RunProperties?.RunFonts?.Ascii?.Value ?? "Times New Roman";

        // Width (pt) of a text chunk under the run's effective font; falls back
        // to 6pt per character when it cannot be measured.
        private static double MeasureTextPt(string text, W.Run run)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            try
            {
                var pt = FontSizePt(run);
                // An unknown family falls back to the default typeface. Any exception in measuring
                // drops to the 6pt-per-character estimate below.
                using var font = new SkiaSharp.SKFont(
                    SkiaSharp.SKTypeface.FromFamilyName(FontName(run)) ?? SkiaSharp.SKTypeface.Default, (float)pt);
                return SkiaCompat.MeasureText(font, text);
            }
            catch
            {
                return text.Length * 6.0;
            }
        }

        // A tab renders as an inline-block filler span reaching the next tab stop.
        private string TabSpan(W.Run run)
        {
            // Stops are taken in element order, and the first one lying beyond the current x (with
            // a 0.01pt tolerance) is the target. With x = 50pt and stops at 1440 and 2880 twips
            // (72pt and 144pt), the target is 72pt.
            double targetPt = 0;
            var tabs = _curPara?.ParagraphProperties?.Tabs;
            if (tabs != null)
            {
                foreach (var ts in tabs.Elements<TabStop>())
                {
                    var pos = (ts.Position?.Value ?? 0) / 20.0;   // twips → pt
                    if (pos > _lineWidthPt + 0.01) { targetPt = pos; break; }
                }
            }
            if (targetPt <= 0)
            {
                // No explicit stop after the cursor: advance to the next default
                // tab stop of the document.
                double interval = DefaultTabTwip / 20.0;   // twips → pt
                if (interval <= 0) interval = 0.5 * 72.0;   // absolute fallback (0.5 inch)
                // This gives the next default stop strictly beyond x. With a 36pt interval, x = 50
                // gives floor(1.39)+1 = 2, so 72pt; x = 72 gives 108pt, so a tab sitting exactly
                // on a stop still advances.
                targetPt = (Math.Floor(_lineWidthPt / interval) + 1) * interval;
            }
            double width = targetPt - _lineWidthPt;
            // The span is at least 1pt wide, but the cursor still moves only to targetPt.
            if (width < 1) width = 1;
            _lineWidthPt = targetPt;
            // This exact markup is what TrimTrailingTabs strips, so the two formats must change
            // together.
            return $"<span style=\"display:inline-block;width:{width.ToString("0.##", CultureInfo.InvariantCulture)}pt\"></span>";
        }

        /// <summary>
        /// Only runs, OMML math and hyperlink, smartTag and ins containers produce output; every
        /// other child, such as deleted text, is skipped. Recursing into a container does not reset
        /// the x-position, because the container is not a Paragraph.
        /// </summary>
        private void FaithfulInlines(StringBuilder o, OpenXmlElement parent)
        {
            // A fresh paragraph resets the running x-position for tab-stop resolution.
            if (parent is Paragraph pp) { _lineWidthPt = 0; _curPara = pp; }
            foreach (var el in parent.ChildElements)
            {
                if (el is Run run)
                {
                    FaithfulRun(o, run);
                    continue;
                }
                if (el.NamespaceUri == MathNs && (el.LocalName == "oMath" || el.LocalName == "oMathPara"))
                {
                    o.Append(Omml(el));               // m:oMath / m:oMathPara
                    // Math width is estimated at 6pt per character of its inner text, since OMML
                    // is not measured.
                    _lineWidthPt += el.InnerText.Length * 6.0;
                    continue;
                }
                if (el.LocalName == "hyperlink" || el.LocalName == "smartTag" || el.LocalName == "ins")
                {                                     // containers → recurse
                    FaithfulInlines(o, el);
                }
            }
        }

        /// <summary>
        /// Tags open in the order bold, italic, underline, then sup or sub, and `post` is built in
        /// reverse. For example, a bold italic run gives `&lt;b&gt;&lt;i&gt;x&lt;/i&gt;&lt;/b&gt;`,
        /// which nests correctly.
        /// </summary>
        private void FaithfulRun(StringBuilder o, W.Run run)
        {
            var rp = run.RunProperties;
            // A bold or italic element with no value means on; an explicit false turns it off.
            bool b = rp?.Bold != null && (rp.Bold.Val == null || rp.Bold.Val.Value);
            bool u = rp?.Underline != null && (rp.Underline.Val == null
                || rp.Underline.Val.Value != UnderlineValues.None);
            bool i = rp?.Italic != null && (rp.Italic.Val == null || rp.Italic.Val.Value);

            var va = rp?.GetFirstChild<VerticalTextAlignment>()?.Val?.Value;
            string pre = "", post = "";
            if (b) { pre += "<b>"; post = "</b>" + post; }
            if (i) { pre += "<i>"; post = "</i>" + post; }
            if (u) { pre += "<u>"; post = "</u>" + post; }
            if (va == VerticalPositionValues.Superscript) { pre += "<sup>"; post = "</sup>" + post; }
            else if (va == VerticalPositionValues.Subscript) { pre += "<sub>"; post = "</sub>" + post; }

            var content = new StringBuilder();
            foreach (var el in run.ChildElements)
            {
                switch (el)
                {
                    case Text t:
                        // Text is HTML-escaped for output, while the width is measured on the raw
                        // text.
                        content.Append(Esc(t.Text));
                        _lineWidthPt += MeasureTextPt(t.Text, run);
                        break;
                    case Break:
                        content.Append("<br>");
                        break;
                    case TabChar:
                        content.Append(TabSpan(run));
                        break;
                    // The first blip's relationship id selects the image. If Img returns nothing,
                    // the drawing is rendered itself, and only an anchored result that starts with
                    // `<img` is wrapped in a centered block.
                    case W.Drawing d:                  // w:drawing / a:blip → image
                    {
                        var (w, h) = DrawingPx(d);
                        var imageHtml = Img(d.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value, w, h);
                        // no image from the blip → render the drawing itself
                        if (imageHtml.Length == 0) imageHtml = RenderDrawing(d);
                        // wp:anchor → image gets its own centered block
                        if (imageHtml.StartsWith("<img") && d.Descendants<DW.Anchor>().Any())
                            imageHtml = "<div style=\"text-align:center;margin:10px 0\">" + imageHtml + "</div>";
                        content.Append(imageHtml);
                        break;
                    }
                    case W.Picture p:                  // w:pict / v:imagedata → inline image
                        {
                            var (w, h) = VmlPx(p);
                            content.Append(Img(p.Descendants<V.ImageData>().FirstOrDefault()?.RelationshipId?.Value, w, h));
                            break;
                        }
                    case W.EmbeddedObject ole:         // w:object
                        content.Append(OleMath(ole));
                        break;
                    case AlternateContent ac:          // mc:AlternateContent
                        content.Append(ImgFromAlt(ac));
                        break;
                }
            }
            // A run that produced no content emits no formatting tags at all.
            if (content.Length > 0)
                o.Append(pre).Append(content).Append(post);
        }

        private static bool IsOptionLayoutTable(Table tbl)
        {
            // A <w:tbl> descendant excludes the table.
            if (tbl.Descendants<Table>().Any()) return false;
            // Collects the distinct option letters found by either marker pattern across all
            // cells, upper-cased. For example, markers A and B give true, while B and C alone give
            // false because A is required.
            var labels = new HashSet<char>();
            foreach (var cell in tbl.Descendants<W.TableCell>())
            {
                var cellTxt = cell.InnerText;
                foreach (Match m in ReOptMarker.Matches(cellTxt))
                    labels.Add(char.ToUpperInvariant(m.Groups[2].Value[0]));
                foreach (Match m in ReTfMarker.Matches(cellTxt))
                {
                    var x = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                    if (x.Length > 0) labels.Add(char.ToUpperInvariant(x[0]));
                }
            }
            return labels.Count >= 2 && labels.Contains('A');
        }

        // Unwraps option and question layout tables into their paragraphs.
        private static IEnumerable<OpenXmlElement> Flatten(IEnumerable<OpenXmlElement> els)
        {
            // The option test runs before the question test. An unwrapped table yields all of its
            // descendant paragraphs in document order, dropping the cell structure; every other
            // element passes through unchanged.
            foreach (var el in els)
                if (el is Table t && IsOptionLayoutTable(t))
                    foreach (var para in t.Descendants<Paragraph>()) yield return para;
                else if (el is Table tq && IsQuestionLayoutTable(tq))
                    foreach (var para in tq.Descendants<Paragraph>()) yield return para;
                else yield return el;
        }

        // A table whose paragraph holds a question stem of sufficient length.
        private static bool IsQuestionLayoutTable(Table t)
        {
            // Nested tables exclude the layout.
            if (t.Descendants<Table>().Any()) return false;
            foreach (var para in t.Descendants<Paragraph>())
            {
                // Leading box characters, spaces, tabs and ideographic spaces are removed before
                // matching. The text after the ReQ match must be at least MinStemChars long, and
                // one qualifying paragraph is enough.
                var ix = (para.InnerText ?? "").Trim().TrimStart('□', ' ', '\t', '　');
                var m = ReQ.Match(ix);
                if (m.Success && ix.Length - m.Length >= MinStemChars) return true;
            }
            return false;
        }

        // Options without labels sit one per cell (2–5 cells): each cell holds
        // either a drawing, object or formula alone, or one short line of text.
        private static bool IsUnlabeledOptionTable(Table tbl)
        {
            if (tbl.Descendants<Table>().Any()) return false;
            // Cells are counted across the whole table, not per row, so two rows of three cells
            // (six cells) fail the limit.
            var cells = tbl.Descendants<W.TableCell>().ToList();
            if (cells.Count < 2 || cells.Count > 5) return false;
            foreach (var cell in cells)
            {
                // A cell holding any object, drawing or math must have no text after cleaning and
                // trimming. A text-only cell needs 1 to MaxBareOptionChars characters.
                int media = cell.Descendants<W.EmbeddedObject>().Count() + cell.Descendants<W.Drawing>().Count()
                    + cell.Descendants<M.OfficeMath>().Count();
                var txt = Clean(cell.InnerText).Trim();
                if (media > 0)
                {
                    if (txt.Length > 0) return false;
                    continue;
                }
                if (txt.Length == 0 || txt.Length > MaxBareOptionChars) return false;
                // Only direct-child paragraphs are counted, and more than one non-blank paragraph
                // rejects the table.
                if (cell.Elements<Paragraph>().Count(p => p.InnerText.Trim().Length > 0) > 1) return false;
            }
            return true;
        }

        private void BuildOptionsFromCells(Q q, Table tbl)
        {
            // Options are appended to q.Opts without clearing, and the letters always start at A
            // in document cell order.
            char letter = 'A';
            foreach (var cell in tbl.Descendants<W.TableCell>())
            {
                // Only the first five cells become options A to E; any further cell is dropped.
                if (letter > 'E') break;
                q.Opts.Add(new Opt { Letter = letter, Html = CellHtml(cell) });
                letter++;
            }
        }
    }
}
