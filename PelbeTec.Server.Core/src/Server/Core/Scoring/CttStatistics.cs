/*
 * Computes classical item statistics from score data and turns them into localized verdicts.
 * Reliability derives Cronbach's alpha and alpha-if-deleted from per-examinee rows through the
 * sample Variance. Pearson and CorrelationTTest give a correlation and its one-tailed p through a
 * continued-fraction incomplete beta. Difficulty, Discrimination and Quality classify a proportion
 * p and a correlation r against fixed thresholds, and the Text, ItemIssues, OptionIssue,
 * AlphaGainIssue and Recommendation methods turn such results into Loc strings. Every method is
 * static and keeps no state, so they can be called in any order.
 */
using System.Globalization;
using PelbeTec.Shared;

namespace PelbeTec.Server.Core.Scoring;

// Classical test theory item analysis. Pure math — unit-testable without a database.
public static partial class CttStatistics
{
    // Sample size considered reliable for standalone decisions.
    public const int MinSampleForSelection = 30;

    // Cronbach's alpha plus per-item alpha-if-deleted, in one pass. Rows are per-examinee item
    // scores (0/1, or fractional under fine-grained rubrics).
    public static ReliabilityResult Reliability(IReadOnlyList<double[]> rows, int itemCount)
    {
        int n = rows.Count;
        int k = itemCount;
        // Each examinee's total score; below, columns 0..itemCount-1 are read from every row, so
        // each row must hold at least itemCount entries.
        var total = new double[n];
        for (int i = 0; i < n; i++) total[i] = Sum(rows[i]);

        // Guards the empty case, since Enumerable.Average throws on an empty sequence.
        double mean = n > 0 ? total.Average() : 0;
        double totalVar = Variance(total);
        var deleted = new double?[k];

        // Alpha is undefined with fewer than two examinees or items; deleted stays all null, and
        // with n < 2 the reported SD is 0 because Variance returns 0.
        if (n < 2 || k < 2) return new ReliabilityResult(null, deleted, mean, Math.Sqrt(totalVar));

        var itemVar = new double[k];
        var col = new double[n];
        for (int j = 0; j < k; j++)
        {
            // col is reused for every item and overwritten with column j.
            for (int i = 0; i < n; i++) col[i] = rows[i][j];
            itemVar[j] = Variance(col);
        }
        double sumItemVar = itemVar.Sum();
        // k/(k-1)·(1 − Σ item var / total var); e.g. k=2, item variances 0.25 and 0.25, total
        // variance 0.8 gives 2·(1 − 0.5/0.8) = 0.75.
        double? alpha = Alpha(k, sumItemVar, totalVar);

        // Deleting an item must still leave two items for alpha, so with k = 2 every
        // alpha-if-deleted stays null.
        if (k >= 3)
        {
            var rest = new double[n];
            for (int j = 0; j < k; j++)
            {
                // Rest score without item j; the remaining items' variance sum is taken as
                // sumItemVar − itemVar[j] instead of being recomputed.
                for (int i = 0; i < n; i++) rest[i] = total[i] - rows[i][j];
                deleted[j] = Alpha(k - 1, sumItemVar - itemVar[j], Variance(rest));
            }
        }

        return new ReliabilityResult(alpha, deleted, mean, Math.Sqrt(totalVar));
    }

    // Null when the total variance is degenerate.
    private static double? Alpha(int k, double sumItemVar, double totalVar) =>
        totalVar > 1e-12 ? (k / (k - 1.0)) * (1.0 - sumItemVar / totalVar) : null;

    public static double Variance(IReadOnlyList<double> xs)
    {
        int n = xs.Count;
        // Sample variance with n−1 denominator, so one value gives 0; e.g. {0,1,1}: mean 2/3,
        // squared deviations sum 2/3, divided by 2 gives 1/3.
        if (n < 2) return 0;
        double m = xs.Average();
        double ss = 0;
        foreach (var x in xs) ss += (x - m) * (x - m);
        return ss / (n - 1);
    }

    public static double? Pearson(IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        int n = x.Count;
        // Fewer than three pairs or mismatched lengths give null.
        if (n < 3 || y.Count != n) return null;
        double mx = x.Average(), my = y.Average();
        double sxy = 0, sxx = 0, syy = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = x[i] - mx, dy = y[i] - my;
            sxy += dx * dy;
            sxx += dx * dx;
            syy += dy * dy;
        }
        // A near-constant series (sum of squared deviations below 1e-12) has no defined
        // correlation and yields null.
        return !(sxx < 1e-12) && !(syy < 1e-12) ? sxy / Math.Sqrt(sxx * syy) : null;
    }

    /// <summary>t = r·√(n−2)/√(1−r²) with its one-tailed p.</summary>
    public static (double t, double p)? CorrelationTTest(double r, int n)
    {
        if (n < 3) return null;
        int df = n - 2;
        // 1−r² is floored at 1e-12 so r = ±1 gives a large finite t; e.g. r=0.5, n=27: df=25, t =
        // 0.5·√(25/0.75) ≈ 2.887.
        double t = r * Math.Sqrt(df / Math.Max(1e-12, 1 - r * r));
        // The regularized incomplete beta at df/(df+t²) is the two-tailed Student t probability,
        // halved for one tail; t enters squared, so r and −r get the same p.
        double p = 0.5 * IncompleteBeta(df / 2.0, 0.5, df / (df + t * t));
        return (t, p);
    }

    private static double IncompleteBeta(double a, double b, double x)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        // Prefactor x^a(1−x)^b / B(a,b), built from log-gamma terms in log space to avoid
        // overflow.
        double bt = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b)
            + a * Math.Log(x) + b * Math.Log(1 - x));
        // The continued fraction converges fast only for x below (a+1)/(a+b+2); above it the
        // symmetry I_x(a,b) = 1 − I_{1−x}(b,a) is used.
        return x < (a + 1) / (a + b + 2)
            ? bt * BetaContinuedFraction(a, b, x) / a
            : 1 - bt * BetaContinuedFraction(b, a, 1 - x) / b;
    }

    private static double BetaContinuedFraction(double a, double b, double x)
    {
        // Modified Lentz evaluation; fpmin replaces near-zero denominators to avoid division by
        // zero.
        const double eps = 1e-14, fpmin = 1e-300;
        double qab = a + b, qap = a + 1, qam = a - 1;
        double c = 1, d = 1 - qab * x / qap;
        d = 1 / (Math.Abs(d) < fpmin ? fpmin : d);
        double h = d;
        for (int m = 1; m <= 300; m++)
        {
            int m2 = 2 * m;
            // Even-step coefficient of the fraction; the odd-step one follows below.
            double aa = m * (b - m) * x / ((qam + m2) * (a + m2));
            d = 1 + aa * d; d = 1 / (Math.Abs(d) < fpmin ? fpmin : d);
            c = 1 + aa / c; if (Math.Abs(c) < fpmin) c = fpmin;
            h *= d * c;
            aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
            d = 1 + aa * d; d = 1 / (Math.Abs(d) < fpmin ? fpmin : d);
            c = 1 + aa / c; if (Math.Abs(c) < fpmin) c = fpmin;
            double delta = d * c;
            h *= delta;
            // Stops once an update changes h by less than 1e-14; after 300 steps the current h is
            // returned as is.
            if (Math.Abs(delta - 1) < eps) break;
        }
        return h;
    }

    /// <summary>
    /// p is the proportion correct, so higher means easier; boundaries: exactly 0.9 is Easy, 0.7
    /// and 0.3 Medium, 0.1 Hard.
    /// </summary>
    public static DifficultyBand Difficulty(double p) => p > 0.9 ? DifficultyBand.VeryEasy
        : p > 0.7 ? DifficultyBand.Easy
        : p >= 0.3 ? DifficultyBand.Medium
        : p >= 0.1 ? DifficultyBand.Hard
        : DifficultyBand.VeryHard;

    /// <summary>
    /// Each band includes its lower bound, so r = 0.3 is Good.
    /// </summary>
    public static DiscriminationBand Discrimination(double r) => r < 0 ? DiscriminationBand.Negative
        : r < 0.1 ? DiscriminationBand.VeryLow
        : r < 0.2 ? DiscriminationBand.Low
        : r < 0.3 ? DiscriminationBand.Moderate
        : r < 0.4 ? DiscriminationBand.Good
        : DiscriminationBand.VeryGood;

    // Poor requires weak discrimination; extreme difficulty alone only flags the item for review
    // (an easy item can still discriminate well).
    public static ItemQuality Quality(double p, double r)
    {
        // E.g. p=0.97, r=0.35 is extreme but discriminates, so Review; p=0.85, r=0.35 misses
        // Excellent's 0.8 cap and lands on Good.
        bool extreme = p > 0.95 || p < 0.05;
        if (r < 0 || (r < 0.1 && extreme)) return ItemQuality.Poor;
        if (r < 0.1 || extreme) return ItemQuality.Review;
        if (r >= 0.3 && p >= 0.2 && p <= 0.8) return ItemQuality.Excellent;
        if (r >= 0.2 && p >= 0.1 && p <= 0.9) return ItemQuality.Good;
        return ItemQuality.Acceptable;
    }

    public static IReadOnlyList<string> ItemIssues(double p, double r)
    {
        var issues = new List<string>();
        // Same thresholds as Quality; at most one discrimination and one difficulty message, and
        // the list may be empty.
        if (r < 0) issues.Add(Loc.T("core.negative_discrimination_strong_candidate"));
        else if (r < 0.1) issues.Add(Loc.T("core.discrimination_too_low_the_question_does"));
        if (p > 0.95) issues.Add(Loc.T("core.question_too_easy_almost_every_candidate"));
        else if (p < 0.05) issues.Add(Loc.T("core.question_too_hard_almost_no_candidate"));
        return issues;
    }

    // Message stating that removing this question raises alpha.
    public static string AlphaGainIssue(double alpha, double alphaIfDeleted) =>
        Loc.F("core.removing_this_question_raises_from_to",
            alpha.ToString("0.000", Inv),
            alphaIfDeleted.ToString("0.000", Inv));

    // Distractor health: the correct answer must not correlate negatively, and a distractor almost
    // nobody picks is dead weight unless the sample is too small to tell.
    public static string? OptionIssue(bool isCorrect, double selectPercent, double? r, int examinees)
    {
        if (isCorrect)
            return r is < 0 ? Loc.T("core.the_correct_answer_has_a_negative") : null;
        // Below the minimum sample the rarely-chosen check is skipped.
        if (examinees >= MinSampleForSelection && selectPercent < 5)
            return Loc.T("core.few_candidates_chose_it_5_the");
        // A null r fails the lifted comparison, so r.Value is read only when r has a value.
        if (r > 0.05) return Loc.F("core.positive_correlation_strong_candidates_c", r.Value.ToString("0.00", Inv));
        return null;
    }

    // Action line for the alerts tab. Revision always wins over optimization.
    public static string Recommendation(ItemQuality q, bool hasOptionIssue) => q switch
    {
        ItemQuality.Excellent or ItemQuality.Good => hasOptionIssue ? Loc.T("core.keep_improve_the_distractors") : Loc.T("core.keep_as_is"),
        ItemQuality.Acceptable => hasOptionIssue ? Loc.T("core.improve_the_distractors") : Loc.T("core.could_be_improved"),
        ItemQuality.Review => Loc.T("core.needs_revision"),
        _ => Loc.T("core.remove_or_rewrite"),
    };

    public static string Text(DifficultyBand b) => b switch
    {
        DifficultyBand.VeryEasy => Loc.T("core.very_easy"),
        DifficultyBand.Easy => Loc.T("core.easy"),
        DifficultyBand.Medium => Loc.T("core.medium"),
        DifficultyBand.Hard => Loc.T("core.hard"),
        _ => Loc.T("core.very_hard"),
    };

    public static string Text(DiscriminationBand b) => b switch
    {
        DiscriminationBand.Negative => Loc.T("core.negative"),
        DiscriminationBand.VeryLow => Loc.T("core.very_low"),
        DiscriminationBand.Low => Loc.T("common.low"),
        DiscriminationBand.Moderate => Loc.T("core.medium"),
        DiscriminationBand.Good => Loc.T("common.good"),
        _ => Loc.T("core.very_good"),
    };

    public static string Text(ItemQuality q) => q switch
    {
        ItemQuality.Excellent => Loc.T("core.excellent"),
        ItemQuality.Good => Loc.T("common.good"),
        ItemQuality.Acceptable => Loc.T("common.acceptable"),
        ItemQuality.Review => Loc.T("core.review"),
        _ => Loc.T("core.poor"),
    };

    /// <summary>
    /// Lower-inclusive thresholds; e.g. 0.79 reads as acceptable.
    /// </summary>
    public static string ReliabilityText(double alpha) => alpha >= 0.9 ? Loc.T("core.excellent")
        : alpha >= 0.8 ? Loc.T("common.good")
        : alpha >= 0.7 ? Loc.T("core.acceptable")
        : alpha >= 0.6 ? Loc.T("core.problematic")
        : Loc.T("common.failed");

    /// <summary>
    /// Keeps '.' as the decimal separator in messages whatever the server culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
