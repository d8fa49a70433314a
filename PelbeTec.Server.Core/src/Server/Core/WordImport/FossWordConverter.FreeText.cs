/*
 * Imports a Word test into an ImportTest, either straight from its question table or, when none is
 * found, by first rewriting the free-form text into the six-column table form and parsing that.
 * The rewrite works on an in-memory copy: numbering is frozen into text, and ParseFree splits the
 * body into parts and questions. Classify then sets each question's type, options and key from
 * markers and from red or underlined marks. Finally WriteTableDocx writes rows for part headings,
 * questions, groups and group ends. RawToks and RawParagraphs supply the character tokens that
 * Classify and ReadOpts match against.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.ExamKeywords;
using PelbeTec.Server.Core.Persistence;

namespace PelbeTec.Server.Core.WordImport;

public static partial class FossWordConverter
{
    /// <summary>The kind of question a part holds, read from its heading.</summary>
    enum Mode { Choice, TrueFalse, ShortAnswer, Essay }

    /// <summary>
    /// Imports a Word test: its question table when it has one, else the free-form text read
    /// through the same table form that <see cref="ConvertToTableDocx"/> writes.
    /// </summary>
    public static ImportTest Convert(string docx, string assetDir, string assetPrefix)
    {
        using (var doc = WordprocessingDocument.Open(docx, false))
        {
            var impl = new Impl(doc.MainDocumentPart!, assetDir, assetPrefix);
            // The first document is disposed when this block ends, before the fallback reads the
            // file again.
            if (impl.FindQuestionTable(doc) is { } table) return impl.ParseTable(table);
        }
        using var ms = new MemoryStream();
        WriteTableDocx(docx, ms);
        ms.Position = 0;
        using var tdoc = WordprocessingDocument.Open(ms, false);
        // The generated document is parsed through the same ParseTable path as a hand-made table;
        // the first table in its body is the one WriteTableDocx wrote.
        return new Impl(tdoc.MainDocumentPart!, assetDir, assetPrefix)
            .ParseTable(tdoc.MainDocumentPart!.Document!.Body!.Elements<Table>().First());
    }

    /// <summary>Writes a free-form test as the six-column question table; returns the question count.</summary>
    public static int ConvertToTableDocx(string src, string dest)
    {
        using var fs = File.Create(dest);
        return WriteTableDocx(src, fs);
    }

    static int WriteTableDocx(string srcPath, Stream dest)
    {
        // Numbering is frozen into text on an in-memory copy; the source file is not touched.
        using var copy = new MemoryStream();
        using (var f = File.OpenRead(srcPath)) f.CopyTo(copy);
        using var src = WordprocessingDocument.Open(copy, true);
        var main = src.MainDocumentPart!;
        FreezeAutoNumbering(main);
        // This Impl gets no asset folder; here it only parses structure into element lists.
        var parts = new Impl(main, "", "").ParseFree(main.Document!.Body!);

        using var dst = WordprocessingDocument.Create(dest, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var dmain = dst.AddMainDocumentPart();
        // The source styles are copied into the new document so the copied paragraphs keep their
        // look.
        if (main.StyleDefinitionsPart is { } styles)
            using (var s = styles.GetStream()) dmain.AddNewPart<StyleDefinitionsPart>().FeedData(s);
        var table = new Table(BuildTableProps(), BuildGrid(), HeaderRow());
        // One cache is shared by every ContentCell call while this document is written.
        var cache = new Dictionary<string, string>();
        int n = 0;
        // The columns are number, code, content, key, type and an empty last cell, with widths in
        // Dxa. Only question rows get a number: part headings (GR, FGR), passage rows (PR, MPR,
        // DVT) and END rows leave it blank, so n ends as the count of numbered rows, which is
        // returned.
        TableRow Row(string code, TableCell content, string key, string type) => new(
            TextCell(type is "GR" or "FGR" or "PR" or "MPR" or "DVT" or "END" ? "" : (++n).ToString(), 600),
            TextCell(code, 900), content, TextCell(key, 1200), TextCell(type, 1000), TextCell("", 900));
        TableCell Content(IEnumerable<OpenXmlElement> els, string rowType)
            => ContentCell(els, main, dmain, cache, true, true, rowType, true);

        foreach (var part in parts)
        {
            // A named part becomes a heading row, FGR when its group mark carried '#' and GR
            // otherwise; an unnamed part adds no row.
            if (part.Named) table.Append(Row("", Content(part.TitleSrc, ""), "", part.Fixed ? "FGR" : "GR"));
            foreach (var q in part.Qs)
            {
                // A question without children is one row; a group writes its own row with its
                // type, one row per child, and an END row after them.
                if (q.Children.Count == 0) { table.Append(QuestionRow(q)); continue; }
                table.Append(Row("", Content(q.Src, ""), "", q.Type));
                foreach (var c in q.Children) table.Append(QuestionRow(c));
                table.Append(Row("", new TableCell(new Paragraph()), "", "END"));
            }
        }
        TableRow QuestionRow(Q q)
        {
            // Single choice is written with an empty type column; other types are written as they
            // are.
            var type = q.Type == "SINGLE_CHOICE" ? "" : q.Type;
            var cell = Content(q.Src, type);
            // Each fixed option gets '#' before its letter in the written cell, the fixed-option
            // mark SplitOptions reads.
            foreach (var o in q.Opts.Where(o => o.Fixed)) MarkFixed(cell, o.Letter);
            return Row("", cell, q.AnswerKey, type);
        }
        dmain.Document = new Document(new Body(table, new Paragraph()));
        dmain.Document.Save();
        return n;
    }

    /// <summary>
    /// The width is given in Dxa, and the text goes into a single run.
    /// </summary>
    static TableCell TextCell(string s, int w) => new(
        new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = w.ToString() }),
        new Paragraph(new Run(new Text(s))));

    /// <summary>Puts the fixed-option "#" in front of the option letter in the written cell.</summary>
    static void MarkFixed(TableCell cell, char letter)
    {
        foreach (var t in cell.Descendants<Text>())
        {
            // Matches the letter followed by '.' at the start of a text node or after whitespace;
            // only the first such match in the cell changes, e.g. "B. 12" becomes "#B. 12".
            var m = Regex.Match(t.Text, $@"(?<=^|\s){letter}\.");
            if (!m.Success) continue;
            t.Text = t.Text.Insert(m.Index, "#");
            return;
        }
    }

    sealed partial class Impl
    {
        /// <summary>
        /// Reads free-form text into parts and questions: part headings and &lt;g&gt; groups,
        /// &lt;pr&gt;…&lt;/pr&gt; passages with their questions, "Câu 1."/"Question 1" starts.
        /// </summary>
        public List<Part> ParseFree(Body body)
        {
            // Starts with an unnamed part so questions before any heading have a home; it is
            // dropped at the end if it stays empty.
            var parts = new List<Part> { new() };
            // q receives the elements that follow; group is the open passage whose questions
            // become its children.
            Q? q = null, group = null;
            foreach (var el in Flatten(body.ChildElements))
            {
                // Only paragraphs and tables are read, and markers are recognised only on
                // paragraphs, so a table always joins the current question or part title.
                if (el is not (Paragraph or Table)) continue;
                var text = Clean(el.InnerText);
                var part = parts[^1];
                // A passage end closes the group and the current question, so later content needs
                // a new question start.
                if (el is Paragraph && RePrEnd.IsMatch(text)) { group = null; q = null; continue; }
                // A group mark that is not itself a question line starts a named part that keeps
                // the previous part's mode; '#' at the start of the mark's group 1 makes that part
                // fixed.
                if (el is Paragraph && !ReQ.IsMatch(text) && ReGroupMark.Match(text) is { Success: true } g)
                {
                    parts.Add(new Part { Named = true, Title = text, Fixed = g.Groups[1].Value.StartsWith('#'), PMode = part.PMode, TitleSrc = { el } });
                    q = group = null;
                    continue;
                }
                if (el is Paragraph && !ReQ.IsMatch(text) && (RePart.IsMatch(text) || ReSection.IsMatch(text)))
                {
                    // A part or section heading sets the mode for its questions from its wording,
                    // through ModeOf.
                    parts.Add(new Part { Named = true, Title = text, PMode = ModeOf(text), TitleSrc = { el } });
                    q = group = null;
                    continue;
                }
                if (el is Paragraph && RePrMark.Match(text) is { Success: true } pr)
                {
                    // A passage marker opens a group question typed by the marker's group 1,
                    // upper-cased; questions until its end become its children.
                    group = q = new Q { Type = pr.Groups[1].Value.ToUpperInvariant(), Src = { el } };
                    part.Qs.Add(group);
                    continue;
                }
                // The question-start test runs on the text with ReMcStrip matches removed; the
                // number comes from ReQ group 1, and a ReMcLead match on the full text flags a
                // possible matching question for Classify.
                if (el is Paragraph && ReQ.IsMatch(ReMcStrip.Replace(text, "")))
                {
                    q = new Q { No = ReQ.Match(ReMcStrip.Replace(text, "")).Groups[1].Value, MaybeMatch = ReMcLead.IsMatch(text), Src = { el } };
                    (group?.Children ?? part.Qs).Add(q);
                    continue;
                }
                // Other elements continue the current question, or else a named part's title; with
                // neither, they are dropped.
                if (q != null) q.Src.Add(el);
                else if (part.Named) part.TitleSrc.Add(el);
            }
            // Classification runs only after the whole body is read, when each question's elements
            // are complete. Groups with children are replaced by those children, and the passage
            // types PR, MPR and DVT stay unclassified.
            foreach (var part in parts)
                foreach (var q2 in part.Qs.SelectMany(x => x.Children.Count > 0 ? x.Children : new List<Q> { x }))
                    if (q2.Children.Count == 0 && !(q2.Type is "PR" or "MPR" or "DVT")) Classify(q2, part.PMode);
            // Unnamed parts with no questions are left out.
            return parts.Where(p => p.Named || p.Qs.Count > 0).ToList();
        }

        static Mode ModeOf(string heading)
        {
            var c = WordKeywords.Compact(heading);
            // True/false is checked first, then short answer, then essay; any other heading means
            // choice.
            return WordKeywords.IsPartOfKind(c, PartKind.TrueFalse, true) ? Mode.TrueFalse
                : WordKeywords.IsPartOfKind(c, PartKind.ShortAnswer, true) ? Mode.ShortAnswer
                : WordKeywords.IsPartOfKind(c, PartKind.Essay, true) ? Mode.Essay : Mode.Choice;
        }

        /// <summary>Sets the question's type, options and key from its text and its marks.</summary>
        void Classify(Q q, Mode mode)
        {
            var toks = RawToks(q.Src);
            var raw = Proj(toks);
            // The key written after "Đáp án:"/"Answer:" up to the end of its line.
            var km = ReShortKey.Match(raw);
            // The key is the rest of its line after the key label; the body is the text before
            // that label, then cut again before any solution note.
            var key = km.Success ? raw[(km.Index + km.Length)..].Split('\n')[0].Trim() : "";
            var body = km.Success ? raw[..km.Index] : raw;
            var sol = ReSolution.Match(body);
            if (sol.Success) body = body[..sol.Index];

            // A question that has a table and is flagged by its lead or by matching-instruction
            // wording is a matching question. It is MC-2 when the fourth character of its ReMcLead
            // match is '2', otherwise MC, and gets no options or key here.
            if (q.Src.Any(e => e is Table) && (q.MaybeMatch || WordKeywords.IsMatchingInstruction(body)))
            {
                var mc = ReMcLead.Match(Clean(q.Src[0].InnerText)).Value.Trim();
                q.Type = mc.Length > 3 && mc[3] == '2' ? "MC-2" : "MC";
                return;
            }
            // Options are read with the marker of the part's mode; a choice question with fewer
            // than two lettered options but at least two true/false markers is treated as
            // true/false and read again with that marker.
            ReadOpts(q, toks, body, mode == Mode.TrueFalse ? ReTfMarker : ReOptMarker);
            if (mode == Mode.Choice && q.Opts.Count < 2 && Lettered(ReTfMarker, body).Count >= 2) mode = Mode.TrueFalse;
            if (mode == Mode.TrueFalse) ReadOpts(q, toks, body, ReTfMarker);
            // A choice question still lacking two options becomes short answer when it has a key,
            // otherwise essay.
            if (mode == Mode.Choice && q.Opts.Count < 2) mode = key.Length > 0 ? Mode.ShortAnswer : Mode.Essay;

            q.Type = mode switch { Mode.TrueFalse => "DS", Mode.ShortAnswer => "DT", Mode.Essay => "TL", _ => "SINGLE_CHOICE" };
            var marked = q.Opts.Where(o => o.Correct).ToList();
            // A written key always wins. Otherwise choice joins the marked letters, e.g. A and C
            // marked give "A,C"; true/false writes Đ or S for each option in order, e.g. "ĐSĐS";
            // short answer and essay keep the written key, which may be empty.
            q.AnswerKey = mode switch
            {
                Mode.Choice => key.Length > 0 ? key : string.Join(",", marked.Select(o => o.Letter)),
                Mode.TrueFalse => key.Length > 0 ? key : string.Concat(q.Opts.Select(o => o.Correct ? "Đ" : "S")),
                _ => key,
            };
            // Fixed-position wording is checked only for choice options.
            if (mode == Mode.Choice)
                foreach (var o in q.Opts.Where(o => WordKeywords.IsFixedPositionOption(o.Html))) o.Fixed = true;
        }

        /// <summary>The options lettered in order, each marked when its letter or most of its text is underlined or red.</summary>
        static void ReadOpts(Q q, List<Tok> toks, string body, Regex marker)
        {
            // The list is cleared first so a second call with another marker replaces the options.
            q.Opts.Clear();
            var hits = Lettered(marker, body);
            for (int i = 0; i < hits.Count; i++)
            {
                var m = hits[i];
                int end = i + 1 < hits.Count ? hits[i + 1].Index : body.Length;
                // Positions in body serve as token indices; they line up because body is a prefix
                // of the projection of these same tokens. Blank tokens and the '#' mark are left
                // out of the letter's tokens.
                var letterToks = toks.Skip(m.Index).Take(m.Length).Where(t => t.Raw.Trim().Length > 0 && t.Raw != "#").ToList();
                var textToks = toks.Skip(m.Index + m.Length).Take(end - m.Index - m.Length).Where(t => t.Raw.Trim().Length > 0).ToList();
                // Most means more than half of the non-blank option-text tokens, e.g. 6 red of 10
                // counts but 5 of 10 does not.
                bool Most(Func<Tok, bool> f) => textToks.Count > 0 && textToks.Count(f) * 2 > textToks.Count;
                // Html holds the trimmed raw text between this marker and the next, not rendered
                // HTML.
                q.Opts.Add(new Opt
                {
                    Letter = (char)('A' + i),
                    Html = body[(m.Index + m.Length)..end].Trim(),
                    U = letterToks.Any(t => t.U), Red = letterToks.Any(t => t.Red) || Most(t => t.Red),
                    B = letterToks.Any(t => t.B),
                });
                // An option is correct when its letter is underlined or red, or when most of its
                // text is red; bold is recorded but not used here.
                q.Opts[^1].Correct = q.Opts[^1].U || q.Opts[^1].Red;
            }
        }

        /// <summary>
        /// Text and marks of elements without writing any picture: one token per character. The
        /// cells of an unlabeled option table are lettered A, B… as the written table cell will be.
        /// </summary>
        static List<Tok> RawToks(IEnumerable<OpenXmlElement> els)
        {
            var toks = new List<Tok>();
            // A paragraph is read by itself; any other element contributes all the paragraphs
            // inside it.
            foreach (var e in els)
            {
                // The first four cells, found through Descendants so nested cells count too, each
                // get synthetic "A. ", "B. "… tokens before their text, so option markers can be
                // found in a table that prints no letters.
                if (e is Table t && IsUnlabeledOptionTable(t))
                {
                    char letter = 'A';
                    foreach (var cell in t.Descendants<TableCell>().Take(4))
                    {
                        toks.AddRange($"{letter++}. ".Select(c => new Tok { Raw = c.ToString() }));
                        RawParagraphs(toks, cell.Descendants<Paragraph>());
                    }
                }
                else RawParagraphs(toks, e is Paragraph p ? new[] { p } : e.Descendants<Paragraph>());
            }
            return toks;
        }

        static void RawParagraphs(List<Tok> toks, IEnumerable<Paragraph> paragraphs)
        {
            foreach (var p in paragraphs)
            {
                // Runs and equations are visited in document order; an outermost equation adds one
                // atomic token, and runs inside it are skipped, so the whole equation is one
                // position.
                foreach (var el in p.Descendants().Where(d => d is Run || d.LocalName == "oMath" && d.NamespaceUri == MathNs))
                {
                    if (el is not Run run) { if (el.Ancestors().All(a => a.LocalName != "oMath")) toks.Add(new Tok { Atomic = true }); continue; }
                    if (run.Ancestors().Any(a => a.LocalName == "oMath")) continue;
                    var rp = run.RunProperties;
                    bool u = rp?.Underline != null && (rp.Underline.Val == null || rp.Underline.Val.Value != UnderlineValues.None);
                    bool b = rp?.Bold != null && (rp.Bold.Val == null || rp.Bold.Val.Value);
                    bool red = IsRed(rp?.Color?.Val?.Value);
                    foreach (var c in run.ChildElements)
                    {
                        // A tab counts as a space, a break as a line end and any picture or
                        // embedded object as one "□"; other run content adds nothing.
                        var s = c switch { Text t => t.Text, TabChar => " ", Break => "\n", Drawing or Picture or EmbeddedObject or AlternateContent => "□", _ => "" };
                        foreach (var ch in s) toks.Add(new Tok { Raw = ch.ToString(), U = u, B = b, Red = red });
                    }
                }
                // Every paragraph ends with a line-end token, so a key cut at the first '\n' stops
                // at its paragraph's end.
                toks.Add(new Tok { Raw = "\n" });
            }
        }
    }
}
