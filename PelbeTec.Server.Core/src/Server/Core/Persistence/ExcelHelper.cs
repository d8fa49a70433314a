/*
 * Reads spreadsheet sheets into grids of trimmed cell text and writes two report layouts with
 * ClosedXML. Each public method opens or creates its own workbook and disposes it before
 * returning. ReadGrid builds on ReadAllRows. ExportTable lays out a ReportBanner's heading lines
 * and logo, a bordered table and the signature lines. ExportItemAnalysis writes a summary and one
 * row per question. Both exports write their merged, centred text rows through Line.
 */
using ClosedXML.Excel;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared;

namespace PelbeTec.Server.Core.Persistence;

/// <summary>The head and foot of an exported table: organisation and motto lines, logo, two signature blocks.</summary>
public sealed record ReportBanner(IReadOnlyList<string> OrgLines, IReadOnlyList<string> MottoLines, byte[]? Logo,
    IReadOnlyList<string> LeftSign, IReadOnlyList<string> RightSign, string? Footer);

/// <summary>Excel workbooks (ClosedXML): reading imported lists, writing reports.</summary>
public static class ExcelHelper
{
    /// <summary>
    /// Loads the whole workbook only to collect the name of every worksheet.
    /// </summary>
    public static IReadOnlyList<string> SheetNames(string path)
    {
        using var wb = new XLWorkbook(path);
        return wb.Worksheets.Select(w => w.Name).ToList();
    }

    /// <summary>Every row of the sheet (the first one when null) from row 1 to the last used row, each as
    /// the text of columns 1 to the last used column.</summary>
    public static List<string[]> ReadAllRows(string path, string? sheet)
    {
        using var wb = new XLWorkbook(path);
        var ws = sheet is null ? wb.Worksheet(1) : wb.Worksheet(sheet);
        // RangeUsed is null when the sheet has no used cells, and an empty list is returned.
        var used = ws.RangeUsed();
        if (used is null) return new List<string[]>();
        // The loops start at row 1 and column 1, not at the used range's first cell, so leading
        // blank rows and columns come back as empty strings. For data in B3:D5, lastRow is 5 and
        // lastCol is 4: five arrays of four cells, the first two all empty.
        int lastRow = used.LastRow().RowNumber(), lastCol = used.LastColumn().ColumnNumber();
        var rows = new List<string[]>(lastRow);
        for (int r = 1; r <= lastRow; r++)
        {
            var cells = new string[lastCol];
            // GetFormattedString gives the cell as displayed, with its number format applied, not
            // the raw value.
            for (int c = 1; c <= lastCol; c++) cells[c - 1] = ws.Cell(r, c).GetFormattedString().Trim();
            rows.Add(cells);
        }
        return rows;
    }

    /// <summary>The data rows of a sheet, from <paramref name="startRow"/> (row 1 is the header).</summary>
    public static IEnumerable<string[]> ReadGrid(string path, string? sheet = null, int startRow = 2)
        => ReadAllRows(path, sheet).Skip(Math.Max(0, startRow - 1));

    /// <summary>A table under a banner: organisation left, motto right, logo, title, header row, rows, signatures.</summary>
    public static void ExportTable(string path, string title, IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows, ReportBanner banner)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Report");
        int cols = Math.Max(headers.Count, 2), half = Math.Max(1, cols / 2);
        // The banner takes as many rows as the longer of the two line lists.
        int top = Math.Max(banner.OrgLines.Count, banner.MottoLines.Count);
        for (int i = 0; i < top; i++)
        {
            if (i < banner.OrgLines.Count) Line(ws, i + 1, 1, half, banner.OrgLines[i], bold: true);
            if (i < banner.MottoLines.Count) Line(ws, i + 1, half + 1, cols, banner.MottoLines[i], bold: i == 0);
        }
        // The logo is placed only when bytes are present. It sits at A1 at 48 by 48, over the
        // first organisation line.
        if (banner.Logo is { Length: > 0 } logo)
            ws.AddPicture(new MemoryStream(logo)).MoveTo(ws.Cell(1, 1)).WithSize(48, 48);
        // Leaves one blank row after the banner. With 3 banner rows the title goes in row 5 and
        // the header row in row 7.
        int row = top + 2;
        // Line returns the merged range, so the title's font size can be set on it.
        Line(ws, row, 1, cols, title, bold: true).Style.Font.FontSize = 14;
        row += 2;
        int headRow = row;
        for (int c = 0; c < headers.Count; c++) ws.Cell(row, c + 1).Value = headers[c];
        ws.Range(row, 1, row, headers.Count).Style.Font.Bold = true;
        foreach (var r in rows)
        {
            row++;
            // Each data row writes as many cells as it holds. Cells beyond the header count land
            // outside the bordered area.
            for (int c = 0; c < r.Count; c++) ws.Cell(row, c + 1).Value = r[c];
        }
        // The border spans from the header row to the last data row, across the header columns
        // only.
        if (headers.Count > 0)
            ws.Range(headRow, 1, row, headers.Count).Style.Border.SetInsideBorder(XLBorderStyleValues.Thin).Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        // Signatures start two rows below the last table row.
        row += 2;
        for (int i = 0; i < Math.Max(banner.LeftSign.Count, banner.RightSign.Count); i++)
        {
            if (i < banner.LeftSign.Count) Line(ws, row + i, 1, half, banner.LeftSign[i], bold: i == 0);
            if (i < banner.RightSign.Count) Line(ws, row + i, half + 1, cols, banner.RightSign[i], bold: i == 0);
        }
        if (!string.IsNullOrWhiteSpace(banner.Footer))
            Line(ws, row + Math.Max(banner.LeftSign.Count, banner.RightSign.Count) + 1, 1, cols, banner.Footer, bold: false);
        ws.Columns(1, cols).AdjustToContents();
        wb.SaveAs(path);
    }

    /// <summary>The item analysis as a sheet: a summary block, then one row per question.</summary>
    public static void ExportItemAnalysis(string path, ExamAnalysisDto d)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Items");
        // Formats an optional statistic to three decimals in the current culture, or an empty
        // string when it has none.
        string F(double? v) => v is { } x ? x.ToString("0.000") : "";
        // The title and summary are merged over columns 1–8, while the table below is 15 columns
        // wide.
        Line(ws, 1, 1, 8, d.SubjectTitle, bold: true);
        Line(ws, 2, 1, 8, Loc.F("core.xl_summary", d.FinishedCount, d.QuestionCount, d.AvgScore.ToString("0.00"),
            F(d.CronbachAlpha), F(d.Kr20), F(d.Sem)), bold: false);
        // Row 3 stays blank. The order of these headers must match the order of the values built
        // for each item below.
        string[] head = ["#", Loc.T("core.xl_code"), Loc.T("core.xl_type"), Loc.T("core.xl_score"), Loc.T("core.xl_examinees"),
            Loc.T("core.xl_correct"), "p", "D", "r(pb)", Loc.T("core.xl_alpha_if_deleted"), Loc.T("core.xl_difficulty"),
            Loc.T("core.xl_discrimination"), Loc.T("core.xl_quality"), Loc.T("core.xl_recommendation"), Loc.T("core.xl_issues")];
        for (int c = 0; c < head.Length; c++) ws.Cell(4, c + 1).Value = head[c];
        ws.Range(4, 1, 4, head.Length).Style.Font.Bold = true;
        int row = 4;
        foreach (var it in d.Items)
        {
            row++;
            // Statistics go in as formatted text rather than numbers. Bands and quality are
            // rendered by CttStatistics.Text, or left empty when null. Issues are joined with ";
            // ".
            XLCellValue[] v = [it.Number, it.Code ?? "", it.TypeText, it.Score, it.Examinees, it.Correct, F(it.PValue),
                F(it.Discrimination), F(it.PointBiserial), F(it.AlphaIfDeleted),
                it.DifficultyBand is { } db ? CttStatistics.Text(db) : "",
                it.DiscriminationBand is { } rb ? CttStatistics.Text(rb) : "",
                it.Quality is { } q ? CttStatistics.Text(q) : "", it.Recommendation, string.Join("; ", it.Issues)];
            for (int c = 0; c < v.Length; c++) ws.Cell(row, c + 1).Value = v[c];
        }
        ws.Columns(1, head.Length).AdjustToContents();
        wb.SaveAs(path);
    }

    /// <summary>
    /// Merges columns fromCol to toCol of one row. A toCol below fromCol leaves a single cell. The
    /// text is written, bolded as asked and centred, and the range is returned for further styling.
    /// </summary>
    private static IXLRange Line(IXLWorksheet ws, int row, int fromCol, int toCol, string text, bool bold)
    {
        var range = ws.Range(row, fromCol, row, Math.Max(fromCol, toCol)).Merge();
        range.Value = text;
        range.Style.Font.Bold = bold;
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        return range;
    }
}
