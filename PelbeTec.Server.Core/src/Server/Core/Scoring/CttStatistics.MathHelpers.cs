/*
 * Private numeric helpers for CttStatistics: plain summation and the logarithm of the gamma
 * function.
 */
namespace PelbeTec.Server.Core.Scoring;

public static partial class CttStatistics
{
    /// <summary>
    /// Adds left to right and returns 0 for an empty array.
    /// </summary>
    private static double Sum(double[] xs)
    {
        double s = 0;
        foreach (var x in xs) s += x;
        return s;
    }

    /// <summary>ln Γ(x) for x &gt; 0 (Lanczos approximation, g = 7).</summary>
    private static double LogGamma(double x)
    {
        // Below 0.5 it uses the reflection formula Γ(x)Γ(1−x) = π/sin(πx). This recurses once with
        // 1−x, which is at least 0.5.
        if (x < 0.5) return Math.Log(Math.PI / Math.Sin(Math.PI * x)) - LogGamma(1 - x);
        double[] c = [0.99999999999980993, 676.5203681218851, -1259.1392167224028, 771.32342877765313,
                      -176.61502916214059, 12.507343278686905, -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7];
        // Shifting by one makes t equal (x − 1) + g + 0.5, with g = 7.
        x -= 1;
        double a = c[0], t = x + 7.5;
        for (int i = 1; i < 9; i++) a += c[i] / (x + i);
        return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(a);
    }
}
