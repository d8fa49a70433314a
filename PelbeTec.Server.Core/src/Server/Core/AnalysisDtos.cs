/*
 * Records that carry a subject's item analysis, per-student part results and printable answer
 * sheets between the scoring code and reports. They hold values only and compute nothing. The
 * reliability figures (alpha, KR-20, SEM), point-biserials and item bands are nullable, so a
 * report must handle them being absent.
 */
using PelbeTec.Server.Core.Scoring;

namespace PelbeTec.Server.Core;

/// <summary>Item analysis of one subject's finished papers (classical test theory).</summary>
public sealed record ExamAnalysisDto(string SubjectTitle, int FinishedCount, int QuestionCount, double AvgScore,
    IReadOnlyList<ItemAnalysisDto> Items, int ReliabilityItemCount, double? CronbachAlpha, double? Kr20, double? Sem,
    double RawMean, double RawSd, double ScoreScale, IReadOnlyList<double> Scores);

/// <summary>
/// One question's statistics. Options holds the per-choice breakdown, and Issues and Recommendation
/// carry text for the report.
/// </summary>
public sealed record ItemAnalysisDto(int Number, string? Code, string Html, string TypeText, double Score,
    int Examinees, int Answered, int Correct, double PValue, double Discrimination, double AvgChanges, bool Scored,
    double? PointBiserial, double? AlphaIfDeleted, DifficultyBand? DifficultyBand, DiscriminationBand? DiscriminationBand,
    ItemQuality? Quality, string Recommendation, IReadOnlyList<string> Issues, bool IsSpecial, IReadOnlyList<ItemOptionDto> Options);

/// <summary>
/// One answer choice: how many picked it, their share, and its top-group versus bottom-group
/// percentages.
/// </summary>
public sealed record ItemOptionDto(string Label, string Text, int Count, double Percent, bool IsCorrect, double TopPercent,
    double BottomPercent, double Discrimination, double? PointBiserial, string? Issue);

/// <summary>Per-candidate results by part of the test.</summary>
public sealed record StudentAnalysisDto(string SubjectTitle, int FinishedCount, IReadOnlyList<string> PartNames,
    IReadOnlyDictionary<string, double> CohortPercent, IReadOnlyList<StudentAnalysisRow> Students);

/// <summary>
/// One candidate. Score and DurationSec are nullable, and Parts gives right/total per part of the
/// test.
/// </summary>
public sealed record StudentAnalysisRow(string Sbd, string FullName, double? Score, IReadOnlyList<StudentPartDto> Parts,
    string StrongPart, string WeakPart, int TotalChanges, int Blank, int? DurationSec);

public sealed record StudentPartDto(string Part, int Correct, int Total, double Percent);

/// <summary>One candidate's answer sheet for printing.</summary>
public sealed record AnswerSheetDto(long Id, string Sbd, string FullName, string Code, string? Birthday, string SubjectTitle,
    string? RoomName, string? SlotName, string? SeatNo, string TestName, string TestCode, string Status, double? Score,
    double? FinalScore, double MaxScore, int Answered, int Total, int ScoreDigits, int Penalty, DateTime? FinishedUtc,
    IReadOnlyList<AnswerSheetRowDto> Rows);

/// <summary>
/// One question line on the sheet, with its awarded and maximum score and flags for graded,
/// answered and correct.
/// </summary>
public sealed record AnswerSheetRowDto(string Label, string Answer, double Score, double MaxScore, bool IsCorrect, bool Graded, bool Answered);
