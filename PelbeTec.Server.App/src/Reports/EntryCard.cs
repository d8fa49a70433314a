/*
 * Turns one subject's candidates into printable entry cards as a single HTML page. BuildData reads
 * the current snapshot and keeps the subject's candidates, by default only those with a password.
 * It sorts them by room, then slot, then Sbd ignoring case, and copies their fields into EntryCard
 * rows with null text replaced by empty strings. Compile then lays those rows out as a CSS grid of
 * dashed cards, one per candidate, HTML-encoding every data value through H.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using PelbeTec.Server.Core.Dashboard;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Reports;

public sealed class EntryCardOptions
{
    public int SubjectId { get; set; }
    public int CardsPerRow { get; set; } = 3;
    public bool OnlyWithPassword { get; set; } = true;
    public bool Landscape { get; set; }
}

public sealed class EntryCard
{
    public string FullName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string RoomName { get; set; } = "";
    public string SlotName { get; set; } = "";
}

public static class EntryCardReport
{
    public static EntryCardData BuildData(AppState state, int subjectId, EntryCardOptions opt)
    {
        var subject = state.Server.Subject(subjectId);
        // An unknown subject id still yields data: the title is empty, and cards are built from
        // any candidates that match the id.
        var data = new EntryCardData { SubjectTitle = subject?.Title ?? "" };
        // With OnlyWithPassword false the password test is skipped, so candidates without a
        // password get cards showing an empty password.
        var cands = state.Snapshot().Candidates
            .Where(c => c.SubjectId == subjectId && (!opt.OnlyWithPassword || c.HasPassword))
            .OrderBy(c => c.RoomName).ThenBy(c => c.SlotName).ThenBy(c => c.Sbd, StringComparer.OrdinalIgnoreCase);
        foreach (var c in cands)
            data.Cards.Add(new EntryCard
            {
                FullName = c.FullName,
                UserName = c.Code ?? "",
                Password = c.Password ?? "",
                RoomName = c.RoomName ?? "",
                SlotName = c.SlotName ?? ""
            });
        return data;
    }

    public static string Compile(EntryCardOptions opt, EntryCardData data)
    {
        // Grid width is held to 1–4 columns; for example CardsPerRow 0 gives 1 and 6 gives 4.
        var perRow = Math.Clamp(opt.CardsPerRow, 1, 4);
        var sb = new StringBuilder(8192);
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>")
          .Append("@page{size:A4").Append(opt.Landscape ? " landscape" : "").Append(";margin:8mm}")
          .Append("html,body{margin:0;font:12px/1.45 'Segoe UI',Arial,sans-serif;color:#1F2937}")
          .Append(".cards{display:grid;grid-template-columns:repeat(").Append(perRow).Append(",1fr)}")
          .Append(".card{border:1px dashed #888;padding:10px 12px;min-height:120px;box-sizing:border-box;")
          .Append("page-break-inside:avoid;display:flex;flex-direction:column;gap:3px}")
          .Append(".title{font-weight:700;color:#1565C0;font-size:13px;border-bottom:1px solid #ddd;padding-bottom:5px;margin-bottom:4px}")
          .Append(".nm{font-size:14px;font-weight:700}")
          .Append(".cred{margin-top:auto;background:#F4F6FA;border:1px solid #E2E6ED;border-radius:6px;padding:6px 8px}")
          .Append(".cred b{display:inline-block;min-width:78px}")
          .Append("</style></head><body><div class=\"cards\">");
        foreach (var c in data.Cards)
        {
            sb.Append("<div class=\"card\">");
            // Localized labels from Loc.T are inserted as-is, while data values go through H.
            sb.Append("<div class=\"title\">" + Loc.T("srv.entry_card") + " ").Append(H(data.SubjectTitle)).Append("</div>");
            sb.Append("<div class=\"nm\">").Append(H(c.FullName)).Append("</div>");
            // An empty room or slot prints a dash instead of leaving the bold field blank.
            sb.Append("<div>" + Loc.T("srv.room") + " <b>").Append(H(c.RoomName.Length > 0 ? c.RoomName : "—")).Append("</b> &nbsp; Ca: <b>")
              .Append(H(c.SlotName.Length > 0 ? c.SlotName : "—")).Append("</b></div>");
            sb.Append("<div class=\"cred\"><div><b>" + Loc.T("srv.username") + "</b> ").Append(H(c.UserName)).Append("</div><div><b>" + Loc.T("srv.password") + "</b> ").Append(H(c.Password)).Append("</div></div>");
            sb.Append("</div>");
        }
        sb.Append("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so null fields print nothing.
    /// </summary>
    internal static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
}
