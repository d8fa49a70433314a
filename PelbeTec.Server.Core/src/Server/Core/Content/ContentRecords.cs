using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core.Content;

/// <summary>One question row of exam.db (<c>question</c>) with its answer options.</summary>
public sealed class QuestionRecord
{
    public required int Id { get; init; }
    public required QuestionType Type { get; init; }
    public string Html { get; init; } = "";
    public double Score { get; init; }
    public int AllowedChoices { get; init; }
    public int? ParentId { get; init; }
    public string? Code { get; init; }
    public int DisplayType { get; init; }
    public int ChildCols { get; init; }
    public string? Group { get; init; }
    public string? Note { get; init; }
    public bool MixChildren { get; init; }
    /// <summary>For a question of a test version, the question of the test it was copied from.</summary>
    public int? SourceQuestionId { get; init; }
    public List<AnswerRecord> Answers { get; } = new();
}

/// <summary>One answer option (<c>answer</c> row) of a question.</summary>
public sealed class AnswerRecord
{
    public required int Id { get; init; }
    public string Html { get; init; } = "";
    public int DisplayIndex { get; init; }
    public bool IsCorrected { get; init; }
    public bool IsFixed { get; init; }
    public double Score { get; init; }
    public string? Note { get; init; }
    /// <summary>For an option of a test version, the option it was copied from.</summary>
    public int? SourceAnswerId { get; init; }
}

/// <summary>A test (paper code) and its top-level questions in display order.</summary>
public sealed record TestPaper(int TestId, IReadOnlyList<int> QuestionIds);

/// <summary>A part (<c>test_part</c>) of a root test.</summary>
public sealed record TestPartRecord(int DisplayIndex, string? GroupKey, string? Html, string? Score, double Duration,
                                    int QuestionType, int LayoutCols, bool FixedOrder);

/// <summary>Timing of a root test: 0 none, 1 per part, 2 per question.</summary>
public sealed record TestTimingInfo(int Scope, string? PartTimes, int QuestionSec)
{
    public static TestTimingInfo None { get; } = new(0, null, 0);
}

public sealed record CatalogContentStats(int Subjects, int Tests, int Questions, int Answers, long HtmlChars);
