/*
 * Appends the report's first section as HTML to the shared builder. It holds a score histogram, an
 * item map over all items, and three band charts. Each band chart passes labels, counts and
 * colours, with the scored total, to AppendBands.
 */
using System.Text;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Reports;

public static partial class AnalysisReport
{
    /// <summary>Section 1: score histogram, item map (difficulty × discrimination), and the
    /// difficulty, discrimination and quality bands of the scored questions.</summary>
    private static void AppendCharts(StringBuilder sb, ExamAnalysisDto d)
    {
        // Items without a Quality are left out of every band count and its total, while the item
        // map still gets all of d.Items.
        var scored = d.Items.Where(i => i.Quality is not null).ToList();
        sb.Append("<h2 class=\"sec\">1. ").Append(Loc.T("srv.score_distribution")).Append("</h2><div class=\"charts\">");
        sb.Append("<div class=\"chart\"><div class=\"ct\">").Append(Loc.T("srv.score_distribution")).Append("</div>");
        AppendHistogram(sb, d);
        sb.Append("</div><div class=\"chart\"><div class=\"ct\">").Append(Loc.T("srv.difficulty_p_proportion_correct")).Append("</div>");
        // Distinct drops enum names sharing a value, so each band shows once; Moderate difficulty
        // is green, the rest blue.
        AppendBands(sb, Enum.GetValues<DifficultyBand>().Distinct().Select(b =>
            (CttStatistics.Text(b), scored.Count(i => i.DifficultyBand == b), b == DifficultyBand.Moderate ? "#0CA30C" : "#2A78D6")), scored.Count);
        sb.Append("</div><div class=\"chart wide\">");
        AppendItemMap(sb, d.Items);
        sb.Append("</div><div class=\"chart\"><div class=\"ct\">r<sub>pb</sub></div>");
        // Reversed so the highest discrimination band comes first; Good and above are green,
        // Moderate blue, Low amber, anything lower Critical.
        AppendBands(sb, Enum.GetValues<DiscriminationBand>().Distinct().Reverse().Select(b =>
            (CttStatistics.Text(b), scored.Count(i => i.DiscriminationBand == b), b >= DiscriminationBand.Good ? "#0CA30C" : b >= DiscriminationBand.Moderate ? "#2A78D6" : b == DiscriminationBand.Low ? "#FAB219" : Critical)), scored.Count);
        sb.Append("</div><div class=\"chart\"><div class=\"ct\">").Append(Loc.T("core.xl_quality")).Append("</div>");
        AppendBands(sb, Enum.GetValues<ItemQuality>().Distinct().Select(q =>
            (CttStatistics.Text(q), scored.Count(i => i.Quality == q), QualityColor(q))), scored.Count);
        sb.Append("</div></div>");
    }
}
