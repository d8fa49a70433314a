using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using A = DocumentFormat.OpenXml.Drawing;
using PL  = DocumentFormat.OpenXml.Drawing.Pictures;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using M = DocumentFormat.OpenXml.Math;

namespace PelbeTec.Server.Core.WordImport
{
  public static partial class FossWordConverter
  {
    static TableCell ContentCell(IEnumerable<OpenXmlElement> srcEls,
                                    MainDocumentPart src, MainDocumentPart dst,
                                    Dictionary<string, string> idCache,
                                    bool stripFirst, bool stripAnswerLabel = false,
                                    string rowType = "", bool stripRed = false)
    {
        var cell = new TableCell(new TableCellProperties(

            new TableCellWidth

                  {
                    Type = TableWidthUnitValues.Dxa,
                    Width = "6000"
                  }));
        bool first = true;
        foreach (var el in srcEls)
        {
            // Work on a deep clone so the source document is left unchanged.
            var c = el.CloneNode(true);
            ImportRels(c, src, dst, idCache);
            if (stripRed) RemoveRedColor(c);
            if (first && stripFirst && c is Paragraph pOne)

                StripLeadingMarker(pOne);

            // Only the very first source element can be stripped; when it is not a paragraph,
            // nothing is stripped.
            first = false;
            if (c is Table tbl && IsOptionLayout(tbl))
                foreach (var p in FlattenOptionTable(tbl, rowType))
                    cell.AppendChild(p);
            else
                cell.AppendChild(c);
        }
        // Runs after flattening, so key labels inside flattened option lines are also found.
        if (stripAnswerLabel) StripShortAnswerLabel(cell);
        // A cell must end with a paragraph, not a table, or the layout breaks
        if (cell.LastChild == null || cell.LastChild is Table || cell.LastChild is TableCellProperties)

            cell.AppendChild(new Paragraph());

        return cell;
    }

    static void RemoveRedColor(OpenXmlElement el)
    {
        // Materialise the list first, because removing elements while enumerating Descendants
        // would break the enumeration.
        foreach (var color in el.Descendants<Color>().ToList())
            if (IsRed(color.Val?.Value))
                color.Remove();
    }

    // Word numbering is per-Paragraph; when we move each one into its own table
    // cell, numbering restarts from 1. Freeze each paragraph's auto number as
    // literal tab-leading text, so Q1, Q2, PART 2/3, Section A/B… keep counting.
    static void FreezeAutoNumbering(MainDocumentPart main)
    {
        var num = new NumberingResolver(main);
        foreach (var p in main.Document.Body!.Descendants<Paragraph>().ToList())
        {
            var text = num.MarkerFor(p);
            if (text.Length == 0) continue;
            // Paragraph properties must stay the first child, so the frozen marker run goes right
            // after them when they exist.
            p.InsertAt(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }),
                       p.ParagraphProperties != null ? 1 : 0);
            // Drop the numbering reference so the paragraph is not numbered a second time on top
            // of the literal marker.
            p.ParagraphProperties?.RemoveAllChildren<NumberingProperties>();
        }
    }

    // A table we should split into lines: few cells, mostly short content.
    // Nested tables (layout boxes) and cells holding an equation/image are kept.
    static bool IsOptionLayout(Table tbl)
    {
        if (tbl.Descendants<Table>().Any()) return false;
        var cells = tbl.Descendants<TableCell>().ToList();
        // Only tables with two to five cells count as option layouts.
        if (cells.Count < 2 || cells.Count > 5) return false;
        foreach (var c in cells)
        {
            bool hasEquationOrImg = c.Descendants<EmbeddedObject>().Any()
                                 || c.Descendants<Drawing>().Any()
                                 || c.Descendants<M.OfficeMath>().Any();
            var text = (c.InnerText ?? "").Trim();
            // Cells with an equation or image pass without the text length check.
            if (!hasEquationOrImg && (text.Length == 0 || text.Length > 60)) return false;  // empty or long text is no option

            if (c.Elements<Paragraph>().Count(p => p.InnerText.Trim().Length > 0) > 1) return false;  // more than one line of text
        }
        return true;
    }

    static IEnumerable<Paragraph> FlattenOptionTable(Table tbl, string rowType)
    {
        // "DS" rows use lowercase letters with ")", while other rows use uppercase letters with
        // ".".
        bool ds = rowType == "DS";
        char letter = ds ? 'a' : 'A';
        char last = ds ? 'd' : 'D';

        foreach (var cell in tbl.Descendants<TableCell>())
        {
            // At most four options are produced, so any fifth cell is dropped.
            if (letter > last) break;
            var para = new Paragraph();
            foreach (var inner in cell.Elements<Paragraph>())
                foreach (var child in inner.ChildElements)
                    if (child is not ParagraphProperties)
                        para.AppendChild(child.CloneNode(true));
            // keep an existing lead letter (e.g. "A.") or prepend the next one
            if (!ReLeadOptLetter.IsMatch((para.InnerText ?? "").TrimStart()))
                para.InsertAt(new Run(new Text(ds ? $"{letter}) " : $"{letter}. ")
                                       { Space = SpaceProcessingModeValues.Preserve }), 0);
            letter++;
            yield return para;
        }
    }

    // For a short-answer (Trả lời) row: the FOSS source puts the reveal form + key
    // into the answer cell as „KEY: X (TagA2).“ Strip from the key label onward so
    // pelbeTec's own „KEY: …“ revealer is the only key shown (and it still captures it).
    static void StripShortAnswerLabel(TableCell cell)
    {
        foreach (var p in cell.Elements<Paragraph>().ToList())
        {
            var txt = p.InnerText ?? "";
            var m = ReShortKey.Match(txt);
            if (m.Success)
            {
                TruncateParagraphFrom(p, m.Index);
                if (IsParagraphEmpty(p)) p.Remove();
                // Only the first key match in the cell is stripped.
                return;   // FOSS puts one key block per question
            }
        }
    }

    // Keep the first `keepTextChars` of a paragraph's text, drop the rest.
    static void TruncateParagraphFrom(Paragraph p, int keepTextChars)
    {
        int keep = keepTextChars;
        bool trunc = false;
        foreach (var run in p.Elements<Run>().ToList())
        {
            foreach (var child in run.ChildElements.ToList())
            {
                if (child is RunProperties || child is LastRenderedPageBreak) continue;
                if (!trunc)
                {
                    if (child is Text tNode)
                    {
                        // Worked example: texts "ab" and "cde" with keep 3: "ab" is shorter, so
                        // keep becomes 1 and "cde" is cut to "c"; everything after it is removed.
                        if (tNode.Text.Length < keep) { keep -= tNode.Text.Length; continue; }
                        if (keep > 0) { tNode.Text = tNode.Text.Substring(0, keep); tNode.Space = SpaceProcessingModeValues.Preserve; }
                        else tNode.Remove();
                        keep = 0; trunc = true; continue;
                    }
                }
                if (trunc) child.Remove();
            }
            // Runs left holding only properties are removed so no empty runs remain.
            if (run.ChildElements.All(c => c is RunProperties)) run.Remove();
        }
    }

    static bool IsParagraphEmpty(Paragraph p)
        => string.IsNullOrWhiteSpace(p.InnerText)
           && !p.Descendants<Drawing>().Any()
           && !p.Descendants<Picture>().Any()
           && !p.Descendants<EmbeddedObject>().Any()
           && !p.Descendants().Any(d => d.NamespaceUri == MathNs);

    static void ImportRels(OpenXmlElement clone,
                                        MainDocumentPart src, MainDocumentPart dst,
                                        Dictionary<string, string> cache)
    {
        // Descendants() leaves out the clone itself, so it is added here to catch relationship
        // attributes on the root element.
        foreach (var node in new[] { clone }.Concat(clone.Descendants()))
            foreach (var attr in node.GetAttributes())
            {
                if (attr.NamespaceUri != RelNs || string.IsNullOrEmpty(attr.Value)) continue;
                var newId = MapId(src, dst, attr.Value, cache);
                // When no mapping is found, the attribute is removed, so no source id is left to
                // point at a missing or unrelated part of the destination.
                if (newId != null)
                    node.SetAttribute(new OpenXmlAttribute(attr.Prefix, attr.LocalName, attr.NamespaceUri, newId));
                else
                    node.RemoveAttribute(attr.LocalName, attr.NamespaceUri);
            }
    }

    static string? MapId(MainDocumentPart src, MainDocumentPart dst,
                                      string oldId, Dictionary<string, string> cache)
    {
        // Each source id is copied once per cache, so repeated references to one image share a
        // single destination part.
        if (cache.TryGetValue(oldId, out var hit)) return hit;
        string? newId = null;
        try
        {
            var ext = src.ExternalRelationships.FirstOrDefault(r => r.Id == oldId);
            var hl = src.HyperlinkRelationships.FirstOrDefault(r => r.Id == oldId);
            if (ext != null)
                newId = dst.AddExternalRelationship(ext.RelationshipType, ext.Uri).Id;
            else if (hl != null)
                newId = dst.AddHyperlinkRelationship(hl.Uri, hl.IsExternal).Id;
            else
                newId = CopyPart(src.GetPartById(oldId), dst);
        }
        catch { newId = null; }
        // Failed lookups are not cached and are tried again on the next reference.
        if (newId != null) cache[oldId] = newId;
        return newId;
    }

    static string? CopyPart(OpenXmlPart part, MainDocumentPart dst)
    {
        switch (part)
        {
            case ImagePart img:
            { var np = dst.AddImagePart(img.ContentType); using var s = img.GetStream(); np.FeedData(s); return dst.GetIdOfPart(np); }
            case EmbeddedObjectPart emb:
            { var np = dst.AddEmbeddedObjectPart(emb.ContentType); using var s = emb.GetStream(); np.FeedData(s); return dst.GetIdOfPart(np); }
            case EmbeddedPackagePart pkg:
            { var np = dst.AddEmbeddedPackagePart(pkg.ContentType); using var s = pkg.GetStream(); np.FeedData(s); return dst.GetIdOfPart(np); }
            default:
                // Other part types fall back to AddPart; any failure leaves the reference
                // unmapped.
                try { return dst.GetIdOfPart(dst.AddPart(part)); } catch { return null; }
        }
    }

    static void StripLeadingMarker(Paragraph p)
    {
        // Combine text view for aproximate cut (cross-run markers like "T"+"ag..."
        // fail without it).
        var full = p.InnerText ?? "";
        var m = ReLeadMarker.Match(full);
        // A failed Match has Length 0, so the tag pattern is the fallback and no match on either
        // leaves cut at 0.
        int cut = m.Success ? m.Length : ReLeadTag.Match(full).Length;
        if (cut <= 0) return;

        // Remove the marker's characters from the leading runs
        foreach (var run in p.Elements<Run>().ToList())
        {
            foreach (var child in run.ChildElements.ToList())
            {
                if (cut <= 0) return;
                if (child is RunProperties || child is LastRenderedPageBreak) continue;
                switch (child)
                {
                    case Text t:
                        {
                            var txt = t.Text;
                            // Worked example: cut 4 over texts "T" and "ag1 x" removes "T",
                            // leaving cut 3, and the second text becomes " x".
                            if (txt.Length <= cut) { cut -= txt.Length; t.Remove(); }
                            else { t.Text = txt.Substring(cut); t.Space = SpaceProcessingModeValues.Preserve; return; }
                            break;
                        }
                    case TabChar tab:
                        // A tab consumes one character of the cut.
                        tab.Remove(); cut--; break;
                    default:
                        // Stop at a drawing, object or other non-text child so the cut never
                        // passes through it.
                        return;   // non text
                }
            }
        }
    }
  }
}
