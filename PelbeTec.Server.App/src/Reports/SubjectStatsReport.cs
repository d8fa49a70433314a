/*
 * Builds a printable HTML statistics page for one subject from the candidates in an app-state
 * snapshot. Compile first derives counts, score aggregates and histogram bins from that candidate
 * list. It then writes the page in one StringBuilder pass: header, stat cards, submission bar,
 * inline SVG histogram, per-room table and footer. Organisation, subject and room text passes
 * through H for HTML encoding, and scores and SVG coordinates go through invariant-culture
 * formatters so decimals use a dot.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace PelbeTec.Server.App.Reports;

/// <summary>
/// Statistics-only HTML report for a subject (attendance, submission rate,
/// average/min/max, pass rate, score histogram, per-room table) with a
/// server-rendered inline SVG histogram. No candidate details — countable
/// statistical data only. Print dates use fixed dd/MM/yyyy.
/// No candidates → still renders (zero counts, no division by zero).
/// </summary>
public static class SubjectStatsReport
{
    /// <summary>
    /// The SVG layout below assumes five bins: five columns 98.8 wide plus the 26 padding fill the
    /// 520-wide canvas, so changing this count also means changing the column width.
    /// </summary>
    private const int HistBins = 5;

    /// <summary>
    /// A missing subject still renders: the pass score falls back to 0, which shows the pass mark
    /// and pass rate as "—", and the title is empty.
    /// </summary>
    public static string Compile(AppState state, int subjectId, OrgConfig org, DateTime now)
    {
        var subject = state.Server.Subject(subjectId);
        double passScore = subject?.PassScore ?? 0;
        var subjectTitle = subject?.Title ?? "";

        // Stats operate on all candidates of the subject.
        var pool = state.Snapshot().Candidates.Where(c => c.SubjectId == subjectId).ToList();

        int totalCandidates = pool.Count;
        int submitted = pool.Count(c => c.Status == "Finished");
        int testing = pool.Count(c => c.Status == "Testing");
        // Any status other than exactly "Finished" or "Testing" counts as not joined.
        int notJoined = totalCandidates - submitted - testing;

        // Only candidates with a score feed the average, min/max, pass rate and histogram, so a
        // finished candidate without a SumScore is left out of them.
        var scored = pool.Where(c => c.SumScore.HasValue).Select(c => c.SumScore!.Value).ToList();
        string NumS(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);
        string avgS = scored.Count > 0 ? NumS(scored.Average()) : "—";
        string maxS = scored.Count > 0 ? NumS(scored.Max()) : "—";
        string minS = scored.Count > 0 ? NumS(scored.Min()) : "—";

        int passCount = passScore > 0 ? scored.Count(v => v >= passScore) : 0;
        // The rate is taken over scored candidates, not all candidates: 8 passing of 12 scored
        // gives 66.67, printed as 67%. Math.Round rounds halves to even, so 62.5 shows as 62%.
        string passRateS = passScore > 0 && scored.Count > 0
            ? Math.Round(passCount * 100.0 / scored.Count) + "%"
            : "—";

        // Example: 7 of 9 submitted gives 77.78, shown as 78%; with no candidates it stays 0
        // instead of dividing by zero.
        int submitPct = totalCandidates > 0
            ? (int)Math.Round(submitted * 100.0 / totalCandidates) : 0;

        // Score histogram: 5 bins spanning the full score range (no upper clamp).
        double maxScore = subject?.MaxScore ?? 0;
        // The maximum score falls back from the subject, to the largest test maximum, to the best
        // achieved score rounded up, and finally to 10.
        if (maxScore <= 0)
            maxScore = state.Server.SubjectTests(subjectId).Select(t => t.MaxScore).DefaultIfEmpty(0).Max();
        if (maxScore <= 0 && scored.Count > 0)
            maxScore = Math.Ceiling(scored.Max());
        if (maxScore <= 0) maxScore = 10; // last resort, never a zero-width bin
        var binWidth = maxScore / HistBins;
        var hist = new int[HistBins];
        foreach (var sc in scored)
        {
            // With maxScore 10 each bin is 2 wide: a score of 3.9 lands in bin 1, while 10 or any
            // score above the range gives index 5 or more and is clamped into the last bin;
            // negative scores fall into bin 0.
            var idx = binWidth > 0 ? (int)(sc / binWidth) : 0;
            hist[Math.Clamp(idx, 0, HistBins - 1)]++;
        }
        var histMax = hist.DefaultIfEmpty(0).Max();

        // Per-room breakdown.
        var rooms = pool.Where(c => !string.IsNullOrWhiteSpace(c.RoomName))
            .GroupBy(c => c.RoomName!).OrderBy(g => g.Key).ToList();

        var logoHtml = string.IsNullOrEmpty(org.LogoDataUri) ? "" : $"<img src=\"{org.LogoDataUri}\" style=\"max-height:56px\"/>";

        var sb = new StringBuilder(8 * 1024);
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>")
          .Append("@page{size:A4;margin:14mm}html,body{margin:0;font:13px/1.5 'Segoe UI',Arial,sans-serif;color:#1F2937}")
          .Append(".hd{text-align:center;margin-bottom:14px}.hd .org{font-weight:700}.hd .t{font-size:20px;font-weight:700;margin:8px 0;color:#1565C0}")
          .Append(".stats{display:flex;flex-wrap:wrap;gap:10px;margin:10px 0}")
          .Append(".stat{border:1px solid #E2E6ED;border-radius:10px;padding:10px 14px;min-width:120px}")
          .Append(".stat .n{font-size:22px;font-weight:700}.stat .l{color:#6B7280;font-size:12px}")
          .Append(".bar{height:12px;background:#EEF1F5;border-radius:6px;overflow:hidden;margin-top:4px}")
          .Append(".bar>span{display:block;height:100%;background:#1565C0}")
          .Append("h3{margin:18px 0 6px}table{width:100%;border-collapse:collapse}th,td{border:1px solid #888;padding:5px 8px}th{background:#f0f2f5}")
          .Append("</style></head><body>");

        sb.Append("<div class=\"hd\">").Append(logoHtml)
          .Append("<div class=\"org\">").Append(H(org.Name)).Append("</div>")
          .Append("<div class=\"t\">" + PelbeTec.Shared.Loc.T("srv.subject_statistics") + " ").Append(H(subjectTitle)).Append("</div>")
          .Append("<div>" + PelbeTec.Shared.Loc.T("srv.print_date") + " ").Append(now.ToString("dd/MM/yyyy")).Append("</div></div>");

        sb.Append("<div class=\"stats\">");
        void Stat(string n, string l) => sb.Append("<div class=\"stat\"><div class=\"n\">")
            .Append(H(n)).Append("</div><div class=\"l\">").Append(H(l)).Append("</div></div>");
        Stat(totalCandidates.ToString(), PelbeTec.Shared.Loc.T("srv.total_candidates"));
        Stat(submitted.ToString(), PelbeTec.Shared.Loc.T("common.submitted"));
        Stat(testing.ToString(), PelbeTec.Shared.Loc.T("srv.exam_in_progress"));
        Stat(notJoined.ToString(), PelbeTec.Shared.Loc.T("common.not_joined"));
        Stat(avgS, PelbeTec.Shared.Loc.T("srv.average_score"));
        Stat($"{maxS} / {minS}", PelbeTec.Shared.Loc.T("srv.highest_lowest"));
        Stat(passScore > 0 ? NumS(passScore) : "—", PelbeTec.Shared.Loc.T("srv.pass_mark"));
        Stat(passRateS, PelbeTec.Shared.Loc.T("srv.pass_rate"));
        sb.Append("</div>");

        sb.Append("<div>" + PelbeTec.Shared.Loc.T("srv.submission_progress") + " <b>").Append(submitPct).Append("%</b> (")
          .Append(submitted).Append('/').Append(totalCandidates)
          .Append(")<div class=\"bar\"><span style=\"width:").Append(submitPct).Append("%\"></span></div></div>");

        // Histogram (inline SVG)
        sb.Append("<h3>" + PelbeTec.Shared.Loc.T("srv.score_distribution") + "</h3>");
        if (scored.Count > 0)
        {
            const double w = 98.8, pad = 26;
            const int h = 142;
            sb.Append("<svg width=\"").Append(520).Append("\" height=\"").Append(170).Append("\" font-size=\"11\">");
            for (var i = 0; i < HistBins; i++)
            {
                // Bars scale against the fullest bin over 142 units; a non-empty bin gets at least
                // 3 so it stays visible, e.g. 1 of 100 would give 1.42 and is raised to 3, while
                // empty bins get no height.
                var barH = histMax > 0 && hist[i] > 0 ? Math.Max(3, (double)hist[i] / histMax * h) : 0;
                var x = pad + i * w + 6;
                // Bars grow upward from a baseline at y = 152; the count label sits 3 above the
                // bar top and the range label at 166, inside the 170-high canvas.
                var y = 10 + h - barH;
                var bw = w - 12;
                sb.Append("<rect x=\"").Append(F(x)).Append("\" y=\"").Append(F(y)).Append("\" width=\"").Append(F(bw)).Append("\" height=\"").Append(F(barH)).Append("\" fill=\"#1565C0\" rx=\"3\"/>");
                sb.Append("<text x=\"").Append(F(x + bw / 2)).Append("\" y=\"").Append(F(y - 3)).Append("\" text-anchor=\"middle\">").Append(hist[i]).Append("</text>");
                // Range labels come from binWidth alone, so with maxScore 10 the last bin reads
                // 8–10 even though it also holds clamped scores above 10.
                var lo = NumS(binWidth * i);
                var hi = NumS(binWidth * (i + 1));
                sb.Append("<text x=\"").Append(F(x + bw / 2)).Append("\" y=\"").Append(10 + h + 14).Append("\" text-anchor=\"middle\" fill=\"#6B7280\">").Append(lo).Append('–').Append(hi).Append("</text>");
            }
            sb.Append("</svg>");
        }
        else
        {
            sb.Append("<div style=\"color:#6B7280\">" + PelbeTec.Shared.Loc.T("srv.no_scores_to_plot_yet_2") + "</div>");
        }

        // Per-room table
        if (rooms.Count > 0)
        {
            sb.Append("<h3>" + PelbeTec.Shared.Loc.T("srv.by_room_room_headcount_submitted_avg") + "</th></tr></thead><tbody>");
            foreach (var kv in rooms)
            {
                // Room figures follow the same rules as the totals: the average covers scored
                // candidates only, with "—" when there are none. Candidates with a blank room are
                // left out of this table but still counted in the totals above.
                var rs = kv.Where(c => c.SumScore.HasValue).Select(c => c.SumScore!.Value).ToList();
                sb.Append("<tr><td>").Append(H(kv.Key)).Append("</td><td style=\"text-align:center\">").Append(kv.Count())
                  .Append("</td><td style=\"text-align:center\">").Append(kv.Count(c => c.Status == "Finished"))
                  .Append("</td><td style=\"text-align:center\">").Append(rs.Count > 0 ? NumS(rs.Average()) : "—").Append("</td></tr>");
            }
            sb.Append("</tbody></table>");
        }

        if (!string.IsNullOrWhiteSpace(org.Footer))
            sb.Append("<div style=\"margin-top:18px;color:#6B7280\">").Append(H(org.Footer)).Append("</div>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// One decimal place is enough for SVG coordinates, and invariant culture keeps the attribute
    /// values written with a dot.
    /// </summary>
    private static string F(double d) => d.ToString("0.#", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null becomes an empty string before encoding, so optional organisation fields render as
    /// nothing.
    /// </summary>
    internal static string H(string s) => WebUtility.HtmlEncode(s ?? "");
}
