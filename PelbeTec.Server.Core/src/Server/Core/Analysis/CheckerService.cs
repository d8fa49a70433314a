using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Scoring;

namespace PelbeTec.Server.Core.Analysis;

/// <summary>Whether an answer is fully right, for the per-part student analysis.</summary>
public static class CheckerService
{
    /// <summary>True when every graded part of the answer is right; ungraded questions are never correct.</summary>
    public static bool Correct(QuestionRecord q, string? answer)
    {
        var (right, of) = ScoringService.Count(q, answer);
        return of > 0 && right == of;
    }
}
