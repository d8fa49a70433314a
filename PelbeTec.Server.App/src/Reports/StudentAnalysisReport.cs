/*
 * Renders one self-contained HTML page analysing each candidate's results by part for a subject.
 * The page has embedded CSS with a screen card layout and A4 print rules, and a header with the
 * organisation, subject, print date and submission count. It then adds an optional strip of class
 * averages per part and one card per student showing part bars, strong and weak parts, time,
 * answer changes and blanks. Text from the data goes through H before insertion, percentages
 * through Pct, and colour bands come from Cls.
 */
using PelbeTec.Server.Core;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Reports;

/// <summary>Báo cáo HTML phân tích kết quả từng thí sinh theo phần.</summary>
public static class StudentAnalysisReport
{
    public static string Compile(StudentAnalysisDto data, OrgConfig org, DateTime now)
    {
        // With no configured data URI the logo is left out entirely instead of writing an empty
        // img tag.
        var logo = string.IsNullOrEmpty(org.LogoDataUri) ? "" : $"<img src=\"{org.LogoDataUri}\" style=\"max-height:56px\"/>";
        // Starts at 16 KB because the stylesheet alone takes a few kilobytes and each student adds
        // another card.
        var sb = new System.Text.StringBuilder(16 * 1024);
        // The screen rules centre a white rounded page on a grey background, print removes the
        // page padding and relies on the @page margins, and page-break-inside:avoid on .st keeps a
        // student card from splitting across printed pages.
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>")
            .Append("@page{size:A4;margin:14mm}")
            .Append("*{box-sizing:border-box}html,body{margin:0;font:13px/1.6 'Segoe UI',Arial,sans-serif;color:#1F2937}")
            .Append("img{max-width:100%;height:auto}")
            .Append("@media screen{body{background:#F4F6FA;padding:28px 0}")
            .Append(".page{max-width:840px;margin:0 auto;background:#fff;padding:32px 36px;border-radius:14px;box-shadow:0 1px 6px rgba(15,23,42,.08)}}")
            .Append("@media print{.page{padding:0}}")
            .Append(".hd{text-align:center;border-bottom:2px solid #1565C0;padding-bottom:14px;margin-bottom:18px}")
            .Append(".hd .org{font-weight:700;letter-spacing:.2px}.hd .t{font-size:21px;font-weight:700;margin:6px 0;color:#0D47A1}")
            .Append(".hd .sub{font-size:12px;color:#6B7280}")
            .Append(".cohort{display:flex;flex-wrap:wrap;gap:8px;margin:0 0 18px;align-items:center}")
            .Append(".cohort .lbl{font-weight:700;font-size:12px;color:#374151}")
            .Append(".cohort .b{background:#F4F6FA;border:1px solid #E2E6ED;border-radius:999px;padding:5px 12px;font-size:12px}")
            .Append(".st{padding:14px 16px;margin-bottom:12px;border:1px solid #E8ECF2;border-left:4px solid #1565C0;border-radius:10px;background:#FCFDFE;page-break-inside:avoid}")
            .Append(".sh{display:flex;align-items:center;gap:8px;margin-bottom:8px}.sh .nm{font-weight:700;font-size:14px}.sh .id{color:#6B7280;font-size:12px}")
            .Append(".sh .sc{margin-left:auto;background:#E3F0FB;color:#0D47A1;font-weight:700;border-radius:999px;padding:3px 12px;font-size:13px}")
            .Append(".parts{display:flex;flex-wrap:wrap;gap:8px;margin:6px 0 10px}")
            .Append(".p{display:flex;align-items:center;gap:8px;border:1px solid #E2E6ED;border-radius:8px;padding:5px 10px;font-size:12px;background:#fff}")
            .Append(".p .lbl{font-weight:600}.p .frac{color:#6B7280}")
            .Append(".p .bar{width:64px;height:8px;background:#EEF1F5;border-radius:4px;overflow:hidden}.p .bar>span{display:block;height:100%}")
            .Append(".p .pct{font-weight:700;min-width:34px;text-align:right}")
            .Append(".ok .bar>span{background:#2E7D32}.ok .pct{color:#2E7D32}")
            .Append(".warn .bar>span{background:#F9A825}.warn .pct{color:#B8860B}")
            .Append(".bad .bar>span{background:#C62828}.bad .pct{color:#C62828}")
            .Append(".meta{display:flex;flex-wrap:wrap;gap:6px;font-size:12px;color:#374151;border-top:1px dashed #E2E6ED;padding-top:8px}")
            .Append(".tag{background:#F4F6FA;border-radius:6px;padding:2px 8px}.tag b{color:#1B7A34}.tag .w{color:#C62828;font-weight:700}")
            .Append("</style></head><body><div class=\"page\">");
        // The organisation name and subject title are text and go through H, while FinishedCount
        // is a number appended as is.
        sb.Append("<div class=\"hd\">").Append(logo).Append("<div class=\"org\">").Append(H(org.Name)).Append("</div>")
            .Append("<div class=\"t\">" + Loc.T("srv.candidate_analysis") + " ").Append(H(data.SubjectTitle)).Append("</div>")
            .Append("<div class=\"sub\">" + Loc.T("srv.print_date") + " ").Append(now.ToString("dd/MM/yyyy"))
            .Append(" " + Loc.T("srv.submitted") + " ").Append(data.FinishedCount).Append(" " + Loc.T("srv.candidates") + "</div></div>");
        // The class-average strip appears only when at least one part name exists, and a part with
        // no entry in CohortPercent is shown as 0%.
        if (data.PartNames.Count > 0)
        {
            sb.Append("<div class=\"cohort\"><span class=\"lbl\">" + Loc.T("srv.class_avg_by_part") + "</span>");
            foreach (var p in data.PartNames)
            {
                var avg = data.CohortPercent.TryGetValue(p, out var v) ? v : 0;
                sb.Append("<span class=\"b\">").Append(H(p)).Append(": <b>").Append(Pct(avg)).Append("%</b></span>");
            }
            sb.Append("</div>");
        }
        foreach (var st in data.Students)
        {
            // A missing score shows a dash; otherwise it prints up to two decimals with a dot,
            // such as 7.25 or 8.
            sb.Append("<div class=\"st\"><div class=\"sh\"><span class=\"nm\">").Append(H(st.FullName))
                .Append("</span> <span class=\"id\">").Append(H(st.Sbd))
                .Append("</span>").Append("<span class=\"sc\">").Append(st.Score?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "—")
                .Append(" " + Loc.T("common.pts") + "</span></div>");
            sb.Append("<div class=\"parts\">");
            // Each part chip takes its colour class from Cls and uses the same rounded percent for
            // the bar width and the label, so 66.7 gives a 67% wide bar labelled 67%.
            foreach (var p in st.Parts)
                sb.Append("<div class=\"p ").Append(Cls(p.Percent)).Append("\">")
                    .Append("<span class=\"lbl\">").Append(H(p.Part)).Append("</span>")
                    .Append("<span class=\"frac\">").Append(p.Correct).Append('/').Append(p.Total).Append("</span>")
                    .Append("<span class=\"bar\"><span style=\"width:").Append(Pct(p.Percent)).Append("%\"></span></span>")
                    .Append("<span class=\"pct\">").Append(Pct(p.Percent)).Append("%</span></div>");
            sb.Append("</div>");
            sb.Append("<div class=\"meta\">");
            // Strong and weak tags are written only for non-empty part names, while time spent and
            // answer changes always appear, with time shown as a dash when unknown.
            if (!string.IsNullOrEmpty(st.StrongPart)) sb.Append("<span class=\"tag\">" + Loc.T("srv.strong") + " <b>").Append(H(st.StrongPart)).Append("</b></span>");
            if (!string.IsNullOrEmpty(st.WeakPart)) sb.Append("<span class=\"tag\">" + Loc.T("srv.weak") + " <span class=\"w\">").Append(H(st.WeakPart)).Append("</span></span>");
            sb.Append("<span class=\"tag\">" + Loc.T("srv.time_spent") + " ").Append(st.DurationSec is { } d ? Dur(d) : "—").Append("</span>");
            sb.Append("<span class=\"tag\">" + Loc.T("srv.answer_changes") + " ").Append(st.TotalChanges).Append("</span>");
            // Blank answers are mentioned only when there is at least one.
            if (st.Blank > 0) sb.Append("<span class=\"tag\">" + Loc.T("srv.blank_2") + " ").Append(st.Blank).Append(' ' + Loc.T("srv.questions_2") + "</span>");
            sb.Append("</div></div>");
        }
        sb.Append("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so a missing name renders as nothing.
    /// </summary>
    internal static string H(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Rounds to a whole number with no separators: 66.7 gives 67 and 4 gives 4.
    /// </summary>
    internal static string Pct(double v) => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Below 50 is bad, 50 up to just under 75 is warn, and 75 or more is ok, so 49.9 is bad, 50 is
    /// warn and 75 is ok.
    /// </summary>
    internal static string Cls(double p) => p < 50 ? "bad" : p < 75 ? "warn" : "ok";
    /// <summary>
    /// Splits seconds into whole minutes and a remainder: 125 gives 2 and 5 for the
    /// minutes-and-seconds text, while 45 has no full minute and uses the seconds-only text.
    /// </summary>
    internal static string Dur(int sec)
    {
        var m = sec / 60; var s = sec % 60;
        return m > 0 ? Loc.F("srv.min_sec", m, s) : Loc.F("srv.sec", s);
    }
}
