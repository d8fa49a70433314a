/*
 * Converts a list of parsed MTEF equation records into one MathML string. ConvertToMathML first
 * reads color and font definitions from the top-level records, then passes each record to
 * Transform, which picks a handler by tag: lines, characters, templates, piles, matrices,
 * embellishments, size changes, colors or text. The handlers call back into Transform,
 * TransformLine and TransformInline, and they share a depth counter and the preloaded color table.
 * Characters become mi, mn, mo, mtext or mspace, based on lookup tables and Unicode categories.
 * Templates become fences, fractions, roots, scripts, large operators, arrows, accents or limits.
 * The serialized result is parsed again and normalized: empty rows and styles are removed, accent
 * arrows are rewritten, and a bracket that opens a table is folded into mfenced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace WebSite
{
    /// <summary>
    /// Converts MTEF records to MathML
    /// </summary>
    internal sealed class MtefToMathML
    {
        /* =========================
         *  Constants / refs
         * ========================= */
        private const int MT_TAB_CHAR = 0xEF02; // Unicode tab in Char26 records in MathType 6/7
        private const int MT_TAB_FACE = 24;     // Typeface id commonly used for MT’s algn=4 (tab) markers
        /// <summary>
        /// This is a bit mask, not a value. ANDed with a non-integral template's Variation, it
        /// tests bits 0x02 and 0x04, and either bit puts the limits under and over the operator
        /// instead of beside it.
        /// </summary>
        private const byte VAR_LIMITS_UNDER_OVER = 6;
        private const byte CharFuncStartBit = 2;

        /// <summary>
        /// A record is a tab marker only when it is a CharRecord with both the tab typeface and the
        /// tab code. The same code in any other typeface reaches TransformChar, where the spacing
        /// table turns it into a thin mspace.
        /// </summary>
        private static bool IsTabChar(Record r)
        {
            return r is CharRecord cr && cr.Typeface == MT_TAB_FACE && cr.Character == MT_TAB_CHAR;
        }

        // Merge consecutive <mi> runs into a single <mtext>, with a small space separator.
        private IEnumerable<XNode> MergeMiRunsToMtext(IEnumerable<XNode> nodes)
        {
            // Collects the texts of one-character mi elements. When a different node arrives, the
            // collected run is written out as one mtext followed by a 0.3em mspace. A run still
            // open when the input ends gets a bare mtext. Example: mi a, mi b, mo = becomes mtext
            // "ab", mspace, mo =.
            var buf = new List<string>();
            foreach (var n in nodes)
            {
                // XElement.Value joins the text of all descendants, so only an element whose
                // entire text is a single UTF-16 char is collected.
                if (n is XElement e && e.Name == mml + "mi" && e.Value?.Length == 1)
                {
                    buf.Add(e.Value);
                    continue;
                }
                if (buf.Count > 0)
                {
                    var text = string.Concat(buf);
                    yield return new XElement(mml + "mtext", text);
                    // The space separates the merged text from whatever node ended the run.
                    yield return new XElement(mml + "mspace", new XAttribute("width", "0.3em"));
                    buf.Clear();
                }
                yield return n; // pass through anything else
            }
            // A run that ends the sequence has no following node, so no separator mspace is added.
            if (buf.Count > 0) yield return new XElement(mml + "mtext", string.Concat(buf));
        }

        /// <summary>
        /// Nesting counter for Transform. It goes up on entry and is restored in a finally block,
        /// so it returns to its earlier value even when a handler throws.
        /// </summary>
        private int _xformDepth = 0;

        // Split a line's children at MT tab char into pro/con SEQUENCES (not rows)
        private (IEnumerable<XNode> pro, IEnumerable<XNode> con)
            RenderLineAsCaseCells(LineRecord line)
        {
            // Records before the first tab marker go to pro and records after it go to con. Later
            // tab markers are dropped, so a line with two tabs still splits into exactly two
            // parts.
            var pro = new List<Record>();
            var con = new List<Record>();
            bool seenTab = false;

            foreach (var child in (line.Children ?? new List<Record>()))
            {
                if (IsTabChar(child)) { seenTab = true; continue; }
                (seenTab ? con : pro).Add(child);
            }

            // Transform each segment as a row
            var left = TransformLine(new LineRecord { Children = pro });
            var right = TransformLine(new LineRecord { Children = con });

            // Flatten adjacent single-letter <mi> elements into one <mtext>
            right = MergeMiRunsToMtext(right).ToArray();
            return (left, right);
        }
        /// <summary>Map MathType spacing codepoints (Char16 frame) to MathML mspace widths.</summary>
        private static XElement TryEmitMTSpace(ushort code)
        {
            // Returns an mspace for the 16 spacing codes in MTCodeSpaceWidth and null for any
            // other code. TransformChar calls this before any glyph mapping, so in that path these
            // codes never reach MTCodePUAMap.
            if (MTCodeSpaceWidth.TryGetValue(code, out var w))
                return new XElement(mml + "mspace", new XAttribute("width", w));
            return null;
        }

        /// <summary>Direct MathType PUA → MathML operator/symbol mappings.</summary>
        private static string MapMathTypePUA(ushort code)
        {
            // Returns null for codes that are not in the table.
            return MTCodePUAMap.TryGetValue(code, out var str) ? str : null;
        }

        /// <summary>Test if a short string is an operator symbol (for classification).</summary>
        private static bool IsOperatorLike(string s)
        {
            // Only a one-character string can qualify. Longer strings, such as multi-character
            // table mappings or surrogate pairs, return false.
            if (string.IsNullOrEmpty(s))
                return false;

            if (s.Length == 1)
            {
                char c = s[0];
                if (char.IsDigit(c))
                    return false;
                if (char.IsLetter(c))
                    return false;

                // Example: '+' is MathSymbol and '!' is OtherPunctuation, so both return here. '('
                // is OpenPunctuation and falls through to the final test.
                var cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (
                    cat == UnicodeCategory.MathSymbol
                    || cat == UnicodeCategory.OtherSymbol
                    || cat == UnicodeCategory.OtherPunctuation
                )
                    return true;

                // Digits and letters have already been excluded, so every remaining single
                // character returns true here, including brackets, dashes and spaces.
                if (!char.IsLetterOrDigit(c))
                    return true;
            }
            return false;
        }

        /// <summary>Map MathType font slot 0x82 (Symbol) high-ASCII characters to Greek/math symbols.</summary>
        private static string MapSymbolChar(ushort code)
        {
            // Symbol font (0x82) native high-ASCII layout
            if (code > 0xFF)
                return null;

            // Codes above 0xFF were rejected above, so this cast keeps the value unchanged.
            // Lookups then try upper-case Greek, lower-case Greek and then special glyphs, in that
            // order.
            char ch = (char)code;

            // Uppercase Greek (ISO-Greek layout)
            if (SymUpperGreek.TryGetValue(ch, out string upperGreek))
                return upperGreek;

            // Lowercase Greek
            if (SymLowerGreek.TryGetValue(ch, out string lowerGreek))
                return lowerGreek;

            // Special Symbol-font glyphs
            if (SymSpecial.TryGetValue(ch, out string special))
                return special;

            // Characters outside all three tables give null.
            return null;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null list. An empty list yields an empty math element
        /// after normalization.
        /// </summary>
        public string ConvertToMathML(List<Record> records)
        {
            if (records == null)
                throw new ArgumentNullException(nameof(records));
            // Definitions must be loaded before any transform, because TransformColor reads
            // _colors while the records are walked.
            PreloadDefs(records);
            var math = new XElement(mml + "math");
            // Each top-level record adds zero or more nodes directly under math, with no wrapping
            // mrow.
            foreach (var r in records)
                foreach (var n in Transform(r))
                    math.Add(n);
            // Serializes without indentation and hands the string to NormalizeMathML, which parses
            // it again for its clean-up passes.
            return NormalizeMathML(new XDocument(math).ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>Post-process MathML output for structural correctness.</summary>
        private string NormalizeMathML(string mathML)
        {
            // Works on the serialized string, so a parse failure returns the input unchanged. The
            // passes run in a fixed order: empty mrow removal, mstyle unwrapping, accent arrow
            // rewriting, then folding a bracket and table into mfenced.
            try
            {
                var doc = XDocument.Parse(mathML);
                // The root is created in the mml namespace without a prefix, so its default
                // namespace is the MathML one and the names below match.
                var ns = doc.Root.GetDefaultNamespace();

                // ToList takes a snapshot first, because removing elements while enumerating the
                // live Descendants query would disturb the iteration.
                foreach (var mrow in doc.Descendants(ns + "mrow").ToList())
                {
                    // Emptiness is judged by child elements only, so an mrow that holds just text
                    // also counts as empty.
                    if (!mrow.Elements().Any())
                    {
                        // Only remove if this is not a required sub/superscript argument
                        var parent = mrow.Parent;
                        // An empty mrow is kept only under msub, msup, msubsup, mover or munder,
                        // because those take a fixed number of arguments and dropping one would
                        // shift the others. Under any other parent it is removed.
                        if (
                            parent != null
                            && parent.Name.LocalName != "msub"
                            && parent.Name.LocalName != "msup"
                            && parent.Name.LocalName != "msubsup"
                            && parent.Name.LocalName != "mover"
                            && parent.Name.LocalName != "munder"
                        )
                        {
                            mrow.Remove(); // truly useless stray mrow
                        }
                        // else: leave it; msub/msup requires 2 arguments
                    }
                }

                // Remove redundant empty <mstyle>
                foreach (var mstyle in doc.Descendants(ns + "mstyle").ToList())
                {
                    // Three outcomes. An mstyle without attributes is replaced by its child
                    // elements. One with attributes but no child elements is removed. One with
                    // both is kept.
                    bool hasAttr = mstyle.Attributes().Any();
                    bool hasChild = mstyle.Elements().Any();
                    // The childless mstyle elements emitted for SIZE and COLOR records match one
                    // of these branches, so they do not appear in the final output.
                    if (!hasAttr)
                    {
                        // No attributes: unwrap everything, even if it has children!
                        mstyle.ReplaceWith(mstyle.Elements());
                    }
                    else if (!hasChild)
                    {
                        // No children: remove
                        mstyle.Remove();
                    }
                }

                // The set is rebuilt on every call. Membership is an exact match on the trimmed
                // text of the mo.
                var ARROW_STRINGS = new HashSet<string>
                {
                    "→",
                    "⟶",
                    "⟹",
                    "⇀",
                    "⇁",
                    "➝",
                    "➞",
                    "➔",
                    "➡",
                    "⟾",
                    "⥲",
                    "⟶⃗", // for robustness
                };
                // Only mover elements whose accent attribute is "true" in any letter case are
                // touched, and of their direct mo children only the last one is checked. Example:
                // an embRARROW character embellishment yields mover accent="true" with mo →, and
                // that mo is rewritten here.
                foreach (var mover in doc.Descendants(ns + "mover").ToList())
                {
                    var accentAttr = mover.Attribute("accent");
                    if (accentAttr != null && accentAttr.Value.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        // Look for <mo> inside
                        var innerMo = mover.Elements(ns + "mo").LastOrDefault();
                        if (innerMo != null)
                        {
                            // Arrow detection: use trimmed string and a HashSet of common arrows
                            string arrowContent = innerMo.Value?.Trim() ?? string.Empty;
                            if (
                                ARROW_STRINGS.Contains(arrowContent)
                                || arrowContent == "→"
                                || arrowContent == "⟶"
                                || arrowContent == "⟹"
                                || arrowContent == "⇀"
                                || arrowContent == "⇁"
                                || arrowContent == "⇢"
                            )
                            {
                                // The arrow text becomes the combining right arrow above, and the
                                // spacing attributes are zeroed, so renderers draw a compact
                                // decoration instead of a stretched arrow.
                                innerMo.Value = "⃗"; // Unicode for MathML arrow
                                innerMo.SetAttributeValue("stretchy", "false");
                                innerMo.SetAttributeValue("lspace", "0");
                                innerMo.SetAttributeValue("rspace", "0");
                                // Writes the attribute back as lowercase "true", since the match
                                // above ignored case.
                                mover.SetAttributeValue("accent", "true"); // Ensure MathML knows it's a decoration
                            }
                        }
                    }
                }

                var braceDelims = new Dictionary<string, string>
                {
                    { "{", "}" },
                    { "[", "]" },
                    { "(", ")" },
                };
                // Folds an mrow that starts with an opening bracket mo followed directly by an
                // mtable into an mfenced that uses that bracket as its open side.
                foreach (var mrow in doc.Descendants(ns + "mrow").ToList())
                {
                    var children = mrow.Elements().ToList();
                    // At least the bracket and the table must be present. A third child is
                    // optional.
                    if (children.Count >= 2)
                    {
                        var first = children[0];
                        var second = children[1];
                        // Only rewrite if open-brace mo and then mtable
                        if (first.Name.LocalName == "mo" && second.Name.LocalName == "mtable")
                        {
                            // Surrounding whitespace is ignored, so "( " still matches the
                            // parenthesis entry.
                            string openSym = first.Value.Trim();
                            if (braceDelims.TryGetValue(openSym, out string closeSym))
                            {
                                // If the last child is matching close mo, use that; else leave close empty
                                string close = "";
                                // The close side is taken only when the third child is the
                                // matching bracket. Otherwise close stays empty, and any third
                                // child stays in place after the new mfenced.
                                if (
                                    children.Count >= 3
                                    && children[2].Name.LocalName == "mo"
                                    && children[2].Value.Trim() == closeSym
                                )
                                {
                                    close = closeSym;
                                }
                                            // The mtable is still attached when it is passed in.
                                            // LINQ to XML copies an element that already has a
                                            // parent, so second.Remove() below is what drops the
                                            // original from the row.
                                            var mfenced = new XElement(
                                    ns + "mfenced",
                                    new XAttribute("open", openSym),
                                    new XAttribute("close", close),
                                    second
                                );
                                // Replace the open fence, the table and any matching close with the mfenced
                                if (close != "")
                                    children[2].Remove();
                                second.Remove();
                                // ReplaceWith puts the mfenced where the bracket was. Example:
                                // mrow(mo "(", mtable, mo ")") becomes mrow(mfenced open="("
                                // close=")" holding the mtable).
                                first.ReplaceWith(mfenced);
                            }
                        }
                    }
                }

                // Only XmlException is caught below. Any other exception reaches the caller.
                return doc.ToString(SaveOptions.DisableFormatting);
            }
            catch (XmlException)
            {
                // If parsing fails, return as-is
                return mathML;
            }
        }

        // Dictionary to store color definitions from ColorDef records
        private readonly Dictionary<ushort, (byte R, byte G, byte B, string Name)> _colors =
            new Dictionary<ushort, (byte, byte, byte, string)>();

        // Dictionary to store font definitions from FontDef records
        private readonly Dictionary<ushort, string> _fonts = new Dictionary<ushort, string>();

        /// <summary>
        /// Scans only the list it is given, not nested children. Colors are numbered in the order
        /// they appear: the first ColorDefRecord becomes 0, the next 1, and so on, whatever index
        /// the record itself holds. Fonts are keyed by their own Index, so a later font with the
        /// same index replaces the earlier one.
        /// </summary>
        private void PreloadDefs(IEnumerable<Record> records)
        {
            foreach (var rec in records)
            {
                if (rec is ColorDefRecord cdr)
                {
                    // The key is the current count, so on a reused instance new colors are
                    // numbered after the ones loaded by earlier calls. A missing component becomes
                    // 0.
                    _colors[(ushort)_colors.Count] = (
                        (byte)cdr.R.GetValueOrDefault(),
                        (byte)cdr.G.GetValueOrDefault(),
                        (byte)cdr.B.GetValueOrDefault(),
                        cdr.Name
                    );
                }
                else if (rec is FontDefRecord fdr)
                {
                    _fonts[fdr.Index] = fdr.Name;
                }
            }
        }

        /// <summary>
        /// Returns the converter’s N-th non-empty <mtd>:
        ///   0 = left case, 1 = right case
        /// Falls back to an empty &lt;mrow/&gt; if that row doesn’t exist
        /// — this keeps XSD-valid &lt;mtr&gt; structure.
        /// </summary>
        private XElement NthNonEmptyLineOrEmpty(List<LineRecord> list, int k)
        {
            // Empty lines do not count toward k. Example: for lines [empty, a, empty, b], k=1
            // returns b, rendered through TransformLine and One as its mrow.
            int seen = 0;
            foreach (var ln in list)
            {
                if (IsEmptyLine(ln))
                    continue; // skip stray <mtd/>

                // Post-increment compares before counting, so the first non-empty line matches
                // k=0.
                if (seen++ == k)
                    return One(TransformLine(ln));
            }
            // Pad so the matrix has a full NxM grid
            return new XElement(mml + "mrow");
        }

        private XElement CreateEmbellMo(byte embellCode)
        {
            // The enum cast of this byte selects the EmbellMap entry to use.
            byte truncated = (byte)(embellCode & 0xFF);
            // Codes missing from EmbellMap, and entries that carry only an menclose notation, both
            // fall back to a stretchy macron.
            if (!EmbellMap.TryGetValue((EmbellCode)truncated, out var entry) || string.IsNullOrEmpty(entry.Mo))
            {
                // Fallback
                var moFallback = new XElement(mml + "mo", "¯");
                moFallback.SetAttributeValue("stretchy", "true");
                return moFallback;
            }
            var mo = new XElement(mml + "mo", entry.Mo);
            mo.SetAttributeValue("stretchy", "true");
            return mo;
        }

        //This for MathType 6/
        private XElement ApplyEmbell_JSStyle(XElement baseNode, byte embellCode)
        {
            // The code sets are tested in a fixed order and the first match returns. The sets
            // share no members, so order matters only against the final EmbellMap lookup and
            // fallback.
            byte truncated = (byte)(embellCode & 0xFF);
            var mt = (EmbellCode)truncated;

            // 1) Single‐prime: MathType 0x05,0x06,0x12 → superscript text‑′
            if (PRIME_CODES.Contains(truncated))
            {
                // Primes become superscripts, not over-accents. Example: x with emb1PRIME gives
                // msup(x, mo ′).
                var primeMo = CreateEmbellMo(truncated);
                return new XElement(mml + "msup", baseNode, primeMo);
            }

            // 2) Back‐prime: MathType 0x07 → prescripts with mmultiscripts
            if (mt == EmbellCode.embBPRIME)
            {
                // mmultiscripts holds the base, then mprescripts, then none as the pre-subscript,
                // then the prime as the pre-superscript, which puts the back-prime to the left of
                // the base.
                var primeMo = CreateEmbellMo(truncated);
                return new XElement(
                    mml + "mmultiscripts",
                    // base + empty pre‑sub + empty pre‑sup
                    baseNode,
                    new XElement(mml + "mprescripts"),
                    new XElement(mml + "none"),
                    // then your back‑prime as a *pre*‑sup
                    primeMo
                );
            }

            // 3) MathType diagonal strikes → menclose
            if (MENSCLOSE_CODES.Contains(truncated))
            {
                // From EmbellMap, embNOT gives one up-diagonal strike and embX_BARS gives both
                // diagonal strikes.
                if (EmbellMap.TryGetValue(mt, out var entry) && !string.IsNullOrEmpty(entry.MencloseNotation))
                {
                    return new XElement(
                        mml + "menclose",
                        new XAttribute("notation", entry.MencloseNotation),
                        baseNode
                    );
                }

                // Fallback: always “updiagonalstrike”
                return new XElement(mml + "menclose", new XAttribute("notation", "updiagonalstrike"), baseNode);
            }

            // 3) Overover‐script codes → <mover accent="true">
            if (OVER_ACCENT_CODES.Contains(truncated))
            {
                // These accents go above the base, and accent="true" marks them as decorations.
                // The arrow glyphs among them are rewritten again by NormalizeMathML.
                var accentMo = CreateEmbellMo(truncated);
                var over = new XElement(mml + "mover", baseNode, accentMo);
                over.SetAttributeValue("accent", "true");
                return over;
            }

            // 4) Understroke accents → <munder>
            if (UNDER_ACCENT_CODES.Contains(truncated))
            {
                // Dots and arrows below the base use a plain munder, without accentunder.
                var underAccentMo = CreateEmbellMo(truncated);
                return new XElement(mml + "munder", baseNode, underAccentMo);
            }

            // 5) Understroke‑bar codes → <munder accentunder="true">
            if (UNDERBAR_CODES.Contains(truncated))
            {
                // For embMBAR, embUP_BAR and embDOWN_BAR, EmbellMap holds only menclose notations,
                // so CreateEmbellMo returns its macron fallback here. embU_BAR gets its
                // underscore.
                var barMo = CreateEmbellMo(truncated);
                var under = new XElement(mml + "munder", baseNode, barMo);
                under.SetAttributeValue("accentunder", "true");
                return under;
            }

            // 6) Other embellishments → EmbellMap or fallback
            if (EmbellMap.TryGetValue(mt, out var other))
            {
                // Reached only by codes that are in no set above, namely the under tilde, frown
                // and smile (0x1E–0x20). Their entries have Under set, so they end as munder.
                if (!string.IsNullOrEmpty(other.MencloseNotation))
                {
                    return new XElement(
                        mml + "menclose",
                        new XAttribute("notation", other.MencloseNotation),
                        baseNode
                    );
                }
                var mo = CreateEmbellMo(truncated);
                if (!other.Under)
                    return new XElement(mml + "mover", baseNode, mo);
                else
                    return new XElement(mml + "munder", baseNode, mo);
            }

            // Ultimate fallback
            var xmoF = new XElement(mml + "mo", "¯");
            // Only codes absent from EmbellMap reach this point, for example 0 or 1. They get a
            // stretchy macron as an over-accent.
            xmoF.SetAttributeValue("stretchy", "true");
            var moverF = new XElement(mml + "mover", baseNode, xmoF);
            moverF.SetAttributeValue("accent", "true");
            return moverF;
        }
        private XElement FirstNonEmptyLineOrEmpty(List<LineRecord> list)
        {
            // Returns the first non-empty line rendered as an element, or an empty mrow.
            return NthNonEmptyLineOrEmpty(list, 0);
        }

        /* =========================
         *  Transform dispatcher
         * ========================= */

        private IEnumerable<XNode> Transform(Record rec)
        {
            // Once more than 256 calls are active, the record renders as nothing, which bounds
            // very deep nesting. TransformInline calls TransformChar and TransformLine directly,
            // so those levels are not counted.
            if (_xformDepth > 256) // choose a sane limit
                return Array.Empty<XNode>();

            _xformDepth++;
            // Every handler returns a materialized array rather than a lazy iterator, so its whole
            // subtree is built before the finally block restores the depth.
            try
            {
                // Each case casts to the record class that matches its tag. A record whose class
                // does not match its tag throws InvalidCastException.
                switch (rec.Tag)
                {
                    case Tag.LINE:
                        return TransformLine((LineRecord)rec);

                    case Tag.CHAR:
                        return TransformChar((CharRecord)rec);

                    case Tag.TMPL:
                        return TransformTmplGeneral((TmplRecord)rec);

                    case Tag.PILE:
                        return TransformPile((PileRecord)rec);

                    case Tag.MATRIX:
                        return TransformMatrix((MatrixRecord)rec);

                    case Tag.EMBELL:
                        return TransformEmbell((EmbellRecord)rec);

                    // The SIZE tag and the five script and symbol size tags share one handler,
                    // which tells SizeRecord apart from SimpleRecord.
                    case Tag.SIZE:
                    case Tag.FULL:
                    case Tag.SUB:
                    case Tag.SUB2:
                    case Tag.SYM:
                    case Tag.SUBSYM:
                        return TransformTypeSize(rec);

                    case Tag.COLOR:
                        return TransformColor((ColorRecord)rec);

                    case Tag.TEXT:
                        // Handle TEXT tag (rare in MathType 6/7, common in pre-6 .EQN streams)
                        return new[] { new XElement(mml + "mtext", ((TextRecord)rec).Text) };

                    // Any tag not listed yields no nodes.
                    default:
                        // Ignore records with no meaningful handling
                        return Array.Empty<XNode>();
                }
            }
            finally
            {
                _xformDepth--;
            }
        }

        // Helper: check if bit0 is set (keep/negate)
        private static bool Bit0(byte v) => (v & 0x01) != 0;

        /// <summary>
        /// Text nodes are dropped. An empty input becomes an empty mrow, and two or more elements
        /// are wrapped in a new mrow. Because TransformLine returns a single mrow,
        /// One(TransformLine(x)) is that mrow itself.
        /// </summary>
        private XElement One(IEnumerable<XNode> nodes)
        {
            // Take any element children; if there's exactly one, return it; else wrap in mrow.
            var list = nodes.OfType<XElement>().ToList();
            if (list.Count == 1)
                return list[0];
            var row = new XElement(mml + "mrow");
            foreach (var n in list)
                row.Add(n);
            return row;
        }

        // A truly empty MTEF <line>, as used by tmBOX, tmJSTATUS, etc.
        private static bool IsEmptyLine(LineRecord ln) => ln == null || ln.Children == null || ln.Children.Count == 0;

        /// <summary>
        /// Always returns exactly one mrow. It is empty for a null line, null children or no
        /// children.
        /// </summary>
        private IEnumerable<XNode> TransformLine(LineRecord line)
        {
            // No children?  Give back an empty row and stop.
            XElement row = new XElement(mml + "mrow");
            if (line?.Children == null || line.Children.Count == 0)
            {
                return new[] { row };
            }

            var mrow = new List<XElement>();
            int i = 0;
            while (i < line.Children.Count)
            {
                var rec = line.Children[i];
                // Options bit 0x02 starts a run: the following CharRecords in the same typeface
                // whose codes are letters are joined into one mo. Example: s, i, n in one
                // typeface, with the bit set on the s, gives mo "sin".
                if (rec is CharRecord ch1 && ((ch1.Options & 0x02) != 0))
                {
                    int startIdx = i;
                    var style = ch1.Typeface;
                    var letterBuf = new StringBuilder();
                    int j = i;
                    while (j < line.Children.Count)
                    {
                        // The run ends at the first record that is not a CharRecord, a change of
                        // typeface, code 0, or a character that is not a letter.
                        if (
                            !(line.Children[j] is CharRecord chj)
                            || chj.Typeface != style
                            || chj.Character <= 0
                            || chj.Character > 0xFFFF
                            || !char.IsLetter((char)chj.Character)
                        )
                            break;
                        // Append as Unicode string, supporting surrogate pairs if ever needed
                        letterBuf.Append(char.ConvertFromUtf32(chj.Character));
                        j++;
                    }
                    // The first pass checks the flagged char itself, so this fails only when that
                    // char is not a letter or has code 0. It is then rendered alone.
                    if (j > startIdx)
                    {
                        mrow.Add(new XElement(mml + "mo", letterBuf.ToString()));
                        i = j;
                        continue;
                    }
                    else
                    {
                        // The list built so far is passed along so that a script template can pull
                        // the element before it off the list and use it as its base.
                        mrow.Add(TransformInline(rec, mrow));
                        i++;
                    }
                }
                else
                {
                    mrow.Add(TransformInline(rec, mrow));
                    i++;
                }
            }
            // Elements are attached in order. An element pulled off the list by a script template
            // is not added a second time.
            foreach (var n in mrow)
                row.Add(n);
            return new[] { row };
        }

        /// <summary>
        /// Return the K-th <c>LineRecord</c> found in an MTEF record list.
        ///
        ///   skipEmpty = false → every LINE that exists (even if it has no
        ///                       children) counts as a “line”.
        ///   skipEmpty = true  → empty lines are skipped, so the next real
        ///                       line moves up one ordinal.
        ///
        /// Returns null when fewer than K+1 qualifying lines exist.
        /// </summary>
        private static LineRecord KthLine(IEnumerable<Record> list, int k, bool skipEmpty = false)
        {
            // Records that are not lines are skipped and never counted. Example: for [Char, Line
            // A, empty Line, Line B], k=1 returns the empty line, but with skipEmpty it returns B.
            int seen = 0;
            foreach (var r in list)
            {
                if (!(r is LineRecord ln))
                    continue;

                if (skipEmpty && (ln.Children == null || ln.Children.Count == 0))
                    continue;

                if (seen++ == k)
                    return ln;
            }
            return null;
        }

        /// <summary>
        /// Removes and returns the last element of the running line, so the caller's list loses
        /// that element and the script element takes its place.
        /// </summary>
        private XElement PullIdentifierAsBase(List<XElement> currentLine)
        {
            if (currentLine == null || currentLine.Count == 0)
                return new XElement(mml + "mrow"); // empty placeholder

            // Drop empty <mrow> or <mstyle> “noise” that FontStyle or matrices may leave behind
            while (currentLine.Count > 0)
            {
                // Trailing empty mstyle and empty mrow elements are discarded one by one until a
                // real element or an empty list remains.
                var tail = currentLine[currentLine.Count - 1];
                bool isEmptyStyle =
                    tail.Name.LocalName == "mstyle"
                    && !tail.Elements().Any()
                    && string.IsNullOrEmpty(tail.Value);
                bool isEmptyRow = tail.Name.LocalName == "mrow" && !tail.Elements().Any();
                if (!(isEmptyStyle || isEmptyRow))
                    break;
                currentLine.RemoveAt(currentLine.Count - 1);
            }

            // When only empty styles or rows were present, the base becomes an empty placeholder.
            if (currentLine.Count == 0)
                return new XElement(mml + "mrow"); // empty placeholder

            var lastIdx = currentLine[currentLine.Count - 1];
            currentLine.RemoveAt(currentLine.Count - 1);

            // Collapse trivial <mrow><mi>x</mi></mrow> → <mi>x</mi>
            if (lastIdx.Name.LocalName == "mrow" && lastIdx.Elements().Count() == 1)
                lastIdx = lastIdx.Elements().First();

            return lastIdx;
        }

        // Helper: process a record as an inline within an mrow, capturing any preceding identifier as msub/msup base
        private XElement TransformInline(Record rec, List<XElement> currentLine)
        {
            switch (rec.Tag)
            {
                case Tag.CHAR:
                    return One(TransformChar((CharRecord)rec));
                case Tag.LINE:
                    return One(TransformLine((LineRecord)rec));
                case Tag.TMPL:
                    var tmpl = (TmplRecord)rec;
                    // The selector byte is cast directly to the template enum.
                    var sel = (TmplSel)tmpl.Selector;
                    // Within a line only the three script selectors get special handling. All
                    // other templates go through Transform.
                    if (sel == TmplSel.tmSUB || sel == TmplSel.tmSUP || sel == TmplSel.tmSUBSUP)
                    {
                        // Get all line children
                        var lines = tmpl.Children?.OfType<LineRecord>().ToList() ?? new List<LineRecord>();
                        // Null when the template has no LineRecord children.
                        var first = lines.ElementAtOrDefault(0);

                        // Direct-sub/super attach (TMPL with only super 1 super 2) - does not use MTF Subrecords
                        if (
                            (
                                tmpl.Children != null
                                && tmpl.Children.Count > 0
                                && (
                                    tmpl.Children[0].Tag == Tag.SUB
                                    || tmpl.Children[0].Tag == Tag.SUB2
                                    || tmpl.Children[0].Tag == Tag.SUBSYM
                                )
                            ) || (IsEmptyLine(first) && currentLine.Count > 0)
                        )
                        {
                            // Attaches the scripts to the element just before this template. This
                            // happens when the template's first child is a SUB, SUB2 or SUBSYM
                            // record, or when its first line is empty and something precedes it.
                            // Example: line [x, tmSUP(empty, 2)] becomes msup(x, 2).
                            XElement digit = PullIdentifierAsBase(currentLine);
                            if (sel == TmplSel.tmSUP)
                                return new XElement(mml + "msup", digit, FirstNonEmptyLineOrEmpty(lines));
                            if (sel == TmplSel.tmSUB)
                                return new XElement(mml + "msub", digit, FirstNonEmptyLineOrEmpty(lines));
                            // The first non-empty line fills msubsup's second child, which MathML
                            // renders as the subscript. The second non-empty line fills the third
                            // child, the superscript.
                            return new XElement(
                                mml + "msubsup",
                                digit,
                                NthNonEmptyLineOrEmpty(lines, 0),
                                NthNonEmptyLineOrEmpty(lines, 1)
                            );
                        }

                        // Base comes from the template's own first line when it is non-empty.
                        // Otherwise it is an empty mrow.
                        var baseXML = !IsEmptyLine(first) ? One(TransformLine(first)) : new XElement(mml + "mrow");

                        // Handler for TmplRecord Sub/Super
                        // If lines.Count == 0, use empty <mrow/> (i.e. sublineindex is optional)
                        if (sel == TmplSel.tmSUP)
                        {
                            // The script is the second LineRecord by position, empty lines
                            // included. An empty one still renders as an empty mrow.
                            var supXML =
                                (lines.ElementAtOrDefault(1) != null)
                                    ? One(TransformLine(lines[1]))
                                    : new XElement(mml + "mrow");
                            return new XElement(mml + "msup", baseXML, supXML);
                        }
                        else if (sel == TmplSel.tmSUB)
                        {
                            var subXML =
                                (lines.ElementAtOrDefault(1) != null)
                                    ? One(TransformLine(lines[1]))
                                    : new XElement(mml + "mrow");
                            return new XElement(mml + "msub", baseXML, subXML);
                        }
                        else // tmSUBSUP
                        {
                            // lines[1] fills msubsup's second child, which MathML renders as the
                            // subscript, and lines[2] fills the third child, the superscript.
                            var supXML =
                                (lines.ElementAtOrDefault(1) != null)
                                    ? One(TransformLine(lines[1]))
                                    : new XElement(mml + "mrow");
                            var subXML =
                                (lines.ElementAtOrDefault(2) != null)
                                    ? One(TransformLine(lines[2]))
                                    : new XElement(mml + "mrow");
                            return new XElement(mml + "msubsup", baseXML, supXML, subXML);
                        }
                    }
                    // All other TMPL cases: fallback
                    return One(Transform(rec));
                default:
                    return One(Transform(rec));
            }
        }

        /// <summary>
        /// Every child is rendered and all resulting nodes go into a single mrow, so the lines of a
        /// pile are not stacked vertically here. Children must be non-null.
        /// </summary>
        private IEnumerable<XNode> TransformPile(PileRecord pile)
        {
            var row = new XElement(mml + "mrow");
            foreach (var ch in pile.Children.SelectMany(Transform))
                row.Add(ch);
            return new[] { row };
        }

        // ——— Spacing helper ———
        // Convert MathType spacing byte → CSS pt string
        private string ConvertSpacing(byte sp)
        {
            // The raw byte becomes a point count with no scaling. Example: 12 gives "12pt".
            return sp.ToString() + "pt";
        }

        private IEnumerable<XNode> TransformMatrix(MatrixRecord mat)
        {
            var tbl = new XElement(mml + "mtable");

            // Codes 1–3 map to left, center and right. Any other value sets no attribute, which
            // leaves the MathML default.
            switch (mat.HJust)
            {
                case 1:
                    tbl.SetAttributeValue("columnalign", "left");
                    break;
                case 2:
                    tbl.SetAttributeValue("columnalign", "center");
                    break;
                case 3:
                    tbl.SetAttributeValue("columnalign", "right");
                    break;
            }
            // Same scheme for vertical alignment. Codes outside 1–3 set nothing.
            switch (mat.VJust)
            {
                case 1:
                    tbl.SetAttributeValue("rowalign", "top");
                    break;
                case 2:
                    tbl.SetAttributeValue("rowalign", "center");
                    break;
                case 3:
                    tbl.SetAttributeValue("rowalign", "bottom");
                    break;
            }

            if (mat.RowSpacing != null && mat.RowSpacing.Count > 0)
            {
                // One length per spacing byte, separated by spaces. Example: [2, 4] gives "2pt
                // 4pt".
                tbl.SetAttributeValue("rowspacing", string.Join(" ", mat.RowSpacing.Select(x => ConvertSpacing(x))));
            }
            if (mat.ColSpacing != null && mat.ColSpacing.Count > 0)
            {
                tbl.SetAttributeValue("columnspacing", string.Join(" ", mat.ColSpacing.Select(x => ConvertSpacing(x))));
            }

            // ——— Build a flat list of <mtd> cells ———
            var cells = new List<XElement>();

            // MTEF direct matrix: children are LineRecord
            var children = mat.Children ?? new List<Record>();

            // These are the cells: Each LineRecord is a <mtd>, not a whole <mtr>
            var lineChildren = children.OfType<LineRecord>().ToList();

            // When any LineRecord child exists, only LineRecords become cells and other children
            // are ignored. Otherwise every child is treated as a cell.
            if (lineChildren.Count > 0)
            {
                // Classical MTEF matrix: 1 LineRecord = 1 <mtd>
                foreach (var line in lineChildren)
                {
                    // Each line gives one mtd that holds the line's mrow.
                    var cellNodesList = TransformLine(line).ToList();
                    var mtd = new XElement(mml + "mtd");
                    if (cellNodesList.Count == 0)
                        mtd.Add(new XElement(mml + "mrow")); // For Proper XML
                    else
                    {
                        foreach (var n in cellNodesList)
                            mtd.Add(n);
                    }

                    cells.Add(mtd);
                }
            }
            else
            {
                // fallback: Try to interpret each child as a cell (for non-standard cases)
                foreach (var ch in mat.Children ?? new List<Record>())
                {
                    // Transform can return nothing, for an unknown tag or past the depth limit.
                    // Such a cell gets an empty mrow so the mtd is not empty.
                    var cellNodesList = Transform(ch).ToList();
                    var mtd = new XElement(mml + "mtd");
                    if (cellNodesList.Count == 0)
                        mtd.Add(new XElement(mml + "mrow")); // For Proper XML
                    else
                    {
                        foreach (var n in cellNodesList)
                            mtd.Add(n);
                    }

                    cells.Add(mtd);
                }
            }

            // ——— Slice that flat list into rows of exactly Cols ———
            int idx = 0;
            // Cells fill rows left to right, Cols per row. Missing cells become empty mtd, and any
            // cells beyond Rows×Cols are dropped. Example: a 2×2 matrix with 3 lines gives rows
            // [c0, c1] and [c2, empty].
            for (int r = 0; r < mat.Rows; r++)
            {
                var tr = new XElement(mml + "mtr");
                for (int c = 0; c < mat.Cols; c++)
                {
                    tr.Add(idx < cells.Count ? cells[idx++] : new XElement(mml + "mtd"));
                }
                tbl.Add(tr);
            }

            return new[] { tbl };
        }

        /// <summary>
        /// Standalone EMBELL records use ApplyEmbell, which works from EmbellMap alone. Character
        /// embellishments go through ApplyEmbell_JSStyle instead, so here a prime becomes a mover
        /// rather than an msup.
        /// </summary>
        private IEnumerable<XNode> TransformEmbell(EmbellRecord emb)
        {
            // If there are no children, there's nothing to decorate
            if (emb.Children == null || emb.Children.Count == 0)
                return Array.Empty<XNode>();

            // Transform all the child records into a flat list of MathML nodes
            var childrenNodes = emb.Children.SelectMany(Transform);

            // Wrap them in a single <mrow> so that the embellishment applies to all of them as one group
            var baseNode = new XElement(mml + "mrow", childrenNodes);

            // Apply the correct embellishment (e.g., tilde, hat, dot, bar, etc.)
            var decorated = ApplyEmbell(baseNode, emb.EmbellCode);

            // The decorated group is returned as a single node.
            return new[] { decorated };
        }

        /// <summary>
        /// SizeRecord emits an empty marker mstyle. The other size tags wrap their own ObjectLists
        /// in an mstyle. Anything else yields nothing.
        /// </summary>
        private IEnumerable<XNode> TransformTypeSize(Record r)
        {
            // --- Handle SizeRecord explicitly ---
            if (r is SizeRecord sizeR)
            {
                // Compute a single numeric “pt” value
                double? pt = null;

                // 1) If SizePoint is present, use |SizePoint| directly.
                if (sizeR.SizePoint.HasValue)
                {
                    // The sign is dropped: -12 and 12 both give 12pt.
                    pt = Math.Abs(sizeR.SizePoint.Value);
                }
                else if (sizeR.LSize.HasValue || sizeR.DSize.HasValue)
                {
                    // 2) Otherwise, add LSize and DSize.
                    double intPart = sizeR.LSize.GetValueOrDefault();
                    // LSize and DSize are added, with a missing part counted as 0. Example: LSize
                    // 10 and DSize 2 give 12pt.
                    double fracPart = (double)sizeR.DSize.GetValueOrDefault();
                    pt = intPart + fracPart;
                }

                // 3) If pt is still null or non-positive, skip emitting a style
                if (pt is null or <= 0)
                    return Array.Empty<XNode>();

                // 4) Produce a single <mstyle mathsize="{pt}pt" />
                var styleElem = new XElement(
                    mml + "mstyle",
                    new XAttribute("mathsize", pt.Value.ToString(CultureInfo.InvariantCulture) + "pt")
                );
                // The mstyle wraps nothing, so the content that follows is its sibling, not its
                // child. NormalizeMathML later removes it as a childless mstyle that has
                // attributes.
                return new[] { styleElem };
            }

            // --- Handle other “type-size” changes (FULL, SUB, SUB2, SYM, SUBSYM) ---
            if (r is SimpleRecord simpleR && simpleR.ObjectLists != null && simpleR.ObjectLists.Count > 0)
            {
                // Unlike SIZE, these tags carry their content in ObjectLists, which is rendered
                // inside the mstyle.
                var style = new XElement(mml + "mstyle");

                // Map MTEF’s SizeRecord byte to a MathML-level attribute:
                switch (r.Tag)
                {
                    case Tag.FULL:
                        style.SetAttributeValue("displaystyle", "true");
                        break;
                    case Tag.SUB:
                        // A scriptlevel with a leading + is relative to the inherited level, so
                        // nested SUB records accumulate.
                        style.SetAttributeValue("scriptlevel", "+1");
                        break;
                    case Tag.SUB2:
                        style.SetAttributeValue("scriptlevel", "+2");
                        break;
                    case Tag.SYM:
                        style.SetAttributeValue("displaystyle", "false");
                        break;
                    case Tag.SUBSYM:
                        style.SetAttributeValue("scriptlevel", "+1");
                        style.SetAttributeValue("displaystyle", "false");
                        break;
                }

                // Every object in every list is rendered through Transform and added in order.
                foreach (var ch in simpleR.ObjectLists.SelectMany(Transform))
                {
                    style.Add(ch);
                }

                return new[] { style };
            }

            // If it’s none of the above, skip
            return Array.Empty<XNode>();
        }

        /// <summary>
        /// Always returns an mstyle, with mathcolor set only when the index was preloaded. It holds
        /// no children, so colored content follows as its sibling. Example: R=255, G=0, B=128 gives
        /// #FF0080.
        /// </summary>
        private IEnumerable<XNode> TransformColor(ColorRecord c)
        {
            var style = new XElement(mml + "mstyle");

            // The lookup uses the arrival numbering set up in PreloadDefs.
            if (_colors.TryGetValue((ushort)c.ColorDefIndex, out var rgb))
            {
                string hex = $"#{rgb.R:X2}{rgb.G:X2}{rgb.B:X2}";
                style.SetAttributeValue("mathcolor", hex);
            }

            return new[] { style };
        }

        // Unified, exhaustive version
        private void CollectAllLines(Record rec, List<LineRecord> result)
        {
            // Walks depth-first in document order. A LineRecord is added and not searched further,
            // so lines inside a line are not collected. Piles, templates and matrices are walked
            // through, and other record kinds are ignored.
            if (rec is LineRecord l)
            {
                result.Add(l);
            }
            else if (rec is PileRecord p && p.Children != null)
            {
                foreach (var ch in p.Children)
                    CollectAllLines(ch, result);
            }
            else if (rec is TmplRecord t && t.Children != null)
            {
                foreach (var ch in t.Children)
                    CollectAllLines(ch, result);
            }
            else if (rec is MatrixRecord m && m.Children != null)
            {
                foreach (var ch in m.Children)
                    CollectAllLines(ch, result);
            }
        }

        // ===================================================================
        //                  TmplRecord Transform Logic
        // ===================================================================
        private IEnumerable<XNode> TransformTmplGeneral(TmplRecord t)
        {
            // True for an mtable with at least two mtr, or for an mrow whose first mtable child
            // has at least two.
            bool IsMultiRowTable(XNode tnode)
            {
                // Direct table with ≥ 2 mtr
                if (
                    tnode is XElement e
                    && e.Name == mml + "mtable"
                    && e.Elements(mml + "mtr").Skip(1).Any() // skip(1) => at least one more mtr
                )
                    return true;

                // Wrapped in a single <mrow>
                if (tnode is XElement row1 && row1.Name == mml + "mrow")
                {
                    var inner = row1.Elements(mml + "mtable").FirstOrDefault();
                    if (inner != null && inner.Elements(mml + "mtr").Skip(1).Any())
                        return true;
                }

                return false;
            }
            // Helper: true if node is an open‐only <mfenced> (close==""),
            // meaning the surrounding TMPL half‐bracket already drew a brace.
            bool IsOpenOnlyMfenced(XNode tnode)
            {
                // An mfenced with an empty close attribute, such as the one the brace case-layout
                // builds.
                return tnode is XElement e
                    && e.Name == mml + "mfenced"
                    && (string)e.Attribute("close") == ""; // drop the duplicate right side
            }

            // The selector byte is cast directly, so each enum value must equal the template
            // number in the record.
            TmplSel sel = (TmplSel)(t.Selector);
            switch (sel)
            {
                // ----- 1) Enclosure frames (parentheses, brackets, angle, bars, etc.) -----
                case TmplSel.tmANGLE:
                case TmplSel.tmPAREN:
                case TmplSel.tmBRACE:
                case TmplSel.tmBRACK:
                case TmplSel.tmBAR:
                case TmplSel.tmDBAR:
                case TmplSel.tmFLOOR:
                case TmplSel.tmCEILING:
                case TmplSel.tmOBRACK:
                {
                    // Selectors listed in this case but missing from Delims would fall back to
                    // round parentheses. All nine listed selectors are in Delims.
                    if (!Delims.TryGetValue(sel, out var tuple))
                        tuple = ("(", ")", true);
                    var (open, close, stretchy) = tuple;
                    // Brace case layout: when any line collected from the template contains the
                    // tab marker, every collected line becomes a two-cell row, split at its first
                    // tab.
                    if (sel == TmplSel.tmBRACE && t.Children != null)
                    {
                        var allLines = new List<LineRecord>();
                        foreach (var child in t.Children)
                            CollectAllLines(child, allLines); // exhaustive recursion

                        // Only do 2-cell if TAB found and at least one line
                        bool hasTab = allLines.Any(ln =>
                            (ln.Children ?? new List<Record>()).Any(child => IsTabChar(child))
                        );
                        if (hasTab && allLines.Count > 0)
                        {
                            // Build <mtable> with every LineRecord
                            var brace = new XElement(mml + "mtable");
                            // Fixed layout for the case table: left-aligned, 3pt between rows, and
                            // 1em between the two cells.
                            brace.SetAttributeValue("columnalign", "left");
                            brace.SetAttributeValue("rowspacing", "3pt");
                            brace.SetAttributeValue("columnspacing", "1em");

                            foreach (var line in allLines)
                            {
                                // The text before the tab fills the first cell and the text after
                                // it fills the second.
                                var (pro, con) = RenderLineAsCaseCells(line);
                                var mtr = new XElement(mml + "mtr");
                                var td1 = new XElement(mml + "mtd");
                                var td2 = new XElement(mml + "mtd");
                                foreach (var n in pro)
                                    td1.Add(n);
                                foreach (var n in con)
                                    td2.Add(n);
                                mtr.Add(td1, td2);
                                brace.Add(mtr);
                            }

                            // The brace is drawn only on the left. Example: lines "x ⇥ x≥0" and
                            // "−x ⇥ x<0" become rows [x | x≥0] and [−x | x<0] inside mfenced
                            // open="{" close="".
                            var openOnly = new XElement(
                                mml + "mfenced",
                                new XAttribute("open", open),
                                new XAttribute("close", ""),
                                brace
                            );
                            return new[] { openOnly };
                        }
                    }

                    // --- Detect half-bracket (template-based) wrappers ---
                    XElement baseXML;
                    // When the first child is a pile with children, its LineRecords are stacked in
                    // a one-column table, but only if there are at least two of them.
                    if (
                        t.Children != null
                        && t.Children.Count > 0
                        && t.Children[0] is PileRecord pile0
                        && pile0.Children != null
                        && pile0.Children.Count > 0
                    )
                    {
                        var lines = pile0.Children.OfType<LineRecord>().ToList();
                        // Only LineRecords become rows. Any other pile children are skipped in
                        // this branch.
                        if (lines.Count > 1)
                        {
                            var table = new XElement(mml + "mtable");
                            table.SetAttributeValue("columnalign", "left");
                            table.SetAttributeValue("rowspacing", "3pt");
                            foreach (var line in lines)
                            {
                                var mtr = new XElement(mml + "mtr");
                                var mtd = new XElement(mml + "mtd");
                                foreach (var n in TransformLine(line))
                                    mtd.Add(n);
                                mtr.Add(mtd);
                                table.Add(mtr);
                            }
                            baseXML = table;
                        }
                        else
                        {
                            // Fallback: serialize as a single mrow
                            var fallbackRow = new XElement(mml + "mrow");
                            // A pile with at most one line renders all its children, not just
                            // lines, into one mrow.
                            foreach (var child in pile0.Children)
                                foreach (var n in Transform(child))
                                    fallbackRow.Add(n);
                            baseXML = fallbackRow;
                        }
                    }
                    else
                    {
                        // Take the first non-empty LineRecord, else the first line/pile/matrix child
                        var lines =
                            t.Children?.Where(ch => ch is LineRecord || ch is PileRecord || ch is MatrixRecord)
                                .ToList() ?? new List<Record>();

                        // Otherwise the body is the first non-empty LineRecord among the line,
                        // pile and matrix children. If every line is empty, the first child of any
                        // of those three kinds is rendered.
                        if (lines.Count > 0)
                        {
                            var nonEmptyLine = lines.OfType<LineRecord>().FirstOrDefault(ln => !IsEmptyLine(ln));
                            if (nonEmptyLine != null)
                                baseXML = One(TransformLine(nonEmptyLine));
                            else
                                baseXML = One(Transform(lines[0]));
                        }
                        else
                        {
                            baseXML = new XElement(mml + "mrow");
                        }
                    }
                    {
                        // — a multi-row <mtable> body is wrapped directly in an <mfenced>
                        if (IsMultiRowTable(baseXML))
                        {
                            // A body table with two or more rows, bare or as the first mtable
                            // inside an mrow, is fenced directly. Only the mtable itself goes into
                            // the mfenced.
                            var target = baseXML;

                            if (baseXML.Name == mml + "mrow")
                            {
                                var tbl = baseXML.Elements(mml + "mtable").FirstOrDefault();
                                if (tbl != null)
                                    target = tbl;
                            }
                            // Example: tmPAREN around a two-row pile gives mfenced open="("
                            // close=")" holding the table, with no separate mo fences.
                            var out1 = new XElement(
                                mml + "mfenced",
                                new XAttribute("open", open),
                                new XAttribute("close", close ?? string.Empty),
                                target
                            );
                            // Return ONLY this—no outer brackets
                            return new[] { out1 };
                        }
                    }

                    // Otherwise the body sits between two mo fences. Every Delims entry used by
                    // this case is stretchy, so both fences get symmetric="true" together with a
                    // prefix or postfix form.
                    var row = new XElement(mml + "mrow");
                    XElement openFence = new XElement(mml + "mo", open);
                    openFence.SetAttributeValue("fence", "true");
                    openFence.SetAttributeValue("stretchy", stretchy ? "true" : "false");
                    if (stretchy)
                    {
                        openFence.SetAttributeValue("symmetric", "true");
                        openFence.SetAttributeValue("form", "prefix");
                    }
                    row.Add(openFence);
                    row.Add(baseXML);
                    // skip adding a right‐side mo if close==""
                    // or
                    // skip adding a right‐side <mo> if the body was already an open‐only <mfenced>
                    if (!string.IsNullOrEmpty(close) && !IsOpenOnlyMfenced(baseXML))
                    {
                        // The closing fence mirrors the opening one, using the postfix form.
                        XElement closeFence = new XElement(mml + "mo", close);
                        closeFence.SetAttributeValue("fence", "true");
                        closeFence.SetAttributeValue("stretchy", stretchy ? "true" : "false");
                        if (stretchy)
                        {
                            closeFence.SetAttributeValue("symmetric", "true");
                            closeFence.SetAttributeValue("form", "postfix");
                        }
                        row.Add(closeFence);
                    }
                    return new[] { row };
                }
                // ----- 2) Fractions: tmFRACT → <mfrac> -----
                case TmplSel.tmFRACT:
                {
                    // Numerator and denominator are the first and second LineRecords, empty ones
                    // included, so an empty numerator line keeps the denominator in second place.
                    var num = KthLine(t.Children, 0);
                    var den = KthLine(t.Children, 1);

                    // ⇢ forgiving: if a branch is missing, supply an empty <mrow/>
                    XElement numXml = (num != null) ? One(TransformLine(num)) : new XElement(mml + "mrow");

                    XElement denXml = (den != null) ? One(TransformLine(den)) : new XElement(mml + "mrow");
                    var frac = new XElement(mml + "mfrac", numXml, denXml);
                    return new[] { frac };
                }

                // ----- 3) Root: tmROOT → <mroot> or <msqrt> -----
                case TmplSel.tmROOT:
                {
                    var radicand = KthLine(t.Children, 0);
                    // The radicand is the first line counting empty ones. The index is the second
                    // non-empty line. Example: [x, 3] gives mroot(x, 3), while [x, empty] gives
                    // msqrt(x).
                    var rootIndex = KthLine(t.Children, 1, skipEmpty: true);

                    XElement radicandXml = (radicand != null) ? One(TransformLine(radicand)) : new XElement(mml + "mrow");
                    if (rootIndex != null)
                    {
                        var rootIndexXml = One(TransformLine(rootIndex));
                        // MathML's mroot takes the base first and the index second.
                        return new[] { new XElement(mml + "mroot", radicandXml, rootIndexXml) };
                    }
                    else
                    {
                        return new[] { new XElement(mml + "msqrt", radicandXml) };
                    }
                }

                // ----- 4) Sub/Sup/SubSup: tmSUB / tmSUP / tmSUBSUP → msub / msup / msubsup -----

                case TmplSel.tmSUB:
                case TmplSel.tmSUP:
                case TmplSel.tmSUBSUP:
                {
                    // Reached through Transform, for example at top level or inside a pile. Within
                    // a line, TransformInline handles these selectors first.
                    var lines = t.Children?.OfType<LineRecord>().ToList() ?? new List<LineRecord>();
                    var first = lines.ElementAtOrDefault(0);

                    // The base is the first LineRecord, even when it is empty.
                    var baseXML = (first != null) ? One(TransformLine(first)) : new XElement(mml + "mrow");

                    if (sel == TmplSel.tmSUP)
                    {
                        var supXML =
                            (lines.ElementAtOrDefault(1) != null)
                                ? One(TransformLine(lines[1]))
                                : new XElement(mml + "mrow");
                        return new[] { new XElement(mml + "msup", baseXML, supXML) };
                    }
                    if (sel == TmplSel.tmSUB)
                    {
                        var subXML =
                            (lines.ElementAtOrDefault(1) != null)
                                ? One(TransformLine(lines[1]))
                                : new XElement(mml + "mrow");
                        return new[] { new XElement(mml + "msub", baseXML, subXML) };
                    }
                    /* SUBSUP */
                    {
                        // The second LineRecord fills msubsup's second child, rendered as the
                        // subscript, and the third fills the superscript slot.
                        var supXML =
                            (lines.ElementAtOrDefault(1) != null)
                                ? One(TransformLine(lines[1]))
                                : new XElement(mml + "mrow");
                        var subXML =
                            (lines.ElementAtOrDefault(2) != null)
                                ? One(TransformLine(lines[2]))
                                : new XElement(mml + "mrow");
                        return new[] { new XElement(mml + "msubsup", baseXML, supXML, subXML) };
                    }
                }

                // ----- 5) Large operators (no limits variants) -----
                case TmplSel.tmINTEG:
                case TmplSel.tmSUM:
                case TmplSel.tmPROD:
                case TmplSel.tmCOPROD:
                case TmplSel.tmUNION:
                case TmplSel.tmINTER:
                case TmplSel.tmINTOP:
                {
                    // Look up the “main” big operator; default to ∑ if unlisted.
                    string op = LargeOps.TryGetValue(sel, out var glyph) ? glyph : "∑";

                    // Prefer the actual glyph written with this template
                    string sym = ExtractLargeOpFromSym(t, op);

                    // 0x10 means limits UNDER/OVER for the integral family; other operators test VAR_LIMITS_UNDER_OVER
                    bool limits =
                        (sel == TmplSel.tmINTEG || sel == TmplSel.tmINTOP)
                            ? (t.Variation & 0x10) != 0
                            : (t.Variation & VAR_LIMITS_UNDER_OVER) != 0;

                    // Empty lines are removed before positions are read, so body, lower and upper
                    // are the first three lines that have rootIndexXml.
                    var children =
                        t.Children
                            ?.OfType<LineRecord>() // keep only Mtef Lines
                            .Where(ln => !IsEmptyLine(ln)) // skip stray <mtd/> cells
                            .ToList()
                        ?? new List<LineRecord>(); // empty if t.Children == null

                    var body = children.ElementAtOrDefault(0); // may be null
                    var lower = children.ElementAtOrDefault(1); // may be null
                    var upper = children.ElementAtOrDefault(2); // may be null

                    // BuildLargeOp picks the element from the limits present and the limits flag.
                    // Example: a sum with Variation 0x02 and both limits gives munderover. An
                    // integral with the same Variation gives msubsup, because only bit 0x10 counts
                    // for integrals.
                    return new[] { BuildLargeOp(sym, body, lower, upper, limits) };
                }

                case TmplSel.tmARROW:
                {
                    // The first LineRecord goes over the arrow and the second under it, with
                    // positions counted including empty lines.
                    var lines = t.Children.OfType<LineRecord>().ToList();
                    var overLn = lines.ElementAtOrDefault(0);
                    var underLn = lines.ElementAtOrDefault(1);

                    // 1) Resolve arrow glyph: prefer actual character, fallback to map
                    var glyphRec = t.Children.OfType<CharRecord>().FirstOrDefault(c => c.Character > 0);
                    string arrowGlyph;
                    if (glyphRec != null && IsMtCodePUARange(glyphRec.Character))
                        arrowGlyph = GetSymbolByPosition(glyphRec.Character) ?? CharToString(glyphRec);
                    else if (glyphRec != null)
                        arrowGlyph = CharToString(glyphRec);
                    else
                        arrowGlyph = AccentOps.TryGetValue(sel, out var fallback) ? fallback : "→";
                    // Guards against an empty mapping, falling back to a right arrow.
                    if (string.IsNullOrEmpty(arrowGlyph))
                        arrowGlyph = "→";

                    var arrowMo = new XElement(mml + "mo", arrowGlyph);
                    arrowMo.SetAttributeValue("stretchy", "true");

                    // 2) Build MathML based on present and non-empty lines
                    bool hasOver = overLn != null && !IsEmptyLine(overLn);
                    bool hasUnder = underLn != null && !IsEmptyLine(underLn);

                    // munderover takes base, under, over in that order, so the second line is
                    // placed before the first.
                    if (hasOver && hasUnder)
                    {
                        return new[]
                        {
                            new XElement(
                                mml + "munderover",
                                arrowMo,
                                One(TransformLine(underLn)), // [2] the under limit
                                One(TransformLine(overLn)) // [1] the over limit
                            ),
                        };
                    }
                    else if (hasOver)
                    {
                        return new[] { new XElement(mml + "mover", arrowMo, One(TransformLine(overLn))) };
                    }
                    else if (hasUnder)
                    {
                        return new[] { new XElement(mml + "munder", arrowMo, One(TransformLine(underLn))) };
                    }
                    else
                    {
                        // With no labels, the arrow is emitted as a lone stretchy mo.
                        return new[] { arrowMo };
                    }
                }

                // ----- 6) Single-char accents / diacritics -----
                case TmplSel.tmUBAR:
                case TmplSel.tmOBAR:
                case TmplSel.tmVEC:
                case TmplSel.tmTILDE:
                case TmplSel.tmHAT:
                case TmplSel.tmARC:
                {
                    // Only the first child is used, whatever its kind, and later children are
                    // ignored. With no children nothing is emitted.
                    var cont = t.Children?.ElementAtOrDefault(0);
                    if (cont == null)
                        return Array.Empty<XNode>();

                    // 1) Look up which MathML op to use
                    var ops = AccentOps.TryGetValue(sel, out string s) ? s : "¯";

                    // 2) Decide above vs. below
                    bool under = (sel == TmplSel.tmUBAR);

                    // 3) Build a <mo> for the accent mark
                    var moAccent = new XElement(mml + "mo", ops);
                    // Stretchy lets the mark widen over a longer base.
                    moAccent.SetAttributeValue("stretchy", "true");
                    // Only tmUBAR goes below. tmOBAR, tmVEC, tmTILDE, tmHAT and tmARC go above.
                    // These movers carry no accent attribute, so NormalizeMathML's arrow rewrite
                    // leaves tmVEC's arrow as it is.
                    if (!under)
                    {
                        // “over” ⇒ <mover><mrow>…base…</mrow><mo>ops</mo></mover>
                        return new[] { new XElement(mml + "mover", new XElement(mml + "mrow", Transform(cont)), moAccent) };
                    }
                    else
                    {
                        // “under” ⇒ <munder><mrow>…base…</mrow><mo>ops</mo></munder>
                        return new[] { new XElement(mml + "munder", new XElement(mml + "mrow", Transform(cont)), moAccent) };
                    }
                }

                // ----- 7) Labeled division: tmLDIV → <mfrac> -----
                case TmplSel.tmLDIV:
                {
                    // Uses the first two LineRecords by position, empty ones included.
                    var lines = t.Children.OfType<LineRecord>().ToList();
                    var first = lines.ElementAtOrDefault(0);
                    var second = lines.ElementAtOrDefault(1);

                    // ⇢ forgiving: substitute bare <mrow/> if a side is absent
                    XElement firstXml = (first != null) ? One(TransformLine(first)) : new XElement(mml + "mrow");

                    // Example: lines [a, b] yield an mfrac with b above the bar and a below it.
                    XElement secondXml = (second != null) ? One(TransformLine(second)) : new XElement(mml + "mrow");

                    // Note the reversal: the “second” goes in the numerator slot, the “first” in the denominator slot.
                    return new[] { new XElement(mml + "mfrac", secondXml, firstXml) };
                }

                // ----- 8) Limit: tmLIM → <munder> for “lim” -----
                case TmplSel.tmLIM:
                {
                    var valid =
                        t.Children?.OfType<LineRecord>() // MathType skips stray <mtd/> cells…
                            .Where(ln => !IsEmptyLine(ln)) // …so filter them out here
                            .ToList()
                        ?? new List<LineRecord>();

                    // Only the first two non-empty lines are used. A third one is ignored.
                    var body = valid.ElementAtOrDefault(0);
                    var under = valid.ElementAtOrDefault(1);

                    if (body == null)
                    {
                        // Nothing to draw → emit nothing
                        return Array.Empty<XNode>();
                    }

                    // With an under line, the body is placed above it in munder.
                    var bodyXml = One(TransformLine(body));
                    if (under != null)
                    {
                        var underXml = One(TransformLine(under));
                        return new[] { new XElement(mml + "munder", bodyXml, underXml) };
                    }
                    else
                    {
                        // Only the “lim” body, no under-limit
                        return new[] { bodyXml };
                    }
                }
                // Any selector without a case here, such as tmINTERVAL, tmSUMOP, tmHBRACE,
                // tmHBRACK, tmDIRAC, tmJSTATUS, tmSTRIKE or tmBOX, renders all of its children in
                // order inside one mrow. Children must be non-null.
                default:
                {
                    var row = new XElement(mml + "mrow");
                    foreach (var ch in t.Children.SelectMany(Transform))
                        row.Add(ch);
                    return new[] { row };
                }
            }
        }

        private static string ExtractLargeOpFromSym(TmplRecord t, string fallback)
        {
            // MTEF streams store the (possibly multi‑char) large operator as one or more
            // CharRecords *immediately after* an explicit SymRecord / SubSymRecord.
            // If we cannot find such a run, we simply fall back to the default glyph.

            if (t.Children == null)
                return fallback;

            // 1) Find the first SymRecord / SubSymRecord in the children list.
            int startIdx = -1;
            // Only the first SYM or SUBSYM child marks where the operator characters start.
            for (int i = 0; i < t.Children.Count; i++)
            {
                var r = t.Children[i];
                if (r.Tag == Tag.SYM || r.Tag == Tag.SUBSYM)
                {
                    startIdx = i;
                    break;
                }
            }
            if (startIdx < 0)
                return fallback; // no explicit operator characters

            // 2) Collect all CharRecords that *follow* the Sym container.
            var codes = new List<ushort>();
            // Every CharRecord after the marker counts, even past lines or other records in
            // between.
            for (int i = startIdx + 1; i < t.Children.Count; i++)
            {
                if (t.Children[i] is CharRecord cr)
                    codes.Add(cr.Character);
            }
            if (codes.Count == 0)
                return fallback;

            // 3) Map the code sequence to one of the canonical multi‑char operators.

            // Integral family  ∫ (U+222B) → ∬ (U+222C) → ∭ (U+222D)
            if (codes[0] == 0x222B)
            {
                // Example: two 0x222B codes give ∬ and three give ∭. Four or more give the raw
                // characters joined together.
                return codes.Count switch
                {
                    1 => "∫",
                    2 => "∬",
                    3 => "∭",
                    _ => new string(codes.Select(c => (char)c).ToArray())
                };
            }

            // Contour (closed) integral family  ∮ (U+222E) → ∯ (U+222F) → ∰ (U+2230)
            if (codes[0] == 0x222E)
            {
                return codes.Count switch
                {
                    1 => "∮",
                    2 => "∯",
                    3 => "∰",
                    _ => new string(codes.Select(c => (char)c).ToArray())
                };
            }

            // Otherwise take the first (or only) code point
            return char.ConvertFromUtf32(codes[0]);
        }

        /// <summary>
        /// Emit <munderover>, <munder>, <mover>, <msubsup>, <msub>, <msup> or a
        /// bare &lt;mo&gt; depending on which optional children are present.
        /// </summary>
        private XElement BuildLargeOp(string op, Record body, Record lower, Record upper, bool limitsUnderOver)
        {
            // Always normalise the big–operator glyph
            var opElem = new XElement(mml + "mo", op);
            // largeop marks the glyph for the enlarged display size.
            opElem.SetAttributeValue("largeop", "true");

            XElement withLimits;
            // MathML orders munderover and msubsup as base, lower or subscript, then upper or
            // superscript.
            if (lower != null && upper != null)
            {
                // Both limits always get wrapped inside their own <mrow>
                XElement mrowLower = new XElement(mml + "mrow", Transform(lower));
                XElement mrowUpper = new XElement(mml + "mrow", Transform(upper));

                withLimits = limitsUnderOver
                    ? new XElement(mml + "munderover", opElem, mrowLower, mrowUpper)
                    : new XElement(mml + "msubsup", opElem, mrowLower, mrowUpper);
            }
            else if (lower != null)
            {
                XElement mrowLower = new XElement(mml + "mrow", Transform(lower));
                withLimits = limitsUnderOver
                    ? new XElement(mml + "munder", opElem, mrowLower)
                    : new XElement(mml + "msub", opElem, mrowLower);
            }
            else if (upper != null)
            {
                XElement mrowUpper = new XElement(mml + "mrow", Transform(upper));
                withLimits = limitsUnderOver
                    ? new XElement(mml + "mover", opElem, mrowUpper)
                    : new XElement(mml + "msup", opElem, mrowUpper);
            }
            else
            {
                withLimits = opElem; // pure ∑ ∫ ∮ …
            }

            // Without a body, the operator with its limits is returned alone.
            if (body == null)
                return withLimits; // nothing below

            // wrap everything in a row so it can scale
            var row = new XElement(mml + "mrow", withLimits);
            foreach (var n in Transform(body))
                row.Add(n);

            return row;
        }

        /// <summary>
        /// Used for standalone EMBELL records. Unlike ApplyEmbell_JSStyle, it sets accent="true" on
        /// the mo and places every Mo entry, primes included, in a mover or munder.
        /// </summary>
        private XElement ApplyEmbell(XElement baseNode, byte embellCode)
        {
            // 1) Look up mapping
            if (!EmbellMap.TryGetValue((EmbellCode)embellCode, out var entry))
            {
                // Fallback to a conservative overbar embellishment
                var xmo = new XElement(mml + "mo", "¯");
                xmo.SetAttributeValue("stretchy", "true");
                xmo.SetAttributeValue("accent", "true");
                return new XElement(mml + "mover", baseNode, xmo);
            }
            // A notation entry takes precedence over Mo, so strike and bar codes become menclose.
            if (!string.IsNullOrEmpty(entry.MencloseNotation))
            {
                return new XElement(mml + "menclose", new XAttribute("notation", entry.MencloseNotation), baseNode);
            }
            // The macron here is a guard for entries that have neither a notation nor a glyph.
            var mo = new XElement(mml + "mo", entry.Mo ?? "¯");
            mo.SetAttributeValue("stretchy", "true");
            mo.SetAttributeValue("accent", "true");

            if (!entry.Under)
                return new XElement(mml + "mover", baseNode, mo);
            else
                return new XElement(mml + "munder", baseNode, mo);
        }

        // Applies every embellishment in 'embells' to baseNode.
        // 'embells' is the List<EmbellRecord> found on a CharRecord.
        private XElement ApplyEmbellishmentsToNode(XElement baseNode, List<EmbellRecord> embells)
        {
            // With a null or empty list, the base node is returned unchanged.
            XElement result = baseNode;
            if (embells == null || embells.Count == 0)
                return result;

            // If MT stores the embellishments from innermost to outermost,
            // then simply loop over 'embells' in order. Each call wraps around 'result'.
            foreach (var em in embells)
            {
                // Each step wraps the previous result, so the last entry in the list ends up
                // outermost. Example: [emb1DOT, emb1PRIME] on x gives msup(mover(x, ˙), ′).
                result = ApplyEmbell_JSStyle(result, em.EmbellCode);
            }

            return result;
        }

        private static bool IsMtCodePUARange(int v)
        {
            // Values up to 126 are rejected early. The later ranges lie inside 0xE900–0xEFFF, so
            // in effect the test accepts exactly that range.
            if (v <= 126) return false;
            return (v >= 0xE900 && v <= 0xEFFF)
                || (v >= 0xEB00 && v <= 0xEBFF)
                || (v >= 0xED00 && v <= 0xEDFF)
                || (v >= 0xEF00 && v <= 0xEFFF);
        }

        /// <summary>
        /// The gaps at 0xD7 and 0xF7 exclude × and ÷, which then go on to operator classification.
        /// </summary>
        private static bool ForceMiByLatinRange(int v) =>
            (v >= 0xC0 && v <= 0xD6) ||  // Latin-1 Supplement A split
            (v >= 0xD9 && v <= 0xF6) ||  // Latin-1 Supplement A split
            (v >= 0xF9 && v <= 0x1FD);    // Latin-1 Supplement A split

        /// <summary>
        /// Reinterprets an internal MathType 6/7 codepoint (PUA or otherwise) to UTF-16 using its internal lookup table.
        /// </summary>
        private static string GetSymbolByPosition(int mtCodeValue)
        {
            // Returns null for unmapped codes. Callers then fall back to the literal code point.
            return MTCodePUAMap.TryGetValue(mtCodeValue, out var c) ? c : null;
        }

        private IEnumerable<XNode> TransformChar(CharRecord ch)
        {
            // Spacing check
            var mtspace = TryEmitMTSpace(ch.Character);
            if (mtspace != null)
                return new[] { mtspace };

            string txt;

            // Codes in the private range are mapped when the table lists them. Unlisted ones are
            // emitted as the raw private-use character.
            if (IsMtCodePUARange(ch.Character))
            {
                txt = GetSymbolByPosition(ch.Character) ?? CharToString(ch);
            }
            else
            {
                txt = CharToString(ch);
            }

            // Code 0 gives an empty string and no node.
            if (string.IsNullOrEmpty(txt))
                return Array.Empty<XNode>();

            // Identify the char: Are we a Function/Range/Operator/ID/Symbols/Text on standard Symbol font?
            ushort ch2 = (ushort)ch.Character;
            // Typeface 6 forces mo for any text, digits included.
            bool isFunctionFont = (ch.Typeface == 6);
            bool isMiByRange = ForceMiByLatinRange(ch2);

            string tag;
            // The order decides the tag: a single digit gives mn, unless the typeface is 6, which
            // gives mo. Then the Latin range gives mi, a single non-letter non-digit gives mo,
            // text mode gives mtext, and anything else gives mi. Example: '5' → mn, 'x' in text
            // mode → mtext, 'é' → mi, '+' → mo.
            if (txt.Length == 1 && char.IsDigit(txt[0]) && !isFunctionFont)
                tag = "mn";
            else if (isFunctionFont)
                tag = "mo";
            else if (isMiByRange)
                tag = "mi";
            else if (IsOperatorLike(txt))
                tag = "mo"; // Operators (+, −, ×, etc)
            else if (ch.CharacterMode == CharacterMode.Text)
                tag = "mtext";
            else
                tag = "mi";

            // Only mi and mn results are checked again. Example: 0xE92F maps to ǁ, which is a
            // Unicode letter, so it is first classed mi and then switched to mo here.
            if (tag == "mi" || tag == "mn")
            {
                if (OperatorOverrideSet.Contains(txt))
                    tag = "mo";
            }

            // Emit the MathML node
            XElement baseNode = new XElement(mml + tag, txt);

            // Embellishments wrap the token, so the returned node may be msup, mover, munder,
            // menclose or mmultiscripts instead of a bare token.
            if (ch.EmbellishmentList != null && ch.EmbellishmentList.Count > 0)
                baseNode = ApplyEmbellishmentsToNode(baseNode, ch.EmbellishmentList);

            return new[] { baseNode };
        }

        private static string CharToString(CharRecord ch)
        {
            ushort code = ch.Character;
            // Code 0 gives an empty string, which TransformChar treats as no output.
            if (code == 0)
                return "";
            // ConvertFromUtf32 throws ArgumentOutOfRangeException for a code in the surrogate
            // range 0xD800–0xDFFF.
            return char.ConvertFromUtf32(code);
        }

        /// <summary>
        /// Namespace of every element built here. NormalizeMathML reads it back as the root's
        /// default namespace.
        /// </summary>
        private static readonly XNamespace mml = "http://www.w3.org/1998/Math/MathML";

        // Map of MTEF LARGE OPERATOR template values to their corresponding MathML symbols.
        // This includes standard, integral, and contour variants.
        private static readonly Dictionary<TmplSel, string> LargeOps = new()
        {
            [TmplSel.tmSUM] = "∑", // Summation
            [TmplSel.tmPROD] = "∏", // Product
            [TmplSel.tmCOPROD] = "∐", // Coproduct
            [TmplSel.tmUNION] = "∪", // Union
            [TmplSel.tmINTER] = "∩", // Intersection
            [TmplSel.tmINTOP] = "∫", // Generic integral (could be ∫, ∬, ∭, ∮, etc.)
            [TmplSel.tmINTEG] = "∫", // Standard/indefinite integral
            // The precise integral or contour symbol may be overridden by extracting the actual sym.
        };

        // Map of MTEF ACCENT / DIACRITIC template values to MathML marks.
        private static readonly Dictionary<TmplSel, string> AccentOps = new()
        {
            [TmplSel.tmVEC] = "→", // Arrow -> Vector
            [TmplSel.tmHAT] = "^", // Circumflex
            [TmplSel.tmTILDE] = "~",
            [TmplSel.tmOBAR] = "¯", // MathType 0x0D = Template OVER
            [TmplSel.tmUBAR] = "¯", // MathType 0x0C = Template UNDER
            [TmplSel.tmARC] = "⌢", // Arc
            [TmplSel.tmARROW] = "→", // Arrow template
        };

        // Delimiter map
        private static readonly Dictionary<TmplSel, (string open, string close, bool stretchy)> Delims = new()
        {
            [TmplSel.tmPAREN] = ("(", ")", true),
            [TmplSel.tmBRACE] = ("{", "}", true),
            [TmplSel.tmBRACK] = ("[", "]", true),
            [TmplSel.tmANGLE] = ("⟨", "⟩", true),
            [TmplSel.tmBAR] = ("|", "|", true),
            [TmplSel.tmDBAR] = ("‖", "‖", true),
            [TmplSel.tmFLOOR] = ("⌊", "⌋", true),
            [TmplSel.tmCEILING] = ("⌈", "⌉", true),
            [TmplSel.tmOBRACK] = ("❲", "❳", true),
            // Half-brackets, as fences (not strictly correct for MTEF, which models them as templates)
            [TmplSel.tmHBRACE] = ("⏞", "⏟", false),
            [TmplSel.tmHBRACK] = ("⎴", "⎵", false),
        };

        /// <summary>
        /// Maps MathType 6/7 Symbol font uppercase Greek mappings
        /// </summary>
        // Funcs for Symbol(MTCP:130) and Greek(MTCP:131) fonts
        private static readonly Dictionary<char, string> SymUpperGreek = new()
        {
            ['A'] = "Α",
            ['B'] = "Β",
            ['G'] = "Γ",
            ['D'] = "Δ",
            ['E'] = "Ε",
            ['Z'] = "Ζ",
            ['H'] = "Η",
            ['Q'] = "Θ",
            ['I'] = "Ι",
            ['K'] = "Κ",
            ['L'] = "Λ",
            ['M'] = "Μ",
            ['N'] = "Ν",
            ['X'] = "Ξ",
            ['O'] = "Ο",
            ['P'] = "Π",
            ['R'] = "Ρ",
            ['S'] = "Σ",
            ['T'] = "Τ",
            ['U'] = "Υ",
            ['F'] = "Φ",
            ['C'] = "Χ",
            ['Y'] = "Ψ",
            ['W'] = "Ω",
        };

        /// <summary>
        /// Maps MathType 6/7 Symbol font lowercase Greek mappings
        /// </summary>
        private static readonly Dictionary<char, string> SymLowerGreek = new()
        {
            ['a'] = "α",
            ['b'] = "β",
            ['g'] = "γ",
            ['d'] = "δ",
            ['e'] = "ε",
            ['z'] = "ζ",
            ['h'] = "η",
            ['q'] = "θ",
            ['i'] = "ι",
            ['k'] = "κ",
            ['l'] = "λ",
            ['m'] = "μ",
            ['n'] = "ν",
            ['x'] = "ξ",
            ['o'] = "ο",
            ['p'] = "π",
            ['r'] = "ρ",
            ['s'] = "σ",
            ['t'] = "τ",
            ['u'] = "υ",
            ['f'] = "φ",
            ['c'] = "χ",
            ['y'] = "ψ",
            ['w'] = "ω",
        };

        /// <summary>
        /// Maps MathType 6/7 Symbol font special characters
        /// </summary>
        private static readonly Dictionary<char, string> SymSpecial = new()
        {
            // Script phi
            ['j'] = "ϕ", // U+03D5
        };

        /// <summary>
        /// Maps MathType 6/7 internal codepoint mappings to conventional MathML operators or identifiers (Unicode)
        /// </summary>
        private static readonly Dictionary<int, string> MTCodePUAMap = new()
        {
            // --- Operator / relation codepoints ---
            [0xE901] = "⩲",
            [0xE902] = "⩱",
            [0xE903] = "⨦",
            [0xE904] = "⨤",
            [0xE908] = "⪜",
            [0xE909] = "⪛",
            [0xE90A] = "⋾",
            [0xE90B] = "⊇",
            [0xE90C] = "⊆",
            [0xE912] = "⋷",
            [0xE913] = "⪚",
            [0xE914] = "⫈",
            [0xE915] = "⫇",
            [0xE916] = "⪾",
            [0xE917] = "⪽",
            [0xE918] = "⩦",
            [0xE919] = "⨫",
            [0xE91A] = "⨬",
            [0xE91F] = "⩬",
            [0xE920] = "⩏",
            [0xE921] = "⩎",
            [0xE922] = "⋚",
            [0xE924] = "⩪",
            [0xE925] = "⩫",
            [0xE926] = "⪋",
            [0xE927] = "⪌",
            [0xE928] = "≲",
            [0xE929] = "≳",
            [0xE92A] = "⫍",
            [0xE92B] = "⫎",
            [0xE92C] = "⩧",
            [0xE92D] = "⋛",
            [0xE92E] = "|",
            [0xE92F] = "ǁ",
            [0xE930] = "⫼",
            [0xE932] = "≲",
            [0xE933] = "≳",
            [0xE936] = "⪡",
            [0xE937] = "⪢",
            [0xE93A] = "⪷",
            [0xE93B] = "⪸",
            [0xE940] = "⪳",
            [0xE941] = "⪴",
            [0xE948] = "⫤",
            [0xE949] = "∾",
            [0xE94A] = "⊣",
            [0xE94B] = "⩵",
            [0xE94C] = "⩶",
            [0xE94D] = "⧴",
            [0xE94E] = "≡", // triple equals
            [0xE950] = "⧏",
            [0xE951] = "⧐",
            [0xE954] = "⊃",
            [0xE955] = "⌣̅",
            [0xE956] = "⌢̅",
            [0xE957] = "⫊",
            [0xE958] = "⫉",
            [0xE959] = "⪐",
            [0xE95A] = "⪏",
            [0xE95C] = "⩓",
            [0xE95D] = "⩔",
            [0xE95E] = "⩣",
            [0xE95F] = "⩢",
            [0xE962] = "⩰",
            [0xE966] = "⩸",
            [0xE96B] = "⫷",
            [0xE96C] = "⫸",
            [0xE96D] = "≏",
            [0xE96E] = "⪤",
            [0xE96F] = "⩙",
            [0xE970] = "⫖",
            [0xE971] = "⫕",
            [0xE972] = "⫔",
            [0xE973] = "⫓",
            [0xE979] = "⫴",
            [0xE97A] = "\u205E\u205E",
            [0xE97B] = "⫨",
            [0xE97C] = "⫣",
            [0xE97D] = "⫥",
            [0xE97E] = "⫩",
            [0xE97F] = "⫤",
            [0xE980] = "⦡",
            [0xE981] = "⫽",
            [0xE982] = "⦜",
            [0xE984] = "⦶",
            [0xE985] = "⨸",
            [0xE98A] = "⫡",
            [0xE98B] = "⦞",
            [0xE98C] = "⦠",
            [0xE98E] = "⥾",
            [0xE98F] = "⦁",
            [0xE990] = "⧋",
            [0xE992] = "⨳",
            [0xE994] = "⧥",
            [0xE995] = "⩩",
            [0xE996] = "⫰",
            [0xE998] = "☾",
            [0xE999] = "☺",
            [0xE9A5] = "⬡",
            [0xE9A6] = "⨤",
            [0xE9A7] = "⨦",

            // --- Letter-like symbols ---
            [0xED01] = "⅁",
            [0xED02] = "𝚥",
            [0xED03] = "ϝ",
            [0xED04] = "ⅆ",
            [0xED05] = "ⅇ",
            [0xED06] = "ⅈ",
            [0xED07] = "ⅉ",
            [0xED08] = "ⅅ",

            // --- Spacing codepoints ---
            [0xEB01] = "\u200B", // Zero width space
            [0xEF01] = "\u200B",
            [0xEB02] = "\u2009", // Thin space
            [0xEF02] = "\u2009",
            [0xEB03] = "\u2005", // Four-per-Em space
            [0xEF03] = "\u2005",
            [0xEB04] = "\u2004", // Three-per-Em space
            [0xEF04] = "\u2004",
            [0xEB05] = "\u2003", // Em space
            [0xEF05] = "\u2003",
            [0xEB06] = "\u2003\u2003", // Two Em spaces
            [0xEF06] = "\u2003\u2003",
            [0xEB07] = "\u2009", // Thin space
            [0xEF07] = "\u2009",
            [0xEB08] = "\u2002", // En space
            [0xEF08] = "\u2002",

            // --- Contour integrals ---
            [0xEF80] = "∲",
            [0xEF81] = "⨖",
            [0xEF82] = "⨏",
        };

        /// <summary>
        /// Maps MathType 6/7 internal space codepoint mappings to their corresponding MathML width
        /// </summary>
        private static readonly Dictionary<int, string> MTCodeSpaceWidth = new()
        {
            [0xEB01] = "0", // Zero width space
            [0xEF01] = "0",
            [0xEB02] = "thinmathspace",
            [0xEF02] = "thinmathspace",
            [0xEB03] = "verythickmathspace",
            [0xEF03] = "verythickmathspace",
            [0xEB04] = "mediummathspace",
            [0xEF04] = "mediummathspace",
            [0xEB05] = "1em", // Em space
            [0xEF05] = "1em",
            [0xEB06] = "2em", // Two Em spaces
            [0xEF06] = "2em",
            [0xEB07] = "thinmathspace",
            [0xEF07] = "thinmathspace",
            [0xEB08] = "0.5em",
            [0xEF08] = "0.5em",
        };

        // Strings that are emitted as <mo> even when classified as identifiers or numbers
        private static readonly HashSet<string> OperatorOverrideSet = new(StringComparer.Ordinal)
        {
            // mathematical infixes
            "·",
            "⋅",
            "∗",
            "×",
            "÷",
            "+",
            "−",
            "-",
            "±",
            "∓",
            // comparisons & set relations
            "=",
            "≠",
            "≡",
            "≜",
            "≈",
            "≃",
            "≅",
            "≆",
            "≊",
            "≑",
            "≒",
            "≓", // tildes / approx family
            "≖",
            "≗", // ring equals variants
            "<",
            ">",
            "≤",
            "≥",
            "≮",
            "≯",
            "≰",
            "≱",
            "≲",
            "≳",
            "⪅",
            "⪆",
            "⪇",
            "⪈",
            "⋚",
            "⋛",
            // similarity/prop
            "∼",
            "∽",
            "∾",
            "≍",
            // logical operators
            "∧",
            "∨",
            "⋀",
            "⋁",
            "∩",
            "∪",
            "⋂",
            "⋃",
            // subsets/supersets
            "⊂",
            "⊃",
            "⊆",
            "⊇",
            "⊊",
            "⊋",
            "⫅",
            "⫆",
            "⫋",
            "⫌",
            // membership / element signs
            "∈",
            "∉",
            "∋",
            "∌",
            "∝",
            // composition, parallel, divides, turnstiles
            "∘",
            "∙",
            "∥",
            "∦",
            "∣",
            "∤",
            "‖",
            "ǁ",
            "|",
            "⊢",
            "⊣",
            "⊤",
            "⊥",
            "⊨",
            "⊩",
            "⊪",
            "⋈",
            // misc frequent symbols
            "⋮",
            "⋯",
            "⋱",
            "⋰",
            "⟂",
            "∠",
            "∡",
            "∢",
            "°",
            "˚",
            "…",
            ":", // colon used as set-builder or ratio
        };

        /// <summary>
        /// Codes that ApplyEmbell_JSStyle renders as superscripts through msup.
        /// </summary>
        private static readonly HashSet<byte> PRIME_CODES =
            new()
            {
                (byte)EmbellCode.emb1PRIME,
                (byte)EmbellCode.emb2PRIME,
                (byte)EmbellCode.emb3PRIME,
            };

        /// <summary>
        /// Codes that ApplyEmbell_JSStyle places above the base in mover accent="true". Of the
        /// arrow entries, only the glyphs of embRARROW and embR1ARROW are in NormalizeMathML's
        /// arrow list and get rewritten.
        /// </summary>
        private static readonly HashSet<byte> OVER_ACCENT_CODES =
            new()
            {
                (byte)EmbellCode.embTILDE, // 0x08
                (byte)EmbellCode.embHAT, // 0x09
                (byte)EmbellCode.embOBAR, // 0x11
                (byte)EmbellCode.embFROWN, // 0x13
                (byte)EmbellCode.embSMILE, // 0x14
                /* arrows */
                (byte)EmbellCode.embRARROW, // 0x0B
                (byte)EmbellCode.embLARROW, // 0x0C
                (byte)EmbellCode.embBARROW, // 0x0D
                /* stacked arrows */
                (byte)EmbellCode.embR1ARROW, // 0x0E
                (byte)EmbellCode.embL1ARROW, // 0x0F
                /* dots above */
                (byte)EmbellCode.emb1DOT, // 0x02
                (byte)EmbellCode.emb2DOT, // 0x03
                (byte)EmbellCode.emb3DOT, // 0x04
                (byte)EmbellCode.emb4DOT, // 0x18
            };

        /// <summary>
        /// Placed below the base with a plain munder, without accentunder.
        /// </summary>
        private static readonly HashSet<byte> UNDER_ACCENT_CODES =
            new()
            {
                (byte)EmbellCode.embU_1DOT, // 0x19
                (byte)EmbellCode.embU_2DOT, // 0x1A
                (byte)EmbellCode.embU_3DOT, // 0x1B
                (byte)EmbellCode.embU_4DOT, // 0x1C
                /* arrows below */
                (byte)EmbellCode.embU_RARROW, // 0x21
                (byte)EmbellCode.embU_LARROW, // 0x22
                (byte)EmbellCode.embU_BARROW, // 0x23
                (byte)EmbellCode.embU_R1ARROW, // 0x24
                (byte)EmbellCode.embU_L1ARROW, // 0x25
            };

        /// <summary>
        /// Placed below the base with accentunder="true". Three of these codes have only menclose
        /// notations in EmbellMap, so their glyph falls back to a macron.
        /// </summary>
        private static readonly HashSet<byte> UNDERBAR_CODES =
            new()
            {
                (byte)EmbellCode.embMBAR, // 0x10
                (byte)EmbellCode.embU_BAR, // 0x1D
                /* bars above / below */
                (byte)EmbellCode.embUP_BAR, // 0x16
                (byte)EmbellCode.embDOWN_BAR, // 0x17
            };

        /// <summary>
        /// Rendered by ApplyEmbell_JSStyle as menclose strikes.
        /// </summary>
        private static readonly HashSet<byte> MENSCLOSE_CODES =
            new()
            {
                (byte)EmbellCode.embNOT, // 0x0A
                (byte)EmbellCode.embX_BARS, // 0x15
            };

        /// <summary>
        /// Values are compared with the embellishment byte after a direct cast. A byte outside
        /// these values still casts to the enum but matches no set or map, and ends in the
        /// fallbacks.
        /// </summary>
        private enum EmbellCode : byte
        {
            emb1DOT = 0x02,
            emb2DOT = 0x03,
            emb3DOT = 0x04,
            emb1PRIME = 0x05,
            emb2PRIME = 0x06,
            embBPRIME = 0x07,
            embTILDE = 0x08,
            embHAT = 0x09,
            embNOT = 0x0A,
            embRARROW = 0x0B,
            embLARROW = 0x0C,
            embBARROW = 0x0D,
            embR1ARROW = 0x0E,
            embL1ARROW = 0x0F,
            embMBAR = 0x10,
            embOBAR = 0x11,
            emb3PRIME = 0x12,
            embFROWN = 0x13,
            embSMILE = 0x14,
            embX_BARS = 0x15,
            embUP_BAR = 0x16,
            embDOWN_BAR = 0x17,
            emb4DOT = 0x18,
            embU_1DOT = 0x19,
            embU_2DOT = 0x1A,
            embU_3DOT = 0x1B,
            embU_4DOT = 0x1C,
            embU_BAR = 0x1D,
            embU_TILDE = 0x1E,
            embU_FROWN = 0x1F,
            embU_SMILE = 0x20,
            embU_RARROW = 0x21,
            embU_LARROW = 0x22,
            embU_BARROW = 0x23,
            embU_R1ARROW = 0x24,
            embU_L1ARROW = 0x25,
        }

        /// <summary>
        /// Compared after a direct cast from the template selector, so each value must equal the
        /// selector number in the record.
        /// </summary>
        private enum TmplSel : byte
        {
            tmANGLE = 0,
            tmPAREN = 1,
            tmBRACE = 2,
            tmBRACK = 3,
            tmBAR = 4,
            tmDBAR = 5,
            tmFLOOR = 6,
            tmCEILING = 7,
            tmOBRACK = 8,
            tmINTERVAL = 9,
            tmROOT = 10,
            tmFRACT = 11,
            tmUBAR = 12,
            tmOBAR = 13,
            tmARROW = 14,
            tmINTEG = 15,
            tmSUM = 16,
            tmPROD = 17,
            tmCOPROD = 18,
            tmUNION = 19,
            tmINTER = 20,
            tmINTOP = 21,
            tmSUMOP = 22,
            tmLIM = 23,
            tmHBRACE = 24,
            tmHBRACK = 25,
            tmLDIV = 26,
            tmSUB = 27,
            tmSUP = 28,
            tmSUBSUP = 29,
            tmDIRAC = 30,
            tmVEC = 31,
            tmTILDE = 32,
            tmHAT = 33,
            tmARC = 34,
            tmJSTATUS = 35,
            tmSTRIKE = 36,
            tmBOX = 37,
        }

        private enum AccentPos
        {
            Over,
            Under,
        }

        // Embellishment rendering: placement, <mo> glyph and/or menclose notation
        private record EmbellMapEntry
        {
            /// <summary>
            /// Under is required. Mo and MencloseNotation default to null.
            /// </summary>
            public EmbellMapEntry(bool Under, string Mo = null, string MencloseNotation = null)
            {
                this.Under = Under;
                this.Mo = Mo;
                this.MencloseNotation = MencloseNotation;
            }

            public bool Under { get; init; } // true = goes on bottom; false = goes on top
            public string Mo { get; init; } // the Unicode string to wrap in <mo>
            /// <summary>
            /// Any non-empty value makes ApplyEmbell, and the final EmbellMap branch of
            /// ApplyEmbell_JSStyle, emit menclose instead of a mover or munder.
            /// </summary>
            public string MencloseNotation { get; init; } = null;
        }

        // Map between MTEF embellishment codes and their MathML rendering
        private static readonly Dictionary<EmbellCode, EmbellMapEntry> EmbellMap = new()
        {
            [EmbellCode.emb1DOT] = new EmbellMapEntry(false, Mo: "˙"),
            [EmbellCode.emb2DOT] = new EmbellMapEntry(false, Mo: "¨"),
            [EmbellCode.emb3DOT] = new EmbellMapEntry(false, Mo: "⃛"),
            [EmbellCode.emb4DOT] = new EmbellMapEntry(false, Mo: "⃜"),
            [EmbellCode.emb1PRIME] = new EmbellMapEntry(false, Mo: "′"),
            [EmbellCode.emb2PRIME] = new EmbellMapEntry(false, Mo: "″"),
            [EmbellCode.emb3PRIME] = new EmbellMapEntry(false, Mo: "‴"),
            [EmbellCode.embBPRIME] = new EmbellMapEntry(false, Mo: "‵"),
            [EmbellCode.embTILDE] = new EmbellMapEntry(false, Mo: "˜"),
            [EmbellCode.embHAT] = new EmbellMapEntry(false, Mo: "^"),
            [EmbellCode.embNOT] = new EmbellMapEntry(false, MencloseNotation: "updiagonalstrike"),
            [EmbellCode.embMBAR] = new EmbellMapEntry(false, MencloseNotation: "horizontalstrike"),
            [EmbellCode.embX_BARS] = new EmbellMapEntry(
                false,
                MencloseNotation: "updiagonalstrike downdiagonalstrike"
            ),
            [EmbellCode.embUP_BAR] = new EmbellMapEntry(false, MencloseNotation: "top"),
            [EmbellCode.embDOWN_BAR] = new EmbellMapEntry(false, MencloseNotation: "bottom"),
            [EmbellCode.embOBAR] = new EmbellMapEntry(false, Mo: "¯"),
            [EmbellCode.embFROWN] = new EmbellMapEntry(false, Mo: "⌢"),
            [EmbellCode.embSMILE] = new EmbellMapEntry(false, Mo: "⌣"),
            [EmbellCode.embRARROW] = new EmbellMapEntry(false, Mo: "→"),
            [EmbellCode.embLARROW] = new EmbellMapEntry(false, Mo: "←"),
            [EmbellCode.embBARROW] = new EmbellMapEntry(false, Mo: "↔"),
            [EmbellCode.embR1ARROW] = new EmbellMapEntry(false, Mo: "⇀"),
            [EmbellCode.embL1ARROW] = new EmbellMapEntry(false, Mo: "↼"),
            [EmbellCode.embU_1DOT] = new EmbellMapEntry(true, Mo: "˙"),
            [EmbellCode.embU_2DOT] = new EmbellMapEntry(true, Mo: "¨"),
            [EmbellCode.embU_3DOT] = new EmbellMapEntry(true, Mo: "⃛"),
            [EmbellCode.embU_4DOT] = new EmbellMapEntry(true, Mo: "⃜"),
            [EmbellCode.embU_BAR] = new EmbellMapEntry(true, Mo: "_"),
            [EmbellCode.embU_TILDE] = new EmbellMapEntry(true, Mo: "˜"),
            [EmbellCode.embU_FROWN] = new EmbellMapEntry(true, Mo: "⌢"),
            [EmbellCode.embU_SMILE] = new EmbellMapEntry(true, Mo: "⌣"),
            [EmbellCode.embU_RARROW] = new EmbellMapEntry(true, Mo: "→"),
            [EmbellCode.embU_LARROW] = new EmbellMapEntry(true, Mo: "←"),
            [EmbellCode.embU_BARROW] = new EmbellMapEntry(true, Mo: "↔"),
            [EmbellCode.embU_R1ARROW] = new EmbellMapEntry(true, Mo: "⇁"),
            [EmbellCode.embU_L1ARROW] = new EmbellMapEntry(true, Mo: "↽"),
        };
    }
}
