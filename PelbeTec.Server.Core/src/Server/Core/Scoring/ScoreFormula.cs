using PelbeTec.Server.Core.Content;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core.Scoring;

/// <summary>Turns raw points into the subject's score: scaled to its maximum and rounded by its rule.</summary>
public static class ScoreFormula
{
    public static double Percent(double raw, double rawMax) => rawMax > 0 ? raw * 100 / rawMax : 0;

    /// <summary>Raw points scaled to the subject's maximum score (or left on the raw scale when it has
    /// none), rounded by the subject's rounding rule.</summary>
    public static double Converted(double raw, double rawMax, SubjectRecord subject)
    {
        if (rawMax <= 0) return 0;
        var scale = subject.MaxScore > 0 ? subject.MaxScore : rawMax;
        return ScoreRounding.Apply(raw / rawMax * scale, subject.RoundRule, subject.RoundDigit);
    }

    public static (double Converted, bool Passed, double Percent) Evaluate(double raw, double rawMax, SubjectRecord subject)
    {
        var converted = Converted(raw, rawMax, subject);
        return (converted, converted >= subject.PassScore, Percent(raw, rawMax));
    }

    /// <summary>The score less a penalty in percent (0–100), rounded by the subject's rule.</summary>
    public static double ApplyPenalty(double score, int penalty, SubjectRecord subject)
        => ScoreRounding.Apply(score * (100 - Math.Clamp(penalty, 0, 100)) / 100.0, subject.RoundRule, subject.RoundDigit);

    /// <summary>As above when both a score and the subject exist; otherwise the score (or null) unchanged.</summary>
    public static double? ApplyPenalty(double? score, int penalty, SubjectRecord? subject)
        => score is double s && subject is not null ? ApplyPenalty(s, penalty, subject) : score;
}
