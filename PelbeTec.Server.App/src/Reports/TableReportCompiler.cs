/*
 * Builds a single self-contained HTML document from a table report definition, a row snapshot and
 * organization details. Compile writes one style block, then appends one sheet per slot-and-room
 * group, or a single sheet for all rows, and each sheet is a header, a table and a footer. Header
 * and footer templates get {TOKEN} substitution from a per-sheet variable map in which
 * organization values override same-named data variables. Cell values and column headers are
 * HTML-encoded, while template markup outside the tokens is copied unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Reports;

/// <summary>
/// Turns a TableReportSpec + a data snapshot + an OrgConfig into one
/// self-contained HTML document. Same pure-function shape as
/// AnswerSheetReport.Compile — the Compiler only substitutes tokens and wraps
/// the table; it never invents or reformats data. Column cell values are
/// HtmlEncoded; the header/footer template chrome is the teacher's own HTML and
/// is passed through as-is.
/// </summary>
public static class TableReportCompiler
{
    public const string GroupByRoomSlot = "RoomSlot";

    public static string Compile(TableReportSpec spec, ReportDefinition def,
        TableReportData data, OrgConfig org)
    {
        // These organization and fixed-text values are copied over data.Vars for every sheet, so
        // they win over any data variable with the same key.
        Dictionary<string, string> docVars = new()
        {
            ["ORG_NAME"] = org.Name,
            ["ORG_ADDRESS"] = org.Address,
            ["ORG_PARENT"] = org.ParentUnit,
            ["QUOC_HIEU"] = ReportText.QuocHieu,
            ["QUOC_HIEU_2"] = ReportText.Motto,
        };

        string Subst(string? html, IReadOnlyDictionary<string, string> vars)
        {
            if (string.IsNullOrEmpty(html))
            {
                return "";
            }
            // Tokens are word characters in braces. ORG_LOGO becomes an img tag built from the
            // logo data URI without encoding. An unknown key such as {FOO} is left in the output
            // as literal text, and known values are HTML-encoded.
            return Regex.Replace(html, @"\{(\w+)\}", m =>
            {
                string key = m.Groups[1].Value;
                if (key == "ORG_LOGO")
                {
                    return string.IsNullOrEmpty(org.LogoDataUri)
                        ? ""
                        : $"<img src=\"{org.LogoDataUri}\" style=\"max-height:64px\"/>";
                }
                if (!vars.TryGetValue(key, out string? v))
                {
                    return m.Value;
                }
                return WebUtility.HtmlEncode(v);
            });
        }

        // Snapshot columns present in this def, in their teacher-chosen order.
        List<ReportColumn> cols = def.Table.Columns.Where(c => spec.Find(c.Field) != null).ToList();

        // Landscape only changes the @page size rule; the column layout stays the same.
        bool landscape = def.PageSize == "A4-landscape";
        StringBuilder sb = new(8192);
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>")
          .Append("@page{size:A4").Append(landscape ? " landscape" : "").Append(";margin:14mm}")
          .Append("html,body{margin:0;font:13px/1.5 'Segoe UI',Arial,sans-serif;color:#1F2937}")
          .Append("table.rpt{width:100%;border-collapse:collapse;margin-top:8px}")
          .Append("table.rpt th,table.rpt td{padding:5px 8px;")
          .Append(def.Table.Borders ? "border:1px solid #555}" : "border-bottom:1px solid #ccc}")
          .Append("table.rpt th{background:#f0f2f5}")
          .Append(".sheet{page-break-after:always}.sheet:last-child{page-break-after:auto}")
          .Append(".rpt-header .var,.rpt-footer .var{background:none;border:0;color:inherit;padding:0}")
          .Append("</style></head><body>");

        // Grouping needs at least one row. With no rows, the else branch still emits one sheet
        // with its header, footer and an empty table.
        if (def.Table.GroupBy == GroupByRoomSlot && data.Rows.Count > 0)
        {
            // Groups are ordered by slot and then by room, both case-insensitively. Rows that lack
            // SlotName or RoomName fall into groups keyed by an empty string.
            foreach (IGrouping<(string, string), Dictionary<string, string>> g
                in data.Rows
                   .GroupBy(r => (Slot(r), Room(r)))
                   .OrderBy(x => x.Key.Item1, StringComparer.OrdinalIgnoreCase)   // slot, then room
                   .ThenBy(x => x.Key.Item2, StringComparer.OrdinalIgnoreCase))
            {
                List<Dictionary<string, string>> groupRows = g.ToList();

                Dictionary<string, string> vars = new(data.Vars);
                foreach (KeyValuePair<string, string> kv in docVars)
                {
                    vars[kv.Key] = kv.Value;
                }
                // Per-group aggregates go in before building {NHOM}.
                spec.ComputeGroupVars(groupRows, vars);
                // {NHOM} carries slot + room.
                string nhom = g.Key.Item1.Length > 0 && g.Key.Item2.Length > 0
                    ? $"{g.Key.Item1} — {g.Key.Item2}"
                    : (g.Key.Item2.Length > 0 ? g.Key.Item2 : g.Key.Item1);
                // NHOM joins slot and room, so "Ca 1" and "P101" give "Ca 1 — P101". With only one
                // of them, NHOM is that value. With neither, NHOM and NHOM_LABEL are both empty.
                vars["NHOM"] = nhom;
                vars["NHOM_LABEL"] = nhom.Length > 0 ? Loc.F("srv.exam_room_2", nhom) : "";

                AppendSheet(groupRows, vars);
            }
        }
        else
        {
            // This uses the same variable merge as the grouped path but runs no group aggregates,
            // and it blanks NHOM so the templates render no group text.
            Dictionary<string, string> vars = new(data.Vars);
            foreach (KeyValuePair<string, string> kv in docVars)
            {
                vars[kv.Key] = kv.Value;
            }
            vars["NHOM"] = "";
            vars["NHOM_LABEL"] = "";
            AppendSheet(data.Rows, vars);
        }

        // Each call appends one .sheet div. The page-break CSS puts each sheet on its own page and
        // adds no trailing break after the last one.
        void AppendSheet(IReadOnlyList<Dictionary<string, string>> rows, IReadOnlyDictionary<string, string> vars)
        {
            sb.Append("<div class=\"sheet\">");
            sb.Append("<div class=\"rpt-header\">").Append(Subst(def.HeaderHtml, vars)).Append("</div>");

            sb.Append("<table class=\"rpt\"><thead><tr>");
            if (def.Table.ShowIndex)
            {
                sb.Append("<th style=\"width:40px;text-align:center\">STT</th>");
            }
            foreach (ReportColumn c in cols)
            {
                sb.Append("<th style=\"text-align:").Append(Align(c.Align)).Append('"');
                if (c.Width > 0)
                {
                    sb.Append(" width=\"").Append(c.Width).Append('"');
                }
                sb.Append('>').Append(WebUtility.HtmlEncode(c.Header)).Append("</th>");
            }
            sb.Append("</tr></thead><tbody>");

            // The counter is local to each call, so STT numbering restarts at 1 on every sheet.
            int n = 1;
            foreach (Dictionary<string, string> row in rows)
            {
                sb.Append("<tr>");
                if (def.Table.ShowIndex)
                {
                    sb.Append("<td style=\"text-align:center\">").Append(n++).Append("</td>");
                }
                foreach (ReportColumn c in cols)
                {
                    // A row without a value for a column's field renders an empty cell instead of
                    // failing.
                    string cell = row.TryGetValue(c.Field, out string? v) ? v : "";
                    sb.Append("<td style=\"text-align:").Append(Align(c.Align)).Append("\">")
                      .Append(WebUtility.HtmlEncode(cell)).Append("</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</tbody></table>");
            sb.Append("<div class=\"rpt-footer\">").Append(Subst(def.FooterHtml, vars)).Append("</div>");
            sb.Append("</div>");
        }

        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Any other value, including null, falls back to left, so only these three words ever reach a
    /// style attribute.
    /// </summary>
    private static string Align(string a) => a is "center" or "right" or "left" ? a : "left";

    // Group-key cell reads; keys are from the snapshot's column fields.
    private static string Slot(Dictionary<string, string> r) => r.TryGetValue("SlotName", out string? v) ? v : "";
    /// <summary>
    /// A missing key yields an empty string, which places the row in the empty-key group.
    /// </summary>
    private static string Room(Dictionary<string, string> r) => r.TryGetValue("RoomName", out string? v) ? v : "";
}
