/*
 * Draws DrawingML shape details onto a SkiaSharp canvas (arrowheads, textbox text, colours, dash
 * patterns) and turns the exam's Word question table into an ImportTest. FindQuestionTable chooses
 * the table, and ParseTable then walks its rows after the header, keeping the current part, group
 * parent and true/false question open across rows. Each row's type cell sends it to
 * BuildTableQuestion, BuildMatching or AddYesNoStatement. DefaultSizeEmu caches the document's
 * default font size in _defHalfPt, and DrawTextbox uses that value for runs with no size of their
 * own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.ExamKeywords;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared.Exam;
using SkiaSharp;

namespace PelbeTec.Server.Core.WordImport;

public static partial class FossWordConverter
{
    sealed partial class Impl
    {
        void DrawArrows(SKCanvas canvas, OpenXmlElement? ln, string prst, SKRect r, SKPaint stroke)
        {
            // Arrowheads apply only to the two line presets; other shapes return with nothing
            // drawn.
            if (ln == null || !(prst is "line" or "straightConnector1")) return;
            var head = Kid(ln, "headEnd", NsA);
            var tail = Kid(ln, "tailEnd", NsA);
            // The arrow size grows with the stroke width but never drops below 30000 canvas units,
            // so thin lines still get a visible head.
            var size = Math.Max(stroke.StrokeWidth * 3.5f, 30000f);
            // A head end is drawn at the top-left corner of the bounds, pointing away from the
            // bottom-right; a tail end is drawn the other way. A type of "none" or no type at all
            // means no arrowhead.
            if (head != null && At(head, "type") is not (null or "none"))
                Arrow(canvas, new SKPoint(r.Right, r.Bottom), new SKPoint(r.Left, r.Top), size, stroke.Color);
            if (tail != null && At(tail, "type") is not (null or "none"))
                Arrow(canvas, new SKPoint(r.Left, r.Top), new SKPoint(r.Right, r.Bottom), size, stroke.Color);
        }

        static void Arrow(SKCanvas canvas, SKPoint from, SKPoint tip, float size, SKColor color)
        {
            // Normalises the from→tip vector to unit length and takes its perpendicular (nx, ny),
            // which sets the triangle's width direction.
            var dx = tip.X - from.X;
            var dy = tip.Y - from.Y;
            var len = (float)Math.Sqrt(dx * dx + dy * dy);
            // A near-zero length would make the division below blow up, so degenerate segments
            // draw nothing.
            if (len < 1f) return;
            dx /= len;
            dy /= len;
            var nx = -dy;
            var ny = dx;
            using var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = color, IsAntialias = true };
            using var path = new SKPath();
            path.MoveTo(tip);
            // The triangle's base sits `size` back from the tip and is `size` wide. For from
            // (0,0), tip (10,0) and size 4, the corners are (10,0), (6,2) and (6,-2).
            path.LineTo(tip.X - dx * size + nx * size * 0.5f, tip.Y - dy * size + ny * size * 0.5f);
            path.LineTo(tip.X - dx * size - nx * size * 0.5f, tip.Y - dy * size - ny * size * 0.5f);
            path.Close();
            canvas.DrawPath(path, fill);
        }

        /// <summary>The document's default font size in EMU (half-points from the style defaults, 11 pt otherwise).</summary>
        float DefaultSizeEmu()
        {
            // A negative _defHalfPt means the value has not been read yet; after the first call
            // the cached value is reused.
            if (_defHalfPt < 0)
            {
                // 22 half-points is 11 pt, used when the styles part, docDefaults or a positive sz
                // value is missing.
                var halfPt = 22;
                try
                {
                    var styles = _main.StyleDefinitionsPart?.RootElement;
                    var defaults = styles?.Descendants().FirstOrDefault(e => e.LocalName == "docDefaults");
                    var sz = defaults?.Descendants().FirstOrDefault(e => e.LocalName == "sz");
                    var val = At(sz, "val");
                    // Takes the first sz element anywhere under docDefaults; a zero, negative or
                    // non-numeric value keeps the fallback.
                    if (val != null && int.TryParse(val, out var n) && n > 0) halfPt = n;
                }
                catch
                {
                }
                // Any exception while reading styles is swallowed, so the fallback is cached
                // instead of retrying each call.
                _defHalfPt = halfPt;
            }
            // Half-points to EMU at 12700 EMU per point; for example 24 half-points gives 12 pt
            // and 152400 EMU.
            return _defHalfPt / 2f * 12700f;
        }

        void DrawTextbox(SKCanvas canvas, OpenXmlElement content, SKRect r, float cx, float cy)
        {
            // Each paragraph becomes one drawn line. Its runs' text is concatenated, and the run
            // formatting is merged into a single style for the whole line.
            var paragraphs = Kids(content, "p", NsW).ToList();
            var lines = new List<(string text, float size, bool bold, bool italic, SKColor color, string align)>();
            foreach (var p in paragraphs)
            {
                var sb = new StringBuilder();
                var size = DefaultSizeEmu();
                var bold = false;
                var italic = false;
                var color = SKColors.Black;
                foreach (var run in Kids(p, "r", NsW))
                {
                    var rPr = Kid(run, "rPr", NsW);
                    if (rPr != null)
                    {
                        // A later run's size replaces an earlier one, while bold and italic stay
                        // on once any run sets them.
                        var sz = At(Kid(rPr, "sz", NsW), "val");
                        if (sz != null && double.TryParse(sz, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                            size = (float)(v / 2d * 12700d);
                        if (Kid(rPr, "b", NsW) != null) bold = true;
                        if (Kid(rPr, "i", NsW) != null) italic = true;
                        var c = At(Kid(rPr, "color", NsW), "val");
                        // "auto" keeps black; an unparsable hex value also falls back to black
                        // through Hex.
                        if (c != null && c != "auto") color = Hex(c, SKColors.Black);
                    }
                    foreach (var t in Kids(run, "t", NsW))
                        sb.Append(t.InnerText);
                }
                var text = sb.ToString();
                // Alignment comes from pPr/jc, or from a jc directly under the paragraph when pPr
                // is absent; with neither, the line is centred.
                var align = At(Kid(Kid(p, "pPr", NsW) ?? p, "jc", NsW), "val") ?? "center";
                // Paragraphs with no text are dropped, so they add no vertical space.
                if (text.Length > 0)
                    lines.Add((text, size <= 0f ? DefaultSizeEmu() : size, bold, italic, color, align));
            }
            if (lines.Count == 0) return;

            var matrix = canvas.TotalMatrix;
            // Converts EMU to device pixels: an 11 pt default of 139700 EMU becomes about 29.3 px.
            var emuToDev = 0.00020997375f;
            // The centre and side points are mapped through the current transform so layout can
            // happen in device space after the matrix is reset.
            var center = matrix.MapPoint(cx, cy);
            var left = matrix.MapPoint(r.Left, cy);
            var right = matrix.MapPoint(r.Right, cy);
            // Each line takes 1.25 times its pixel size; the block is centred vertically on the
            // mapped centre point.
            var total = lines.Sum(l => l.size * emuToDev * 1.25f);
            var y = center.Y - total / 2f;

            canvas.Save();
            // Drawing with an identity matrix keeps glyphs at their pixel size, unscaled by the
            // shape transform; Save/Restore puts the caller's matrix back afterwards.
            canvas.ResetMatrix();
            foreach (var line in lines)
            {
                using var face = SKTypeface.FromFamilyName("Times New Roman",
                    line.bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                    line.italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;
                // Font size is clamped to at least one pixel.
                var px = Math.Max(line.size * emuToDev, 1f);
                using var font = new SKFont(face, px, 1f, 0f);
                using var paint = new SKPaint { Color = line.color, IsAntialias = true };
                var baseline = y + px;
                // Min/Max choose the visually left or right edge even when the transform flips the
                // box. Left and right text is inset by 0.2 of the font size, and any other jc
                // value centres the line.
                var x = line.align switch
                {
                    "left" => Math.Min(left.X, right.X) + px * 0.2f,
                    "right" => Math.Max(left.X, right.X) - px * 0.2f,
                    _ => center.X,
                };
                var textAlign = line.align switch
                {
                    "left" => SKTextAlign.Left,
                    "right" => SKTextAlign.Right,
                    _ => SKTextAlign.Center,
                };
                SkiaCompat.DrawText(canvas, line.text, x, baseline, textAlign, font, paint);
                // The same 1.25 line spacing used for the total height, so the block stays
                // centred.
                y += px * 1.25f;
            }
            canvas.Restore();
        }

        SKColor ColorFrom(OpenXmlElement? container, SKColor fallback)
        {
            if (container == null) return fallback;
            // Colour sources are checked in order: srgbClr, then sysClr, then schemeClr, each
            // searched among the container's descendants.
            var srgb = Desc(container, "srgbClr", NsA);
            if (srgb != null)
            {
                var val = At(srgb, "val");
                if (val != null) return Hex(val, fallback);
            }
            var sys = Desc(container, "sysClr", NsA);
            if (sys != null)
            {
                // A sysClr prefers its stored lastClr hex; without it, "window" maps to white and
                // anything else to black.
                var last = At(sys, "lastClr");
                if (last != null) return Hex(last, fallback);
                return At(sys, "val") == "window" ? SKColors.White : SKColors.Black;
            }
            var scheme = Desc(container, "schemeClr", NsA);
            if (scheme != null)
                return At(scheme, "val") switch
                {
                    "bg1" or "lt1" or "background1" => SKColors.White,
                    "tx2" or "dk2" => new SKColor(68, 84, 106),
                    "accent1" => new SKColor(68, 114, 196),
                    _ => SKColors.Black,
                };
            return fallback;
        }

        static SKColor Hex(string hex, SKColor fallback)
        {
            hex = hex.TrimStart('#');
            // Only exactly six hex digits are accepted; for example "4472C4" gives R 68, G 114, B
            // 196. Other lengths return the fallback.
            if (hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                return new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return fallback;
        }

        static SKPathEffect? DashOf(OpenXmlElement? ln, float w)
        {
            if (ln == null) return null;
            // Dash intervals scale with the stroke width; with w = 2, "dash" draws 8 on and 6 off.
            // Solid or unknown values return null, giving a continuous stroke.
            return At(Kid(ln, "prstDash", NsA), "val") switch
            {
                "dash" or "sysDash" or "lgDash" => SKPathEffect.CreateDash(new[] { w * 4f, w * 3f }, 0f),
                "sysDot" or "dot" => SKPathEffect.CreateDash(new[] { w, w * 2f }, 0f),
                "dashDot" or "lgDashDot" => SKPathEffect.CreateDash(new[] { w * 4f, w * 2f, w, w * 2f }, 0f),
                _ => null,
            };
        }

        /// <summary>The exam's question table, found among the body's top-level tables.</summary>
        public Table? FindQuestionTable(WordprocessingDocument doc)
        {
            var body = doc.MainDocumentPart!.Document!.Body!;
            var tables = body.Elements<Table>().ToList();
            foreach (var table in tables)
            {
                // Reads the first row as the header and lower-cases its cleaned cell texts for the
                // keyword checks below.
                var cols = table.Elements<TableRow>().First().Elements<TableCell>().Select(c => Clean(c.InnerText).ToLowerInvariant()).ToList();
                bool Has(Func<string, bool> match) => cols.Any(match);
                // Counts how many of the six header kinds appear; a table showing at least three
                // of them is taken as the question table, and the first such table wins.
                var matched = 0;
                if (Has(WordKeywords.IsIndexHeader)) matched++;
                if (Has(WordKeywords.IsCodeHeader)) matched++;
                if (Has(WordKeywords.IsContentHeader)) matched++;
                if (Has(WordKeywords.IsKeyHeader)) matched++;
                if (Has(WordKeywords.IsTypeHeader)) matched++;
                if (Has(WordKeywords.IsFixedHeader)) matched++;
                if (matched >= 3) return table;
            }
            // With no header match, the first table of three or more rows is chosen, but only when
            // the count of other body elements, section properties excluded, is at most
            // MinStemChars.
            foreach (var t in tables) // fall back to the big leading table
                if (t.Elements<TableRow>().Count() >= 3 && body.ChildElements.Count(e => e != t && e is not SectionProperties) <= MinStemChars)
                    return t;
            // Null means no table fits either rule.
            return null;
        }

        /// <summary>Reads the question table row by row into an import test.</summary>
        public ImportTest ParseTable(Table table)
        {
            var test = new ImportTest();
            var partIndex = 0;
            var groupKey = (string?)null;
            ImportPart? curPart = null;
            ImportQuestion? curParent = null;   // group question taking the rows that follow as children
            ImportQuestion? curYesno = null;    // true/false question taking the statement rows that follow

            var rows = table.Elements<TableRow>().ToList();
            // Row 0 is the header. Columns are read as 1 code, 2 content, 3 key and 4 type; column
            // 0 is not used.
            for (var r = 1; r < rows.Count; r++)
            {
                var cells = rows[r].Elements<TableCell>().ToList();
                if (cells.Count < 5) continue;

                var code = PlainCell(cells[1]);
                var content = cells[2];
                var key = PlainCell(cells[3]);
                var qtype = NormType(cells[4]);

                // A fully blank row is skipped only when no group or true/false question is open;
                // otherwise it falls through and is handled as a row of the open question.
                if (qtype.Length == 0 && code.Length == 0 && key.Length == 0
                    && curParent == null && curYesno == null && PlainCell(content).Length == 0) continue;

                if (qtype is "GR" or "FGR" or "NH")
                {
                    // GroupKey is 1-based and DisplayIndex 0-based, so the second part gets key
                    // "2" and DisplayIndex 1. Later questions carry this key until the next part
                    // starts.
                    partIndex++;
                    groupKey = partIndex.ToString();
                    curPart = new ImportPart { DisplayIndex = partIndex - 1, GroupKey = groupKey,
                        Html = CellHtml(content), Score = "1", FixedOrder = qtype == "FGR" };
                    test.Parts.Add(curPart);
                    // A new part closes any open group parent and true/false question, so rows
                    // cannot attach across parts.
                    curParent = null; curYesno = null;
                    continue;
                }
                // END or KT only closes the open group and true/false question; the row itself
                // adds nothing.
                if (qtype is "END" or "KT") { curParent = null; curYesno = null; continue; }

                if (qtype == "1") // true/false question: its statements are the rows that follow
                {
                    curYesno = new ImportQuestion { QuestionType = (sbyte)QuestionType.YesNo, Code = code,
                        HtmlContent = CellHtml(content), Score = 1f, QuestionGroup = groupKey };
                    test.Questions.Add(curYesno);
                    // A true/false question switches the current part's score from "1" to this
                    // scale string.
                    if (curPart != null) curPart.Score = "0.1 0.25 0.5 1";
                    curParent = null;
                    continue;
                }

                // While a true/false question is open, rows with an empty type or "0" become its
                // statements; "0" marks the last statement and closes it.
                if (curYesno != null && (qtype.Length == 0 || qtype == "0"))
                {
                    AddYesNoStatement(curYesno, content, key);
                    if (qtype == "0") curYesno = null;
                    continue;
                }

                var q = BuildTableQuestion(code, content, key, qtype);
                q.QuestionGroup = groupKey;
                var emittedType = (QuestionType)q.QuestionType;
                if (curPart != null && emittedType == QuestionType.TrueFalse) curPart.Score = "0.1 0.25 0.5 1";

                // A group question is added at top level and also becomes the parent, so following
                // ordinary rows go into its InverseParent.
                if (emittedType == QuestionType.Group) // group question: later rows become its children
                {
                    curParent = q;
                    test.Questions.Add(q);
                }
                else if (emittedType == QuestionType.MatchSource) // matching question: already holds its children
                {
                    test.Questions.Add(q);
                    curParent = null;
                }
                else if (curParent != null)
                    curParent.InverseParent.Add(q);
                else
                    test.Questions.Add(q);
            }
            return test;
        }

        // ---------------------------------------------------------------- true/false statements

        void AddYesNoStatement(ImportQuestion qy, TableCell cell, string key)
        {
            // The statement text is the stem before any options; without a stem, the whole cell's
            // HTML is used with breaks trimmed.
            var tokens = ScanCell(cell);
            var (stem, optsYn) = SplitOptions(tokens, null);
            var text = stem.Length > 0 ? stem : TrimBr(SliceHtml(tokens, 0, Proj(tokens).Length));

            var keyLetters = KeyLetters(key);
            var corrected = optsYn.FirstOrDefault(o => keyLetters.Contains(o.letter));
            // If the key names one of the cell's options, that option's text decides truth through
            // IsTrueLabel; otherwise the statement is true when the key contains A.
            var isTrue = corrected.text != null ? WordKeywords.IsTrueLabel(Clean(WebUtility.HtmlDecode(corrected.text)))
                : keyLetters.Contains('A');
            // DisplayIndex is the current answer count, so statements are numbered in row order.
            qy.Answers.Add(new ImportAnswer { HtmlContent = text, IsCorrected = isTrue, Score = 0f, DisplayIndex = qy.Answers.Count });
        }

        // ---------------------------------------------------------------- content / key -> import question

        ImportQuestion BuildTableQuestion(string code, TableCell cell, string key, string qtype)
        {
            // The prefix test for matching types comes first, so "MC-2" and similar variants reach
            // BuildMatching before any exact-type check below.
            if (qtype.StartsWith("MC") || qtype.StartsWith("GĐ") || qtype.StartsWith("GD"))
                return BuildMatching(code, cell, qtype);

            // These types create an empty group question; its children come from later rows in
            // ParseTable. Children are mixed for every type except PR.
            if (qtype is "PR" or "MPR" or "DVT" or "ĐVT")
                return new ImportQuestion { QuestionType = (sbyte)QuestionType.Group, Code = code,
                    HtmlContent = CellHtml(cell), Score = 1f, MixChildren = qtype != "PR" };

            if (qtype is "RW" or "VL")
            {
                var rw = new ImportQuestion { QuestionType = (sbyte)QuestionType.MultiChoiceMixed, Code = code, Score = 1f, DisplayType = QDisplay.Arrange };
                var n = 0;
                // An arrange question takes the cell's plain text split on '/'; each non-empty
                // piece is a correct answer in order, so "a / b / c" gives indices 0, 1, 2.
                foreach (var p in PlainCell(cell).Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    rw.Answers.Add(new ImportAnswer { HtmlContent = Esc(p), IsCorrected = true, Score = 1f, DisplayIndex = n++ });
                return rw;
            }

            var tokens = ScanCell(cell);
            // The solution note is cut from the tokens before the options are split, so it does
            // not end up inside an option.
            var note = CutSolutionNote(tokens);
            var (stem0, opts) = SplitOptions(tokens, null);

            if (qtype is "FILL" or "DT" or "3")
            {
                var fi = new ImportQuestion { QuestionType = (sbyte)QuestionType.Fill, Code = code, HtmlContent = stem0, Score = 1f, Note = note };
                var j = 0;
                // Each option may list alternative accepted answers separated by '|', and every
                // piece becomes a correct answer. The key is used only when no option yields one.
                foreach (var o in opts)
                    foreach (var p in o.text.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        fi.Answers.Add(new ImportAnswer { HtmlContent = p.Trim(), IsCorrected = true, Score = 1f, DisplayIndex = j++ });
                if (fi.Answers.Count == 0 && !string.IsNullOrWhiteSpace(key))
                    fi.Answers.Add(new ImportAnswer { HtmlContent = Esc(key), IsCorrected = true, Score = 1f, DisplayIndex = 0 });
                return fi;
            }

            if (qtype is "TL" or "ES" or "TH" or "RC" or "ESSAY" or "TULUAN" or "4" || WordKeywords.IsEssayTypeToken(qtype))
            {
                var essay = new ImportQuestion { QuestionType = (sbyte)QuestionType.Essay, Code = code,
                    HtmlContent = stem0.Length > 0 ? stem0 : SliceHtml(tokens, 0, Proj(tokens).Length),
                    Score = 1f, DisplayType = qtype == "TH" ? (sbyte)QDisplay.EssayFile : qtype == "RC" ? (sbyte)QDisplay.EssayAudio : (sbyte)QDisplay.Default, Note = note };
                // Per-option points come from the key in order; options beyond the listed points
                // score 1.
                var points = EssayScores(key);
                var i = 0;
                foreach (var o in opts)
                {
                    var pt = i < points.Count ? points[i] : 1f;
                    essay.Answers.Add(new ImportAnswer { HtmlContent = o.text, IsCorrected = true, Score = pt, DisplayIndex = i++ });
                }
                return essay;
            }

            if (qtype is "ĐS" or "DS" or "TF" or "2")
            {
                // True/false statements are re-split with their own marker pattern, and
                // correctness is read from the key by statement position.
                var (tfStem, tfOpts) = SplitOptions(tokens, ReTfMarker);
                var q2 = new ImportQuestion { QuestionType = (sbyte)QuestionType.TrueFalse, Code = code,
                    HtmlContent = tfStem, Score = 1f, Note = note };
                for (var i = 0; i < tfOpts.Count; i++)
                    q2.Answers.Add(new ImportAnswer { HtmlContent = tfOpts[i].text,
                        IsCorrected = YesNoCorrect(key, i), IsFixed = tfOpts[i].fixedMark, Score = 0f, DisplayIndex = i });
                return q2;
            }

            var q = new ImportQuestion { QuestionType = (sbyte)QuestionType.SingleChoice, Code = code, HtmlContent = stem0, Score = 1f, Note = note };
            var keyLetters = KeyLetters(key);
            for (var i = 0; i < opts.Count; i++)
            {
                // An option is correct when its letter appears in the key. More than one correct
                // answer turns the question into MultiChoiceMixed.
                var answer = keyLetters.Contains(opts[i].letter);
                q.Answers.Add(new ImportAnswer { HtmlContent = opts[i].text, IsCorrected = answer, IsFixed = opts[i].fixedMark, Score = answer ? 1 : 0, DisplayIndex = i });
            }
            if (q.Answers.Count(a => a.IsCorrected) > 1) q.QuestionType = (sbyte)QuestionType.MultiChoiceMixed;
            return q;
        }

        ImportQuestion BuildMatching(string code, TableCell cell, string qtype)
        {
            // The "-2" variants use drag display; every other matching type uses wire display.
            var four = qtype is "MC-2" or "GD-2" or "GĐ-2";
            var q = new ImportQuestion { QuestionType = (sbyte)QuestionType.MatchSource, Code = code, HtmlContent = CellHtml(cell),
                Score = 1f, DisplayType = (sbyte)(four ? QDisplay.MatchingDrag : QDisplay.MatchingWire) };

            var inner = cell.Descendants<Table>().FirstOrDefault(); // inner table: reference code, prompt, matching answer
            if (inner == null) return q;

            var refs = new List<(string code, string html)>();
            var choices = new List<string>();
            foreach (var row in inner.Elements<TableRow>())
            {
                // Rows with three or more cells hold code, prompt and answer; two-cell rows have
                // no code, and their first cell is the prompt. The last cell is always the answer.
                var cs = row.Elements<TableCell>().ToList();
                if (cs.Count < 2) continue;
                var rc = cs.Count >= 3 ? PlainCell(cs[0]) : "";
                var html = cs.Count >= 3 ? CellHtml(cs[1]) : CellHtml(cs[0]);
                refs.Add((rc, html));
                choices.Add(CellHtml(cs[cs.Count - 1]));
            }
            // Each coded row becomes a single-choice child offered every row's answer, and only
            // the answer at its own row index is correct. With coded rows 0 and 1 plus an uncoded
            // row 2, both children get three choices, and row 2's answer is always wrong.
            for (var r = 0; r < refs.Count; r++)
            {
                if (string.IsNullOrWhiteSpace(refs[r].code)) continue; // rows without a reference code only add a choice
                var child = new ImportQuestion { QuestionType = (sbyte)QuestionType.SingleChoice, Code = refs[r].code, HtmlContent = refs[r].html, Score = 1f };
                for (var i = 0; i < choices.Count; i++)
                    child.Answers.Add(new ImportAnswer { HtmlContent = choices[i], IsCorrected = i == r, Score = i == r ? 1 : 0, DisplayIndex = i });
                q.InverseParent.Add(child);
            }
            return q;
        }
    }
}
