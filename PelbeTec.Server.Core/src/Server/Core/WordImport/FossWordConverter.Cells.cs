/*
 * Turns Word table cells into token lists and back into HTML, and reads option letters and answer
 * keys from them. ScanCell walks a cell's paragraphs and tables into Tok entries: one per
 * character, carrying bold, underline, red and super/subscript flags, or one atomic entry per
 * picture, equation or nested table. Proj joins the tokens' raw text so regexes can run on it.
 * Match positions are then used as token indices, and SliceHtml and TrimBr cut the HTML back out.
 * SplitOptions, CutSolutionNote and the key readers build on that pairing of raw text and tokens.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.ExamKeywords;
using W = DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using V = DocumentFormat.OpenXml.Vml;

namespace PelbeTec.Server.Core.WordImport;

public static partial class FossWordConverter
{
    /// <summary>
    /// OMML namespace; ScanInlines and RawParagraphs use it to tell Word equations from other
    /// elements with the same local name.
    /// </summary>
    const string MathNs = "http://schemas.openxmlformats.org/officeDocument/2006/math";
    const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>A strong red (answer marking): red high, green and blue low; "red" by name.</summary>
    static bool IsRed(string? colorVal)
    {
        if (colorVal is null) return false;
        if (colorVal.Equals("red", StringComparison.OrdinalIgnoreCase)) return true;
        // Only a six-digit hex value gets past here, so "auto" and short codes are rejected.
        // Example: "C00000" gives red 0xC0 (just at the floor), green 0 and blue 0, so it counts
        // as red; "FF6060" fails because green 0x60 is not below 0x60.
        if (colorVal.Length != 6 || !int.TryParse(colorVal, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
        return (v >> 16) >= 0xC0 && ((v >> 8) & 0xFF) < 0x60 && (v & 0xFF) < 0x60;
    }

    sealed partial class Impl
    {
        // ---- element helpers (by local name and namespace, for markup the SDK has no class for) ----
        static OpenXmlElement? Kid(OpenXmlElement? e, string local, string ns)
            => Kids(e, local, ns).FirstOrDefault();

        /// <summary>
        /// Yields nothing for a null parent, so chained Kid and Desc calls over missing markup end
        /// in null instead of throwing.
        /// </summary>
        static IEnumerable<OpenXmlElement> Kids(OpenXmlElement? e, string local, string ns)
            => e?.ChildElements.Where(c => c.LocalName == local && c.NamespaceUri == ns) ?? Enumerable.Empty<OpenXmlElement>();

        static OpenXmlElement? Desc(OpenXmlElement? e, string local, string ns)
            => e?.Descendants().FirstOrDefault(c => c.LocalName == local && c.NamespaceUri == ns);

        /// <summary>
        /// A missing attribute yields the default OpenXmlAttribute, whose Value is null, so the
        /// callers' TryParse or ?? fallbacks take over.
        /// </summary>
        static string? At(OpenXmlElement? e, string attrLocal)
            => e?.GetAttributes().FirstOrDefault(a => a.LocalName == attrLocal).Value;

        // ---- text ----
        /// <summary>Text with spaces of every kind folded to one (marks such as "&lt;pr&gt;" are kept).</summary>
        static string Clean(string s)
        {
            // Non-breaking spaces and tabs become plain spaces and zero-width spaces vanish before
            // runs of whitespace collapse to one space.
            s = (s ?? "").Replace('\u00A0', ' ').Replace('\t', ' ').Replace("\u200B", "");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>
        /// The ampersand is replaced first so the entities added by the later replacements are not
        /// escaped twice.
        /// </summary>
        static string Esc(string s)
            => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        string CellHtml(W.TableCell cell)
        {
            // The whole token range is rendered and then its edge breaks and fillers are trimmed,
            // so a cell's last paragraph does not leave a trailing <br>.
            var toks = ScanCell(cell);
            return TrimBr(SliceHtml(toks, 0, toks.Count));
        }

        static string PlainCell(W.TableCell cell) => Clean(cell.InnerText);

        /// <summary>
        /// Spaces are removed and letters upper-cased, so " tl " and "T L" both compare as "TL".
        /// </summary>
        static string NormType(W.TableCell cell) => PlainCell(cell).Replace(" ", "").ToUpperInvariant();

        // ---- tokens: one per character, or one "□" per picture, equation or table ----
        List<Tok> ScanCell(W.TableCell cell)
        {
            var toks = new List<Tok>();
            // Only paragraphs and tables add tokens; ScanBlock ignores any other element Flatten
            // yields.
            foreach (var el in Flatten(cell.ChildElements))
                ScanBlock(toks, el);
            return toks;
        }

        void ScanBlock(List<Tok> toks, OpenXmlElement el)
        {
            if (el is Paragraph p)
            {
                // The line width restarts at each paragraph and ScanRun adds measured text to it;
                // _curPara records the paragraph whose runs are being read.
                _lineWidthPt = 0; _curPara = p;
                ScanInlines(toks, p);
                toks.Add(new Tok { Raw = "\n", Html = "<br>" });
            }
            else if (el is Table)
            {
                var sb = new StringBuilder();
                // A nested table is rendered whole into one atomic token so option splitting
                // cannot cut through it; the newline token after it has empty HTML, so the
                // projection sees a line end without an extra <br>.
                FaithfulBlock(sb, el, 1);
                toks.Add(new Tok { Html = sb.ToString(), Atomic = true });
                toks.Add(new Tok { Raw = "\n", Html = "" });
            }
        }

        void ScanInlines(List<Tok> toks, OpenXmlElement parent)
        {
            // Runs, equations and wrapper elements such as hyperlinks, smart tags, insertions,
            // content controls and simple fields are read; wrappers are descended into, and
            // anything else in the paragraph is skipped.
            foreach (var el in parent.ChildElements)
            {
                if (el is Run run) ScanRun(toks, run);
                else if (el.NamespaceUri == MathNs && el.LocalName is "oMath" or "oMathPara")
                    toks.Add(new Tok { Html = Omml(el), Atomic = true });
                else if (el.LocalName is "hyperlink" or "smartTag" or "ins" or "sdt" or "sdtContent" or "fldSimple")
                    ScanInlines(toks, el);
            }
        }

        void ScanRun(List<Tok> toks, Run run)
        {
            var rp = run.RunProperties;
            // An on/off property with no Val means on; bold with Val false, or underline of type
            // none, counts as off.
            bool b = rp?.Bold != null && (rp.Bold.Val == null || rp.Bold.Val.Value);
            bool u = rp?.Underline != null && (rp.Underline.Val == null || rp.Underline.Val.Value != UnderlineValues.None);
            bool red = IsRed(rp?.Color?.Val?.Value);
            var va = rp?.VerticalTextAlignment?.Val?.Value;
            // vert is 0 for normal, 1 for superscript and 2 for subscript; SliceHtml turns 1 and 2
            // into <sup> and <sub>.
            byte vert = va == VerticalPositionValues.Superscript ? (byte)1 : va == VerticalPositionValues.Subscript ? (byte)2 : (byte)0;
            void Add(string raw, string html, bool atomic = false)
                => toks.Add(new Tok { Raw = raw, Html = html, Atomic = atomic, B = b, U = u, Red = red, Vert = vert });
            foreach (var el in run.ChildElements)
            {
                switch (el)
                {
                    case Text t:
                        // One token per character keeps token positions equal to character
                        // positions in Proj.
                        foreach (var ch in t.Text) Add(ch.ToString(), Esc(ch.ToString()));
                        _lineWidthPt += MeasureTextPt(t.Text, run);
                        break;
                    case Break: Add("\n", "<br>"); break;
                    // A tab is one space in the raw text, but its HTML comes from TabSpan.
                    case TabChar: Add(" ", TabSpan(run)); break;
                    case W.Drawing or W.Picture or W.EmbeddedObject or AlternateContent:
                        var html = new StringBuilder();
                        // The picture element is cloned into a fresh run so FaithfulRun sees it
                        // alone; when it renders nothing, no token is added.
                        FaithfulRun(html, new Run(el.CloneNode(true)));
                        if (html.Length > 0) Add("□", html.ToString(), true);
                        break;
                }
            }
        }

        /// <summary>
        /// Match positions in this string are used directly as token indices, which lines up only
        /// while every token contributes exactly one character.
        /// </summary>
        static string Proj(List<Tok> toks) => string.Concat(toks.Select(t => t.Raw));

        /// <summary>HTML of tokens [from, to), with bold, underline and sup/sub runs re-opened as tags.</summary>
        static string SliceHtml(List<Tok> toks, int from, int to)
        {
            var sb = new StringBuilder();
            // open is the token whose flags started the tags now open; Close shuts them in the
            // reverse of their opening order.
            Tok? open = null;
            void Close()
            {
                if (open == null) return;
                if (open.Vert == 1) sb.Append("</sup>"); else if (open.Vert == 2) sb.Append("</sub>");
                if (open.U) sb.Append("</u>");
                if (open.B) sb.Append("</b>");
                open = null;
            }
            // The range is clamped to the list, so out-of-range bounds give a shorter or empty
            // slice.
            for (int i = Math.Max(0, from); i < Math.Min(to, toks.Count); i++)
            {
                var t = toks[i];
                // Atomic tokens and line breaks are never wrapped, and any change of bold,
                // underline or vertical position closes the tags and reopens them. Example: "a"
                // bold, "b" bold and underlined, then "c" plain give <b>a</b><b><u>b</u></b>c. Red
                // is not written here.
                bool styled = !t.Atomic && t.Raw != "\n" && (t.B || t.U || t.Vert != 0);
                if (open != null && (!styled || open.B != t.B || open.U != t.U || open.Vert != t.Vert)) Close();
                if (styled && open == null)
                {
                    open = t;
                    if (t.B) sb.Append("<b>");
                    if (t.U) sb.Append("<u>");
                    if (t.Vert == 1) sb.Append("<sup>"); else if (t.Vert == 2) sb.Append("<sub>");
                }
                sb.Append(t.Html);
            }
            Close();
            return sb.ToString();
        }

        /// <summary>Drops line breaks, spaces and tab fillers at both ends.</summary>
        static string TrimBr(string html)
        {
            var s = html;
            // Each pass strips at most one trailing <br>, plus one leading <br>, &nbsp; or &emsp;
            // after leading whitespace, and it repeats until nothing changes. Example:
            // "<br>x<br><br>" becomes "x<br>", then "x".
            while (true)
            {
                var t = TrimTrailingTabs(s);
                if (t.EndsWith("<br>")) t = t[..^4];
                t = t.TrimStart();
                if (t.StartsWith("<br>")) t = t[4..];
                else if (t.StartsWith("&nbsp;") || t.StartsWith("&emsp;")) t = t[6..];
                if (t == s) return s;
                s = t;
            }
        }

        /// <summary>Cuts "Lời giải: …" off the tokens and returns its HTML.</summary>
        string CutSolutionNote(List<Tok> toks)
        {
            // With no match the tokens are left untouched and the note is empty.
            var m = ReSolution.Match(Proj(toks));
            if (!m.Success) return "";
            // The note's HTML is sliced before the tokens from the label onward are removed, so
            // the caller's list keeps only the text before the note.
            var note = TrimBr(SliceHtml(toks, m.Index + m.Length, toks.Count));
            toks.RemoveRange(m.Index, toks.Count - m.Index);
            return note;
        }

        /// <summary>
        /// Splits the stem from the options lettered A, B, C… in order (a), b)… with the true/false
        /// marker); a "#" before the letter marks a fixed option. Without options the stem is all.
        /// </summary>
        (string stem, List<(char letter, string text, bool fixedMark)>) SplitOptions(List<Tok> toks, Regex? marker)
        {
            // A null marker falls back to ReOptMarker; Lettered has already dropped markers that
            // are out of letter order, so option i gets letter 'A'+i.
            var hits = Lettered(marker ?? ReOptMarker, Proj(toks));
            var opts = new List<(char, string, bool)>();
            if (hits.Count == 0) return (TrimBr(SliceHtml(toks, 0, toks.Count)), opts);
            for (int i = 0; i < hits.Count; i++)
            {
                var m = hits[i];
                // Each option runs to the next kept marker and the last one to the end of the
                // tokens; the stem is everything before the first marker.
                int end = i + 1 < hits.Count ? hits[i + 1].Index : toks.Count;
                // Group 1 holding "#" marks the option as fixed.
                opts.Add(((char)('A' + i), TrimBr(SliceHtml(toks, m.Index + m.Length, end)), m.Groups[1].Value == "#"));
            }
            return (TrimBr(SliceHtml(toks, 0, hits[0].Index)), opts);
        }

        /// <summary>The option markers lettered A, B, C… in order (group 2 or 3 holds the letter).</summary>
        static List<Match> Lettered(Regex marker, string raw)
        {
            var hits = new List<Match>();
            foreach (Match m in marker.Matches(raw))
            {
                // Group 2 is used when it matched a non-empty letter, otherwise group 3.
                var g = m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2] : m.Groups[3];
                // A marker is kept only when its upper-cased letter is the next one expected.
                // Example: markers A, C, B, C keep A, skip the first C, then keep B and the second
                // C, giving three options.
                if (char.ToUpperInvariant(g.Value[0]) == 'A' + hits.Count) hits.Add(m);
            }
            return hits;
        }

        // ---- answer keys ----
        static ICollection<char> KeyLetters(string key)
        {
            var k = Clean(key);
            // When the key matches ReMcqAnswerLine, only its group 1 is searched for letters.
            var line = ReMcqAnswerLine.Match(k);
            if (line.Success) k = line.Groups[1].Value;
            // Upper-casing before matching and collecting into a set makes "a, A, c" give {A, C}.
            return ReKeyLetter.Matches(k.ToUpperInvariant()).Select(m => m.Value[0]).ToHashSet();
        }

        /// <summary>"A: 0.5; B: 1" gives the score of each item; bare numbers are taken in order.</summary>
        static IList<float> EssayScores(string key)
        {
            var ms = ReEssayKey.Matches(key ?? "");
            // With no labeled item-score pairs, every number in the key is taken in order instead;
            // an empty or null key gives an empty list.
            var nums = ms.Count > 0 ? ms.Select(m => m.Groups[2].Value) : Regex.Matches(key ?? "", @"\d+(?:[.,]\d+)?").Select(m => m.Value);
            // Decimal commas become dots and a trailing dot is dropped; a number that still fails
            // to parse counts as 1. Example: "0,5; 1; 1.5" gives 0.5, 1 and 1.5.
            return nums.Select(n => float.TryParse(n.Replace(',', '.').TrimEnd('.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 1f).ToList();
        }

        /// <summary>
        /// The verdict of statement <paramref name="index"/> in a key such as "ĐSĐS", "T F F T",
        /// "a) Đúng b) Sai".
        /// </summary>
        static bool YesNoCorrect(string key, int index)
        {
            // Item labels such as "a)" or "B:" that are not preceded by a letter are blanked, so
            // only the verdicts remain.
            var bare = Regex.Replace(Clean(key), @"(?<!\p{L})[a-dA-D]\s*[).:]", " ");
            var toks = Regex.Split(bare, @"[\s,;/|]+").Where(t => t.Length > 0).ToList();
            // A single token such as "ĐSĐS" is read one character per statement.
            if (toks.Count == 1) toks = toks[0].Select(c => c.ToString()).ToList();
            // An index past the verdicts counts as false. Example: "T F F T" at index 3 gives "T",
            // which is true; "a) Đúng b) Sai" leaves two words that WordKeywords.IsTrueLabel
            // decides.
            return index < toks.Count
                && (toks[index] is "1" or "T" or "t" or "Đ" or "đ" or "D" or "d" or "Y" or "y" || WordKeywords.IsTrueLabel(toks[index]));
        }
    }
}
