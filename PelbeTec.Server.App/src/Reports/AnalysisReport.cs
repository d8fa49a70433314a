/*
 * Renders an exam's question analysis as one self-contained HTML string, with an inline
 * stylesheet, inline SVG charts and labels from Loc. Compile runs a fixed series of Append steps
 * that all write into one shared StringBuilder, so the order of the calls is the order of the
 * sections on the page. AppendHead opens body and the page div, and Compile closes them after the
 * last section. Numbers go through small invariant-culture helpers that print "—" for missing
 * values. Quality, difficulty and discrimination bands map to colours and to chip CSS classes
 * defined in the stylesheet.
 */
using System.Globalization;
using System.Net;
using System.Text;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Reports;

/// <summary>Build the question/answer analysis report (HTML): summary tiles, charts, test reliability,
/// the per-question quality table (colour coded), then each flagged question in detail.</summary>
public static partial class AnalysisReport
{
    /// <summary>
    /// Hex colours written straight into SVG fill and stroke attributes. Critical is also the
    /// fallback dot colour for the lowest quality bucket in QualityColor.
    /// </summary>
    private const string Blue = "#1565C0";
    private const string Critical = "#D03B3B";
    private const string Ink2 = "#6B7280";
    private const string Grid = "#E5E7EB";
    private const string Axis = "#9CA3AF";

    /// <summary>
    /// The invariant culture keeps "." as the decimal separator, so numbers stay valid inside SVG
    /// coordinates and CSS widths whatever the server locale is. Under a comma culture, 12.5 would
    /// otherwise print as "12,5" and break the attribute.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds the report for one exam analysis; now is used only for the print date in the header.
    /// The initial capacity of 1 &lt;&lt; 16 (65,536 chars) avoids most buffer regrowth while the
    /// long stylesheet and charts are appended. Reordering these calls reorders the page, and the
    /// in-page links from the table to the flagged questions work only if both sections are
    /// present.
    /// </summary>
    public static string Compile(ExamAnalysisDto data, OrgConfig org, DateTime now)
    {
        var sb = new StringBuilder(1 << 16);
        AppendHead(sb);
        AppendHeader(sb, data, org, now);
        AppendSummary(sb, data);
        AppendCharts(sb, data);
        AppendReliability(sb, data);
        AppendItemTable(sb, data);
        AppendSpecialItems(sb, data);
        // Closes the div.page and body that AppendHead left open. Anything appended after this
        // line would fall outside the page container and the document.
        sb.Append("</div></body></html>");
        return sb.ToString();
    }

    private static void AppendHead(StringBuilder sb)
    {
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>")
          .Append("@page{size:A4;margin:12mm}")
          .Append("*{box-sizing:border-box;-webkit-print-color-adjust:exact;print-color-adjust:exact}")
          .Append("html,body{margin:0;font:13px/1.55 'Segoe UI',Arial,sans-serif;color:#1F2937}")
          .Append("img{max-width:100%;height:auto}")
          .Append("@media screen{body{background:#F4F6FA;padding:24px 16px}")
          .Append(".page{max-width:1040px;margin:0 auto;background:#fff;padding:30px 34px;")
          .Append("border-radius:14px;box-shadow:0 1px 6px rgba(15,23,42,.08)}}")
          .Append("@media print{.page{padding:0}}")
          .Append(".hd{text-align:center;border-bottom:2px solid #1565C0;padding-bottom:14px;margin-bottom:16px}")
          .Append(".hd .org{font-weight:700}.hd .t{font-size:21px;font-weight:700;margin:6px 0;color:#0D47A1}")
          .Append(".hd .sub{font-size:12px;color:#6B7280}")
          .Append("h2.sec{font-size:16px;color:#0D47A1;margin:22px 0 10px;padding-bottom:4px;border-bottom:1px solid #E2E6ED}")
          .Append(".sum{display:flex;gap:10px;flex-wrap:wrap;margin:0 0 6px}")
          .Append(".sum .b{flex:1;min-width:112px;border:1px solid #E2E6ED;border-radius:10px;padding:9px 12px;background:#FCFDFE;text-align:center}")
          .Append(".sum .n{font-size:20px;font-weight:700;color:#0D47A1;font-variant-numeric:tabular-nums}.sum .l{font-size:12px;color:#6B7280}")
          .Append(".charts{display:grid;grid-template-columns:1fr 1fr;gap:12px}")
          .Append("@media (max-width:720px){.charts{grid-template-columns:1fr}}")
          .Append(".chart{border:1px solid #E8ECF2;border-radius:10px;padding:10px 12px;background:#fff;page-break-inside:avoid}")
          .Append(".chart.wide{grid-column:1/-1}")
          .Append(".ct{font-weight:700;color:#1F2937}.cs{font-size:11.5px;color:#6B7280;margin-bottom:6px}")
          .Append("svg.viz{width:100%;height:auto;display:block}svg.viz text{font-family:'Segoe UI',Arial,sans-serif}")
          .Append(".hb{display:flex;align-items:center;gap:8px;margin:5px 0;font-size:12px}")
          .Append(".hb .hl{width:136px;flex:none;color:#374151;white-space:nowrap}.hb .ht{flex:1;height:14px;background:#F1F3F7;border-radius:4px;overflow:hidden}")
          .Append(".hb .ht>span{display:block;height:100%;border-radius:0 4px 4px 0}")
          .Append(".hb .hv{width:74px;flex:none;text-align:right;font-variant-numeric:tabular-nums}.hb .hv small{color:#6B7280}")
          .Append(".stack{display:flex;height:22px;border-radius:6px;overflow:hidden;gap:2px;background:#fff;margin:4px 0 8px}")
          .Append(".stack>span{display:block;height:100%}")
          .Append(".lg{display:flex;flex-wrap:wrap;gap:4px 14px;font-size:12px;color:#374151}")
          .Append(".lg i{display:inline-block;width:10px;height:10px;border-radius:3px;margin-right:5px;vertical-align:-1px}")
          .Append(".rel{display:grid;grid-template-columns:1fr 1fr;gap:14px}@media (max-width:720px){.rel{grid-template-columns:1fr}}")
          .Append("table.kv{width:100%;border-collapse:collapse;font-size:12.5px}")
          .Append("table.kv th,table.kv td{padding:6px 8px;border-bottom:1px solid #EDF0F5;text-align:left}")
          .Append("table.kv th{background:#EEF2F7;font-weight:600}table.kv td.v{font-weight:700;font-variant-numeric:tabular-nums}")
          .Append(".note{font-size:12px;color:#4B5563;background:#F4F6FA;border:1px solid #E8ECF2;border-radius:8px;padding:8px 12px;margin-top:10px}")
          .Append(".note ul{margin:4px 0 0;padding-left:18px}")
          .Append(".legend{font-size:11.5px;color:#6B7280;background:#F4F6FA;border:1px solid #E8ECF2;border-radius:8px;padding:8px 12px;margin-bottom:10px}.legend b{color:#374151}")
          .Append(".tw{overflow-x:auto}")
          .Append("table.items{width:100%;border-collapse:collapse;font-size:11.5px}")
          .Append("table.items th{background:#EEF2F7;color:#374151;font-weight:600;padding:5px 5px;border-bottom:1px solid #D5DCE6;text-align:center}")
          .Append("table.items td{padding:5px 5px;border-bottom:1px solid #EDF0F5;text-align:center;vertical-align:middle;font-variant-numeric:tabular-nums}")
          .Append("table.items tr.sp{background:#FFF8EC}table.items td.l{text-align:left}")
          .Append("table.items a{color:#0D47A1;font-weight:700;text-decoration:none}")
          .Append(".sm{font-size:10.5px;color:#6B7280}.opts{white-space:nowrap}.opts .c{color:#1B7A34;font-weight:700}.opts .x{color:#C62828;font-weight:700}")
          .Append(".chip{display:inline-block;border-radius:999px;padding:1px 8px;font-weight:600;white-space:nowrap}")
          .Append(".ok{background:#E6F4EA;color:#1B7A34}.info{background:#E8F0FB;color:#1C5CAB}.warn{background:#FFF4E5;color:#B26A00}")
          .Append(".bad{background:#FDECEC;color:#C62828}.mute{background:#EEF1F5;color:#4B5563}")
          .Append(".q{padding:14px 16px;margin-bottom:12px;border:1px solid #E8ECF2;border-left:4px solid #D03B3B;border-radius:10px;background:#FCFDFE;page-break-inside:avoid}")
          .Append(".q.review{border-left-color:#FAB219}")
          .Append(".qh{display:flex;align-items:center;flex-wrap:wrap;gap:6px;margin-bottom:6px}.qn{font-weight:700;color:#0D47A1;font-size:14px}")
          .Append(".tag{font-size:11px;background:#EEF1F5;border-radius:999px;padding:2px 9px;color:#374151}")
          .Append(".m{margin-left:auto;display:flex;flex-wrap:wrap;gap:6px;font-size:12px}")
          .Append(".iss{background:#FFF8EC;border:1px solid #F5DDB0;border-radius:8px;padding:6px 12px;margin:6px 0 8px;font-size:12px}")
          .Append(".iss ul{margin:2px 0 0;padding-left:18px}.iss b{color:#8A5300}")
          .Append(".stem{margin:4px 0 8px}")
          .Append("table.opt{width:100%;border-collapse:collapse;font-size:12px;margin-top:4px}")
          .Append("table.opt th{background:#EEF2F7;color:#374151;font-weight:600;text-align:center;padding:5px 6px;border-bottom:1px solid #D5DCE6}")
          .Append("table.opt th.l{text-align:left}")
          .Append("table.opt td{padding:5px 6px;border-bottom:1px solid #EDF0F5;text-align:center;vertical-align:middle;font-variant-numeric:tabular-nums}")
          .Append("table.opt td.lt{font-weight:700;width:34px}table.opt td.tx{text-align:left}table.opt td.ev{text-align:left;font-size:11.5px}")
          .Append("table.opt tr.cor{background:#F0F8F1}table.opt tr.cor td.lt{color:#1B7A34}table.opt tr.iss-row td.ev{color:#C62828}")
          .Append(".barw{display:flex;align-items:center;gap:6px;justify-content:center}")
          .Append(".bar{width:64px;height:8px;background:#EEF1F5;border-radius:4px;overflow:hidden}.bar>span{display:block;height:100%;background:#90A4C4}")
          .Append("tr.cor .bar>span{background:#2E7D32}")
          .Append(".dpos{color:#1B7A34;font-weight:700}.dneg{color:#C62828;font-weight:700}.dzero{color:#6B7280}")
          .Append("</style></head><body><div class=\"page\">");
    }

    /// <summary>
    /// Adds the logo only when a data URI is configured, so an empty setting yields no img tag. The
    /// organisation name and subject title are HTML-encoded. The date uses the dd/MM/yyyy pattern
    /// with the current culture's date separator.
    /// </summary>
    private static void AppendHeader(StringBuilder sb, ExamAnalysisDto d, OrgConfig org, DateTime now)
    {
        var logo = string.IsNullOrEmpty(org.LogoDataUri) ? "" : "<img src=\"" + org.LogoDataUri + "\" style=\"max-height:56px\"/>";
        sb.Append("<div class=\"hd\">").Append(logo)
          .Append("<div class=\"org\">").Append(E(org.Name)).Append("</div>")
          .Append("<div class=\"t\">" + Loc.T("srv.test_amp_question_analysis") + " ").Append(E(d.SubjectTitle)).Append("</div>")
          .Append("<div class=\"sub\">" + Loc.T("srv.print_date") + " ").Append(now.ToString("dd/MM/yyyy")).Append("</div></div>");
    }

    // ---- summary ----
    private static void AppendSummary(StringBuilder sb, ExamAnalysisDto d)
    {
        // Local helper that appends one tile without encoding; callers pass only formatted numbers
        // and localized labels.
        void Tile(string n, string l) =>
            sb.Append("<div class=\"b\"><div class=\"n\">").Append(n).Append("</div><div class=\"l\">").Append(l).Append("</div></div>");

        sb.Append("<div class=\"sum\">");
        Tile(d.FinishedCount.ToString(Inv), Loc.T("common.submitted"));
        Tile(d.QuestionCount.ToString(Inv), Loc.T("common.questions"));
        Tile(F1(d.AvgScore), Loc.T("srv.avg_score"));
        // The value prints "—" through F3 when alpha is null, and the reliability wording is added
        // to the label only when alpha has a value.
        Tile(F3(d.CronbachAlpha), "Cronbach α" + (d.CronbachAlpha is { } a ? " · " + CttStatistics.ReliabilityText(a) : ""));
        Tile(F3(d.Kr20), "KR-20");
        Tile(F2(d.Sem), Loc.T("common.sem_raw_score"));
        sb.Append("</div>");
    }

    /// <summary>A horizontal bands chart: label · bar · count (count on the bar's right).</summary>
    private static void AppendBands(StringBuilder sb, IEnumerable<(string Label, int Count, string Color)> rows, int total)
    {
        // Bar length is relative to the largest count, but the printed percentage is relative to
        // total, so the biggest row always fills its track. For counts 5, 10, 5 with total 20, the
        // widths are 50%, 100%, 50% and the labels read 25%, 50%, 25%. rows must be non-empty,
        // because Max over an empty list throws. Max(1, …) avoids dividing by zero when every
        // count is zero.
        var list = rows.ToList();
        int max = Math.Max(1, list.Max(r => r.Count));
        foreach (var (label, count, color) in list)
        {
            double pct = total > 0 ? count * 100.0 / total : 0;
            sb.Append("<div class=\"hb\"><span class=\"hl\">").Append(label).Append("</span><span class=\"ht\">");
            // A zero count draws no fill span, leaving only the grey track.
            if (count > 0)
                sb.Append("<span style=\"width:").Append(F1(count * 100.0 / max)).Append("%;background:").Append(color).Append("\"></span>");
            sb.Append("</span><span class=\"hv\">").Append(count).Append(" <small>(").Append(pct.ToString("0", Inv)).Append("%)</small></span></div>");
        }
    }

    /// <summary>Score histogram: fixed 10-bin 0–scale columns of candidate total scores + a dashed
    /// average-score marker. Empty bins draw no column.</summary>
    private static void AppendHistogram(StringBuilder sb, ExamAnalysisDto d)
    {
        // With no scores, a short message replaces the whole SVG. A non-positive ScoreScale falls
        // back to a 0–10 axis.
        if (d.Scores.Count == 0) { sb.Append("<div class=\"cs\">" + Loc.T("srv.no_scores_to_plot_yet") + "</div>"); return; }
        double scale = d.ScoreScale > 0 ? d.ScoreScale : 10;
        double w = scale / 10;                              // score width of one bin
        var bins = new int[10];
        // The bin index is the truncated score / w clamped to 0..9, so a full score lands in the
        // last bin instead of a non-existent eleventh one. With scale 10 (w = 1), 3.7 goes to bin
        // 3 and 10 goes to bin 9; negative or over-scale scores fold into the end bins.
        foreach (var s in d.Scores) bins[Math.Clamp((int)(s / w), 0, 9)]++;
        // The y axis always has four equal steps of ceiling(max / 4), at least 1, so the top
        // gridline is never below the tallest bin. A maximum bin of 9 gives step 3 and gridlines
        // 0, 3, 6, 9, 12.
        int yStep = Math.Max(1, (int)Math.Ceiling(bins.Max() / 4.0));
        int yMax = yStep * 4;
        // The plot area is 302×148 at offset (30, 28) inside the 340×206 viewBox, which leaves
        // room for the y labels, the average label above and the x labels below. Each of the 10
        // slots is 30.2 wide.
        const double pw = 302, ph = 148, L = 30, T = 28;
        double bw = pw / 10;
        sb.Append("<svg class=\"viz\" viewBox=\"0 0 340 206").Append(Loc.T("srv.role_img_aria_label_score_distribution"));
        for (int g = 0; g <= 4; g++)                        // y gridlines + labels
        {
            // g = 0 is the baseline at T + ph, drawn in the Axis colour; g = 4 is the top of the
            // plot at T.
            double gy = T + ph - ph * g / 4;
            sb.Append("<line x1=\"").Append(F1(L)).Append("\" x2=\"").Append(F1(L + pw)).Append("\" y1=\"").Append(F1(gy)).Append("\" y2=\"").Append(F1(gy))
              .Append("\" stroke=\"").Append(g == 0 ? Axis : Grid).Append("\" stroke-width=\"1\"/>")
              .Append("<text x=\"").Append(F1(L - 5)).Append("\" y=\"").Append(F1(gy + 3.5)).Append("\" text-anchor=\"end\" font-size=\"10\" fill=\"").Append(Ink2).Append("\">")
              .Append(yStep * g).Append("</text>");
        }
        for (int i = 0; i < 10; i++)
        {
            // A 1-unit inset on each side leaves a 2-unit gap between neighbouring columns.
            double x = L + i * bw + 1, bwidth = bw - 2;
            // Height is scaled against yMax rather than the largest bin, so column tops line up
            // with the gridline labels.
            double h = bins[i] / (double)yMax * ph;
            double top = T + ph - h;
            // The title gives the bin's score range and candidate count as a hover tooltip, e.g.
            // "3–4" on a 0–10 scale.
            sb.Append("<g><title>").Append(F1(w * i)).Append('–').Append(F1(w * (i + 1))).Append(" " + Loc.T("srv.score") + " ").Append(bins[i]).Append(" " + Loc.T("srv.candidates") + "</title>"); // per-bin count on hover
            // hit target across the full slot (incl. the rounded top), so hovering
            // anywhere over a column shows that bin's exact count — not just the thin stroke
            sb.Append("<rect x=\"").Append(F1(x)).Append("\" y=\"").Append(F1(T)).Append("\" width=\"").Append(F1(bwidth))
              .Append("\" height=\"").Append(F1(ph)).Append("\" fill=\"transparent\"/>");
            // Empty bins skip both the column and its count label; TopRoundedBar is only called
            // with h > 0.
            if (bins[i] > 0)
            {
                sb.Append("<path d=\"").Append(TopRoundedBar(x, top, bwidth, h)).Append("\" fill=\"").Append(Blue).Append("\"/>")
                  .Append("<text x=\"").Append(F1(x + bwidth / 2)).Append("\" y=\"").Append(F1(top - 4)).Append("\" text-anchor=\"middle\" font-size=\"10\" fill=\"#374151\">")
                  .Append(bins[i]).Append("</text>");
            }
            sb.Append("</g>");
        }
        // Labels every second bin boundary, from 0 to the full scale: 0, 2, 4, 6, 8, 10 for scale
        // 10, or 0, 8, …, 40 for scale 40.
        for (int s = 0; s <= 10; s += 2)                    // x tick labels (score)
            sb.Append("<text x=\"").Append(F1(L + s * (pw / 10.0))).Append("\" y=\"").Append(F1(T + ph + 14)).Append("\" text-anchor=\"middle\" font-size=\"10\" fill=\"").Append(Ink2).Append("\">")
              .Append(F1(w * s)).Append("</text>");
        // The average marker is clamped into the plot, so an average outside 0..scale sits on an
        // edge. An average of 7.5 on a scale of 10 gives x = 30 + 0.75 × 302 = 256.5. The label x
        // is capped at L + pw − 40 so the text near the right edge stays inside the plot.
        double ax = L + Math.Clamp(d.AvgScore / scale, 0, 1) * pw;
        sb.Append("<line x1=\"").Append(F1(ax)).Append("\" x2=\"").Append(F1(ax)).Append("\" y1=\"").Append(F1(T - 14)).Append("\" y2=\"").Append(F1(T + ph))
          .Append("\" stroke=\"#374151\" stroke-width=\"1.5\" stroke-dasharray=\"4 3\"/>")
          .Append("<text x=\"").Append(F1(Math.Min(ax + 4, L + pw - 40))).Append("\" y=\"").Append(F1(T - 16)).Append("\" font-size=\"10\" fill=\"#374151\">TB ").Append(F1(d.AvgScore)).Append("</text>")
          .Append("<text x=\"").Append(F1(L + pw / 2)).Append("\" y=\"").Append(F1(T + ph + 28)).Append("\" text-anchor=\"middle\" font-size=\"10\" fill=\"").Append(Ink2).Append(Loc.T("srv.score_2") + "</text>")
          .Append("</svg>");
    }

    // ---- map of questions (difficulty × discrimination) ----
    /// <summary>Scatter of auto-graded questions: x = P (difficulty), y = r_pb (discrimination), the
    /// good range (0.2–0.8, r ≥ 0.3) shaded. Colour = quality bucket.</summary>
    private static void AppendItemMap(StringBuilder sb, IReadOnlyList<ItemAnalysisDto> items)
    {
        // Only questions with a point-biserial value are plotted. Every such question must also
        // carry Quality and PValue, because the loop below dereferences Quality without a check.
        var scored = items.Where(i => i.PointBiserial is not null).ToList();
        if (scored.Count == 0) { sb.Append("<div class=\"cs\">" + Loc.T("srv.not_enough_data_to_compute_r") + "</div>"); return; }

        // The r axis spans −0.4 to 1.0, and values outside it are drawn on the nearest edge.
        const double lo = -0.4, hi = 1.0;                    // r_pb axis range
        const double pw = 644, ph = 202, L = 42, T = 12;
        double X(double p) => L + Math.Clamp(p, 0, 1) * pw;
        // Y inverts the value so that high r is drawn near the top. For r = 0.3, y = 12 + (0.7 /
        // 1.4) × 202 = 113, which is also the lower edge of the shaded band.
        double Y(double r) => T + (1 - Math.Clamp(r, lo, hi)) / (hi - lo) * ph;

        // The shaded rectangle after this spans P 0.2–0.8 and r 0.3–1.0, and is drawn first so
        // that gridlines and points paint over it.
        sb.Append("<svg class=\"viz\" viewBox=\"0 0 700 250").Append(Loc.T("srv.role_img_aria_label_question_map"));
        // good-band fill: 0.2 ≤ P ≤ 0.8
        sb.Append("<rect x=\"").Append(F1(X(.2))).Append("\" y=\"").Append(F1(Y(1))).Append("\" width=\"").Append(F1(X(.8) - X(.2)))
          .Append("\" height=\"").Append(F1(Y(.3) - Y(1))).Append("\" fill=\"#E6F4EA\"/>")
          .Append("<text x=\"").Append(F1(X(.2) + 6)).Append("\" y=\"").Append(F1(Y(1) + 13)).Append(Loc.T("srv.font_size_10_fill_1b7a34_ideal") + "</text>");
        // y grid + labels
        for (int g = -2; g <= 5; g++)
        {
            // g from −2 to 5 gives gridlines at r = −0.4 … 1.0 in steps of 0.2. The r = 0 line
            // uses the Axis colour and the r = 0.2 line is dashed.
            double r = g * 0.2, gy = Y(r);
            sb.Append("<line x1=\"").Append(F1(L)).Append("\" x2=\"").Append(F1(L + pw)).Append("\" y1=\"").Append(F1(gy)).Append("\" y2=\"").Append(F1(gy))
              .Append("\" stroke=\"").Append(g == 0 ? Axis : Grid).Append("\" stroke-width=\"1\"").Append(g == 1 ? " stroke-dasharray=\"4 3\"" : "").Append("/>")
              .Append("<text x=\"").Append(F1(L - 6)).Append("\" y=\"").Append(F1(gy + 3.5)).Append("\" text-anchor=\"end\" font-size=\"10\" fill=\"").Append(Ink2).Append("\">")
              .Append(r.ToString("0.0", Inv)).Append("</text>");
        }
        // x grid + labels
        for (int t = 0; t <= 10; t += 2)
        {
            // Vertical gridlines at P = 0, 0.2, …, 1.0.
            double gx = X(t / 10.0);
            sb.Append("<line x1=\"").Append(F1(gx)).Append("\" x2=\"").Append(F1(gx)).Append("\" y1=\"").Append(F1(T)).Append("\" y2=\"").Append(F1(T + ph))
              .Append("\" stroke=\"").Append(Grid).Append("\" stroke-width=\"1\"/>")
              .Append("<text x=\"").Append(F1(gx)).Append("\" y=\"").Append(F1(T + ph + 14)).Append("\" text-anchor=\"middle\" font-size=\"10\" fill=\"").Append(Ink2).Append("\">")
              .Append((t / 10.0).ToString("0.0", Inv)).Append("</text>");
        }
        // Axis titles: localized difficulty text under the x axis, and a literal "r pb" rotated
        // −90° beside the y axis.
        sb.Append("<text x=\"").Append(F1(L + pw / 2)).Append("\" y=\"").Append(F1(T + ph + 32)).Append("\" text-anchor=\"middle\" font-size=\"10.5\" fill=\"").Append(Ink2).Append("\">").Append(Loc.T("srv.difficulty_p_proportion_correct") + "</text>")
          .Append("<text transform=\"translate(11 ").Append(F1(T + ph / 2)).Append(") rotate(-90)\" text-anchor=\"middle\" font-size=\"10.5\" fill=\"").Append(Ink2).Append("\">r pb</text>");
        // points (filled by quality) + bold number for special questions
        const double dotR = 4.5, hitR = 9;   // transparent hit target so hover works anywhere on the point
        // Sorting on IsSpecial puts flagged questions last. SVG paints in document order, so their
        // dots and number labels land on top of the others.
        foreach (var it in scored.OrderBy(i => i.IsSpecial))
        {
            // The ! is backed by the filter above, since only items with PointBiserial reach this
            // loop.
            double x = X(it.PValue), y = Y(it.PointBiserial!.Value);
            sb.Append("<g><title>" + Loc.T("common.question") + " ").Append(it.Number).Append(": P = ").Append(F2(it.PValue)).Append(", r = ").Append(F2(it.PointBiserial)).Append(" — ")
              .Append(CttStatistics.Text(it.Quality!.Value)).Append("</title>")
              .Append("<circle cx=\"").Append(F1(x)).Append("\" cy=\"").Append(F1(y)).Append("\" r=\"").Append(F1(hitR)).Append("\" fill=\"transparent\"/>")
              .Append("<circle cx=\"").Append(F1(x)).Append("\" cy=\"").Append(F1(y)).Append("\" r=\"").Append(F1(dotR)).Append("\" fill=\"").Append(QualityColor(it.Quality.Value)).Append("\" stroke=\"#fff\" stroke-width=\"1.5\"/>");
            // Only flagged questions get a number label, which keeps crowded areas readable.
            if (it.IsSpecial)
                sb.Append("<text x=\"").Append(F1(x + 6.5)).Append("\" y=\"").Append(F1(y - 5)).Append("\" font-size=\"9.5\" font-weight=\"600\" fill=\"#374151\">").Append(it.Number).Append("</text>");
            sb.Append("</g>");
        }
        sb.Append("</svg>");
    }

    // ---- reliability ----
    private static void AppendReliability(StringBuilder sb, ExamAnalysisDto d)
    {
        // The list is passed to Findings, so every count there covers only questions that have CTT
        // metrics.
        var scored = d.Items.Where(i => i.Quality is not null).ToList();   // same population as the quality table below
        sb.Append("<h2 class=\"sec\">" + Loc.T("srv.2_test_reliability") + "</h2><div class=\"rel\"><div>")
          .Append("<table class=\"kv\"><tr><th>" + Loc.T("srv.metric_value_rating") + "</th></tr>")
          .Append("<tr><td>Cronbach α</td><td class=\"v\">").Append(F3(d.CronbachAlpha)).Append("</td><td>");
        // With an alpha, the rating chip's class and text both come from its value; without one, a
        // muted "cannot be computed" note is shown instead.
        if (d.CronbachAlpha is { } a)
            sb.Append("<span class=\"chip ").Append(AlphaClass(a)).Append("\">").Append(CttStatistics.ReliabilityText(a)).Append("</span>");
        else sb.Append("<span class=\"sm\">" + Loc.T("srv.cannot_be_computed") + "</span>");
        sb.Append("</td></tr>")
          .Append("<tr><td>KR-20</td><td class=\"v\">").Append(F3(d.Kr20)).Append("</td><td class=\"sm\">" + Loc.T("srv.computed_on_correct_incorrect_0_1") + "</td></tr>")
          .Append("<tr><td>SEM</td><td class=\"v\">").Append(F2(d.Sem)).Append("</td><td class=\"sm\">" + Loc.T("srv.standard_error_of_measurement_raw_score") + "</td></tr>")
          .Append("<tr><td>" + Loc.T("srv.avg_raw_score_sd") + "</td><td class=\"v\">").Append(F2(d.RawMean)).Append(" ± ").Append(F2(d.RawSd))
          .Append("</td><td class=\"sm\">" + Loc.T("srv.over") + " ").Append(d.ReliabilityItemCount).Append(" " + Loc.T("srv.questions_used_for") + "</td></tr>")
          .Append("</table>");
        sb.Append("<div class=\"note\">" + Loc.T("srv.computed_on") + " <b>").Append(d.ReliabilityItemCount)
          .Append("</b> " + Loc.T("srv.auto_graded_questions_present_in_every") + " ")
          .Append(Loc.T("srv.questions_from_sub_versions_are_merged"));
        // Fewer than 30 finished candidates adds a small-sample warning. The "&lt;" is already
        // escaped because it is written into the HTML raw.
        if (d.FinishedCount < 30)
        {
            sb.Append(" <b>" + Loc.T("srv.small_sample")).Append(d.FinishedCount).Append(" &lt; ").Append(30).Append(" " + Loc.T("srv.candidates_the_metrics_fluctuate_strongl"));
        }
        sb.Append("</div></div>");

        // Static legend for alpha levels. Its chip colours follow AlphaClass: ok from 0.80, info
        // from 0.70, warn from 0.60, bad below.
        sb.Append("<div><table class=\"kv\"><tr><th>" + Loc.T("srv.level_meaning") + "</th></tr>")
          .Append("<tr><td><span class=\"chip ok\">" + Loc.T("srv.0_90_excellent_suitable_for_high") + "</td></tr>")
          .Append("<tr><td><span class=\"chip ok\">" + Loc.T("srv.0_80_0_89_good_suitable") + "</td></tr>")
          .Append("<tr><td><span class=\"chip info\">" + Loc.T("srv.0_70_0_79_acceptable_formative") + "</td></tr>")
          .Append("<tr><td><span class=\"chip warn\">" + Loc.T("srv.0_60_0_69_problematic_needs") + "</td></tr>")
          .Append("<tr><td><span class=\"chip bad\">" + Loc.T("srv.lt_0_60_does_not_meet") + "</td></tr></table></div></div>");

        // The overall-assessment box appears only when Findings returns at least one sentence.
        var findings = Findings(d, scored);
        if (findings.Count > 0)
        {
            sb.Append("<div class=\"note\"><b>" + Loc.T("srv.overall_assessment") + "</b><ul>");
            foreach (var f in findings) sb.Append("<li>").Append(f).Append("</li>");
            sb.Append("</ul></div>");
        }
    }

    /// <summary>Nhận xét tổng quan — diễn giải số liệu, gợi ý hành động.</summary>
    private static List<string> Findings(ExamAnalysisDto d, List<ItemAnalysisDto> scored)
    {
        // The list order is fixed: at most one reliability sentence first, then one sentence per
        // non-zero problem count, then at most one sentence on difficulty balance.
        var list = new List<string>();

        // 1) Độ tin cậy bài thi
        if (d.CronbachAlpha is { } a)
        {
            // Three brackets: 0.80 or more is good, below 0.70 is insufficient, and anything in
            // between is acceptable. For example, α = 0.75 yields the acceptable message.
            if (a >= 0.80) list.Add(Loc.F("srv.the_test_has_good_reliability", F3(a)));
            else if (a < 0.70) list.Add(Loc.F("srv.reliability_is_insufficient_lt_0_70", F3(a)));
            else list.Add(Loc.F("srv.reliability_is_acceptable", F3(a)));
        }

        // With no scored questions, only the reliability sentence (if any) is returned, which also
        // prevents the ratio checks below from working on zero.
        int n = scored.Count; if (n == 0) return list;
        int poor = scored.Count(i => i.Quality == ItemQuality.Poor);
        int review = scored.Count(i => i.Quality == ItemQuality.Review);
        int neg = scored.Count(i => i.DiscriminationBand == DiscriminationBand.Negative);
        // Counts questions with at least one flagged option, not the number of flagged options.
        int badDist = scored.Count(i => i.Options.Any(o => o.Issue is not null));
        // A question counts only when both alpha values exist and removing it raises alpha by more
        // than 0.001, the same rule that colours the table cell red.
        int hurtAlpha = scored.Count(i => i.AlphaIfDeleted is { } x && d.CronbachAlpha is { } y && x > y + 0.001);
        int tooEasy = scored.Count(i => i.DifficultyBand is DifficultyBand.VeryEasy or DifficultyBand.Easy);
        int tooHard = scored.Count(i => i.DifficultyBand is DifficultyBand.Hard or DifficultyBand.VeryHard);
        // These counts feed the difficulty rules below, which use integer arithmetic and stop at
        // the first match. "Balanced" means at least half are moderate. "Leans easy" or "leans
        // hard" means strictly more than 60%, so with n = 10 it takes 7 questions, and 6 is not
        // enough.
        int moderate = scored.Count(i => i.DifficultyBand == DifficultyBand.Moderate);

        // 2) Câu có vấn đề → ưu tiên loại bỏ / sửa
        if (poor > 0) list.Add(Loc.F("srv.questions_of_poor_quality_consider_remov", poor));
        // Each problem sentence is added only when its count is positive, and it receives the
        // count as its format argument.
        if (review > 0) list.Add(Loc.F("srv.questions_need_to_be_reviewed_and", review));
        if (neg > 0) list.Add(Loc.F("srv.questions_have_negative_discrimination_c", neg));
        if (hurtAlpha > 0) list.Add(Loc.F("srv.questions_lower_reliability_increases_if", hurtAlpha));
        if (badDist > 0) list.Add(Loc.F("srv.questions_have_poorly_performing_distrac", badDist));

        // 3) Độ khó tổng thể toàn bài
        if (moderate * 2 >= n) list.Add(Loc.T("srv.difficulty_is_well_balanced_most_questio"));
        else if (tooEasy * 10 > n * 6) list.Add(Loc.T("srv.the_test_leans_easy_add_more"));
        else if (tooHard * 10 > n * 6) list.Add(Loc.T("srv.the_test_leans_difficult_add_more"));

        return list;
    }

    // ---- per-question table ----
    private static void AppendItemTable(StringBuilder sb, ExamAnalysisDto d)
    {
        // Legend explaining P, r_pb, D, the alpha-if-removed colouring and the yellow flagged
        // rows.
        sb.Append("<h2 class=\"sec\">" + Loc.T("srv.3_question_by_question_analysis") + "</h2>")
          .Append("<div class=\"legend\"><b>" + Loc.T("srv.p_difficulty_proportion_answering_correc") + " ")
          .Append("<b>" + Loc.T("srv.r_pb_discrimination_correlation_of_the") + " ")
          .Append("<b>" + Loc.T("srv.d_proportion_correct_in_the_top") + " ")
          .Append("<b>" + Loc.T("srv.if_removed_is_highlighted_red_when") + " ")
          .Append(Loc.T("srv.yellow_rows_flagged_questions_click_the") + "</div>");

        // The body rows below write 11 cells each: number, type, examinees, P, r_pb, D, alpha if
        // removed, changes, quality, recommendation and options. The fallback row for non-graded
        // questions uses 3 cells plus colspan 8 to keep that width.
        sb.Append("<div class=\"tw\"><table class=\"items\"><thead><tr>")
          .Append("<th>" + Loc.T("srv.question_type_n_p_r_pb") + "</th>")
          .Append("<th>" + Loc.T("srv.change_quality_recommendation_options_ch") + "</th></tr></thead><tbody>");
        foreach (var it in d.Items)
        {
            // Flagged rows get the yellow background, and their number links to the #q{Number}
            // anchor created in AppendSpecialItems.
            var rowCls = it.IsSpecial ? " class=\"sp\"" : "";
            sb.Append("<tr").Append(rowCls).Append("><td>");
            if (it.IsSpecial) sb.Append("<a href=\"#q").Append(it.Number).Append("\">").Append(it.Number).Append("</a>");
            else sb.Append(it.Number);
            sb.Append("</td><td>").Append(E(it.TypeText)).Append("</td><td>").Append(it.Examinees).Append("</td>");

            // Questions without Quality get a single note cell spanning the 8 metric columns and
            // are skipped. For all other questions, DifficultyBand and DiscriminationBand must
            // have values.
            if (it.Quality is not { } q) { sb.Append("<td colspan=\"8\" class=\"l sm\">" + Loc.T("srv.not_auto_graded_ctt_metrics_not") + "</td></tr>"); continue; }

            sb.Append("<td><span class=\"chip ").Append(PClass(it.DifficultyBand!.Value)).Append("\">").Append(F2(it.PValue)).Append("</span>")
              .Append("<div class=\"sm\">").Append(CttStatistics.Text(it.DifficultyBand.Value)).Append("</div></td>")
              .Append("<td><span class=\"chip ").Append(RClass(it.DiscriminationBand!.Value)).Append("\">").Append(F2(it.PointBiserial)).Append("</span>")
              .Append("<div class=\"sm\">").Append(CttStatistics.Text(it.DiscriminationBand.Value)).Append("</div></td>")
              .Append("<td>").Append(Signed(it.Discrimination)).Append("</td>");
            // Removing the question must raise alpha by more than 0.001 to colour the cell red.
            // For α = 0.812, an alpha-if-deleted of 0.820 turns red, while 0.8125 does not.
            bool raisesAlpha = it.AlphaIfDeleted is { } alphaIfDeleted && d.CronbachAlpha is { } alpha && (alphaIfDeleted > alpha + 0.001);
            // A change average of zero or less prints "—" instead of a number.
            sb.Append("<td").Append(raisesAlpha ? " class=\"dneg\"" : "").Append('>').Append(F3(it.AlphaIfDeleted)).Append("</td>")
              .Append("<td>").Append(it.AvgChanges > 0 ? F1(it.AvgChanges) : "—").Append("</td>")
              .Append("<td><span class=\"chip ").Append(QualityClass(q)).Append("\">").Append(CttStatistics.Text(q)).Append("</span></td>")
              .Append("<td class=\"l\">").Append(E(it.Recommendation)).Append("</td>")
              .Append("<td class=\"l opts\">");
            for (int k = 0; k < it.Options.Count; k++)
            {
                var o = it.Options[k];
                if (k > 0) sb.Append(" · ");
                // An issue wins over correctness, so a correct option that has an issue is shown
                // red rather than green.
                var cls = o.Issue is not null ? "x" : (o.IsCorrect ? "c" : "");
                if (cls.Length > 0) sb.Append("<span class=\"").Append(cls).Append("\">");
                // Prints the encoded label, a check mark for the key, then the selection percent
                // rounded to a whole number, e.g. "B✓ 62".
                sb.Append(E(o.Label)).Append(o.IsCorrect ? "✓" : "").Append(' ').Append(o.Percent.ToString("0", Inv));
                if (cls.Length > 0) sb.Append("</span>");
            }
            // Questions with no options show a muted dash so the cell is never empty.
            if (it.Options.Count == 0) sb.Append("<span class=\"sm\">—</span>");
            sb.Append("</td></tr>");
        }
        sb.Append("</tbody></table></div>");
    }

    // ---- per-question advice for problematic ones ----
    private static void AppendSpecialItems(StringBuilder sb, ExamAnalysisDto d)
    {
        // Uses the same IsSpecial filter as the table links, so every link in the table has a
        // matching card here. The count is placed in the heading.
        var special = d.Items.Where(i => i.IsSpecial).ToList();
        sb.Append("<h2 class=\"sec\">" + Loc.T("srv.4_flagged_questions") + special.Count + " " + Loc.T("srv.questions_to_review") + "</h2>");
        if (special.Count == 0)
        {
            sb.Append("<div class=\"note\">" + Loc.T("srv.no_questions_need_attention_question_and") + "</div>");
            return;
        }
        sb.Append("<div class=\"legend\">" + Loc.T("srv.a_question_is_listed_here_when") + " ")
          .Append(Loc.T("srv.removing_it_raises_or_a_problematic") + " ")
          .Append(Loc.T("srv.the_correct_answer_should_have_positive") + "</div>");

        foreach (var it in special)
        {
            // Flagged questions are expected to have Quality and both bands, because all three are
            // dereferenced without checks.
            var q = it.Quality!.Value;
            // Poor quality keeps the default red left border, and any other quality adds "review"
            // for the gold border. The id matches the table link.
            sb.Append("<div class=\"q").Append(q == ItemQuality.Poor ? "" : " review").Append("\" id=\"q").Append(it.Number).Append("\">")
              .Append("<div class=\"qh\"><span class=\"qn\">" + Loc.T("common.question") + " ").Append(it.Number).Append("</span>")
              .Append("<span class=\"tag\">").Append(E(it.TypeText)).Append("</span>")
              .Append("<span class=\"chip ").Append(QualityClass(q)).Append("\">").Append(CttStatistics.Text(q)).Append("</span>")
              .Append("<span class=\"tag\">").Append(E(it.Recommendation)).Append("</span>")
              .Append("<div class=\"m\"><span class=\"chip ").Append(PClass(it.DifficultyBand!.Value)).Append("\">P ").Append(F2(it.PValue)).Append("</span>")
              .Append("<span class=\"chip ").Append(RClass(it.DiscriminationBand!.Value)).Append("\">r ").Append(F2(it.PointBiserial)).Append("</span>")
              .Append("<span class=\"chip mute\">D ").Append(Signed(it.Discrimination)).Append("</span>")
              .Append("<span class=\"chip mute\">" + Loc.T("srv.if_removed") + " ").Append(F3(it.AlphaIfDeleted)).Append("</span>");
            // The changes chip appears only when the average is positive, matching the dash rule
            // in the table.
            if (it.AvgChanges > 0) sb.Append("<span class=\"chip mute\">" + Loc.T("srv.change") + " ").Append(F1(it.AvgChanges)).Append("</span>");
            sb.Append("</div></div>");

            sb.Append("<div class=\"iss\"><b>" + Loc.T("srv.problems_found") + "</b><ul>");
            // Each issue string is HTML-encoded into its own list item.
            foreach (var issue in it.Issues) sb.Append("<li>").Append(E(issue)).Append("</li>");
            sb.Append("</ul></div>");

            // The stem is appended without encoding so the question's own markup renders, and a
            // null stem gives an empty block.
            sb.Append("<div class=\"stem\">").Append(it.Html ?? "").Append("</div>");

            if (it.Options.Count > 0)
            {
                sb.Append("<table class=\"opt\"><thead><tr>")
                  .Append("<th>" + Loc.T("srv.option_content_selection_rate_top_group") + "</th>")
                  .Append("<th>" + Loc.T("") + "</th></tr></thead><tbody>");
                foreach (var o in it.Options)
                {
                    // A correct option always gets the green row, even if it has an issue. The red
                    // verdict styling applies only to flagged wrong options, although the verdict
                    // text still shows the issue.
                    var rowCls = o.IsCorrect ? "cor" : (o.Issue is not null ? "iss-row" : "");
                    // The text is truncated to 90 characters before encoding, so an HTML entity is
                    // never cut in half. The bar width uses the selection percent directly as a
                    // CSS percentage. D and r_pb are coloured by DOptClass, and an option without
                    // r_pb uses the neutral style.
                    sb.Append("<tr").Append(rowCls.Length > 0 ? " class=\"" + rowCls + "\"" : "").Append('>')
                      .Append("<td class=\"lt\">").Append(E(o.Label)).Append(o.IsCorrect ? " ✓" : "").Append("</td>")
                      .Append("<td class=\"tx\">").Append(E(Truncate(o.Text, 90))).Append("</td>")
                      .Append("<td><div class=\"barw\"><span class=\"bar\"><span style=\"width:").Append(F1(o.Percent)).Append("%\"></span></span>")
                      .Append(o.Percent.ToString("0", Inv)).Append("%</div></td>")
                      .Append("<td>").Append(o.TopPercent.ToString("0", Inv)).Append("%</td>")
                      .Append("<td>").Append(o.BottomPercent.ToString("0", Inv)).Append("%</td>")
                      .Append("<td class=\"").Append(DOptClass(o.Discrimination, o.IsCorrect)).Append("\">").Append(Signed(o.Discrimination)).Append("</td>")
                      .Append("<td class=\"").Append(o.PointBiserial is { } pointBiserial ? DOptClass(pointBiserial, o.IsCorrect) : "dzero").Append("\">").Append(F2(o.PointBiserial)).Append("</td>")
                      .Append("<td class=\"ev\">").Append(E(OptionVerdict(o))).Append("</td></tr>");
                }
                sb.Append("</tbody></table>");
            }
            sb.Append("</div>");
        }
    }

    /// <summary>
    /// Order of precedence: a stored issue text, then "—" when r_pb is missing, then a verdict from
    /// r_pb. The key is good at r ≥ 0.2 and low below that. A distractor is good at r ≤ −0.05 and
    /// otherwise acceptable, so r = −0.03 on a wrong option reads acceptable.
    /// </summary>
    private static string OptionVerdict(ItemOptionDto o)
    {
        if (o.Issue is not null) return o.Issue;
        if (o.PointBiserial is not { } r) return "—";
        return o.IsCorrect ? (r >= 0.2 ? Loc.T("common.good") : Loc.T("common.low")) : (r <= -0.05 ? Loc.T("srv.good_distractor") : Loc.T("common.acceptable"));
    }

    // ---------------------------------------------------------------- ui helpers

    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// One optional decimal: 12.0 prints "12" and 12.34 prints "12.3". The charts use it for SVG
    /// coordinates.
    /// </summary>
    private static string F1(double v) => v.ToString("0.#", Inv);
    private static string F2(double v) => v.ToString("0.00", Inv);
    /// <summary>
    /// The nullable overloads print "—" for missing values, e.g. a null alpha in the tiles and
    /// tables.
    /// </summary>
    private static string F2(double? v) => v is { } x ? F2(x) : "—";
    private static string F3(double? v) => v is { } x ? x.ToString("0.000", Inv) : "—";
    /// <summary>
    /// Non-negative values get an explicit "+", e.g. +0.25 and +0.00, while negatives carry the
    /// format's own minus, e.g. −0.10.
    /// </summary>
    private static string Signed(double v) => (v >= 0 ? "+" : "") + F2(v);
    /// <summary>
    /// Cuts at n UTF-16 chars and adds an ellipsis; s must not be null.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length > n ? s[..n] + "…" : s;

    /// <summary>SVG path for a rect whose top corners are rounded (r ≤ 3) and bottom corners square
    /// — the histogram's "solid column" shape. Caller verifies h &gt; 0.</summary>
    private static string TopRoundedBar(double x, double y, double w, double h)
    {
        // The corner radius is the smallest of 3, half the width and the height, so short or
        // narrow columns never get corners bigger than themselves. A column 28.2 wide and 2 high
        // gets r = 2.
        double r = Math.Min(3, Math.Min(w / 2, h));
        // The path starts at the bottom-left, rises to r below the top, curves into the top edge,
        // runs across, curves down the right side and closes along the bottom. The Inv provider
        // makes the interpolated numbers use ".".
        return string.Create(Inv, $"M{x:0.#},{y + h:0.#}V{y + r:0.#}Q{x:0.#},{y:0.#} {x + r:0.#},{y:0.#}H{x + w - r:0.#}Q{x + w:0.#},{y:0.#} {x + w:0.#},{y + r:0.#}V{y + h:0.#}Z");
    }

    // Quality colours, matching the chip classes below:
    // 0 ok green · 1 info blue · 2 mute gray · 3 warn gold · 4 bad red.
    private static string QualityColor(ItemQuality q) => q switch
    {
        ItemQuality.Good => "#0CA30C",
        ItemQuality.Normal => "#2A78D6",
        ItemQuality.Neutral => "#90A4C4",
        ItemQuality.Review => "#FAB219",
        _ => Critical,
    };

    /// <summary>
    /// Uses the same buckets as QualityColor. The default arm covers Poor and any other value with
    /// the red "bad" chip.
    /// </summary>
    private static string QualityClass(ItemQuality q) => q switch
    {
        ItemQuality.Good => "ok",
        ItemQuality.Normal => "info",
        ItemQuality.Neutral => "mute",
        ItemQuality.Review => "warn",
        _ => "bad",
    };
    /// <summary>
    /// Moderate is green, Easy and Hard are blue, and every other band (the very easy and very hard
    /// extremes) is gold.
    /// </summary>
    private static string PClass(DifficultyBand b) => b switch { DifficultyBand.Moderate => "ok", DifficultyBand.Easy or DifficultyBand.Hard => "info", _ => "warn" };
    /// <summary>
    /// Excellent and Good are green, Reasonable is blue, Marginal is gold, and any remaining band,
    /// Negative included, is red.
    /// </summary>
    private static string RClass(DiscriminationBand b) => b switch { DiscriminationBand.Excellent or DiscriminationBand.Good => "ok", DiscriminationBand.Reasonable => "info", DiscriminationBand.Marginal => "warn", _ => "bad" };
    /// <summary>
    /// Four alpha levels with lower bounds at 0.80, 0.70 and 0.60; for example, 0.65 is "warn" and
    /// 0.59 is "bad".
    /// </summary>
    private static string AlphaClass(double a) => a >= 0.80 ? "ok" : a >= 0.70 ? "info" : a >= 0.60 ? "warn" : "bad";
    /// <summary>
    /// Values within 0.01 of zero are neutral grey. Otherwise the key should be positive and a
    /// distractor negative, so a distractor with d = −0.12 is green and a key with d = −0.12 is
    /// red.
    /// </summary>
    private static string DOptClass(double d, bool isCorrect) => Math.Abs(d) < 0.01 ? "dzero" : (isCorrect ? d > 0 : d < 0) ? "dpos" : "dneg";
}
