namespace PelbeTec.Shared.Exam;

/// <summary>Outcome of submitting an exam: the total and maximum score, plus the raw score,
/// raw maximum and percentage.</summary>
public sealed record SubmitExamResult(
    bool Ok,
    double TotalScore,
    double MaxScore,
    double RawScore = 0,
    double RawMax = 0,
    double Percent = 0);
