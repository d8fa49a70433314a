/*
 * Rounds a total exam score under a chosen rule and formats it with the decimal places that rule
 * implies. Apply does the rounding, DisplayDigits picks the digit count and Format prints with
 * invariant culture, so the output is the same under any locale. The int overloads cast raw rule
 * codes to the enum.
 */
using System;
using System.Globalization;

namespace PelbeTec.Shared.Exam;

/// <summary>
/// 全卷總分進位（scoreRounding+scoreDigit 語意）。
///
/// 正值直覺：floor 再依餘數區間判定 — Round25：<0.125→0、<0.375→.25、<0.625→.5、<0.875→.75；
/// Round50：<0.25→0、<0.75→.5。其餘規則小數位依 scoreDigit（0–5）四捨五入。
/// </summary>
public static class ScoreRounding
{
    public static double Apply(double score, ScoreRoundingRule rule, int digit)
    {
        score += 1e-11; // IEEE 尾差修正: 0.1+0.2 之類不被誤判捨去
        switch (rule)
        {
            case ScoreRoundingRule.Round25:
            {
                // Splits the score into its whole part and remainder, e.g. 47.3 gives f=47 and
                // r≈0.3, so it returns 47.25.
                double f = Math.Floor(score), r = score - f;
                // Because of the added offset, an exact boundary rounds up: 3.125 returns 3.25.
                if (r < 0.125) return f;
                if (r < 0.375) return f + 0.25;
                if (r < 0.625) return f + 0.5;
                if (r < 0.875) return f + 0.75;
                return f + 1;
            }
            case ScoreRoundingRule.Round50:
            {
                double f = Math.Floor(score), r = score - f;
                if (r < 0.25) return f;
                if (r < 0.75) return f + 0.5;
                return f + 1;
            }
            default:
                // AwayFromZero makes 2.5 become 3, not 2 as banker's rounding would give.
                return Math.Round(score, Math.Clamp(digit, 0, 5), MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Any int that matches no named rule takes the default digit-based branch.
    /// </summary>
    public static double Apply(double score, int rule, int digit) => Apply(score, (ScoreRoundingRule)rule, digit);

    /// <summary>該規則顯示成績時應有的小數位數（Round25→2、Round50→1、其他→digit 0–5）。</summary>
    public static int DisplayDigits(ScoreRoundingRule rule, int digit) => rule switch
    {
        ScoreRoundingRule.Round25 => 2,
        ScoreRoundingRule.Round50 => 1,
        _ => Math.Clamp(digit, 0, 5),
    };

    public static int DisplayDigits(int rule, int digit) => DisplayDigits((ScoreRoundingRule)rule, digit);

    /// <summary>成績顯示格式化 — 用該規則應有的小數位 F 格式（如 47.25 / 48 / 95.5），
    /// 避免顯示時又砍小數把進位值刮掉。</summary>
    public static string Format(double score, int displayDigits)
        => score.ToString("F" + Math.Clamp(displayDigits, 0, 5), CultureInfo.InvariantCulture);

    public static string Format(double score, ScoreRoundingRule rule, int digit)
        => Format(score, DisplayDigits(rule, digit));
}
