namespace PelbeTec.Shared.Exam;

// ===== Cây câu trả lời hiển thị (cho màn xem kết quả) =====

/// <summary>
/// Một câu hiển thị trong màn xem kết quả, có thể chứa các câu con.
/// </summary>
public sealed record ResultQuestionDto(
    int Number, QuestionType Type, string Html,
    string YourAnswer, string CorrectAnswer,
    double Score, double MaxScore, bool IsCorrect, bool Graded,
    IReadOnlyList<ResultQuestionDto>? Children = null);

/// <summary>
/// Per-part totals on the result screen, such as 7 of 10 correct and 3.5 of 5 points.
/// </summary>
public sealed record PartScoreDto(string Name, int CorrectCount, int QuestionCount,
    double EarnedScore, double MaxScore);
