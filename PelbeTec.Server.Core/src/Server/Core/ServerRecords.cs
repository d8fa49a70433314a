using PelbeTec.Server.Core.Content;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core;

/// <summary>Outcome of seating one subject.</summary>
public sealed record ArrangeResult(int Placed, int Rooms, int Codes, int Clashes, string Message);

/// <summary>A candidate who asked to leave the exam early.</summary>
public sealed record ExamExitRequest(long CandidateId, string Sbd, string FullName, bool Online);

/// <summary>A candidate who asked to continue on another machine.</summary>
public sealed record ExamSwitchRequest(long CandidateId, string Sbd, string FullName, string FromMachine, string ToMachine);

/// <summary>Outcome of importing an offline submission file.</summary>
public sealed record OfflineImportResult(bool Ok, string Message, string Sbd, string FullName, string Score,
    int Answers, int Applied, int Stale, int Answered, int Total);

/// <summary>One answer option as the proctor's candidate detail shows it.</summary>
public sealed record CandidateDetailOption(string Label, string Html, bool IsCorrect, bool Chosen);

/// <summary>One row of a candidate's graded paper: a part header (with <paramref name="Range"/>) or a leaf question.</summary>
public sealed record CandidateDetailItem(int No, string Html, string? Answer, string? Correct, double Earned, double Max,
    bool IsCorrect, bool AutoScored, string? Range, bool IsFile, bool Limit, int QuestionId,
    IReadOnlyList<string>? Files, QuestionType? Type = null, IReadOnlyList<CandidateDetailOption>? Options = null, int ChildCols = 0);

/// <summary>State of the detail walk over a candidate's question tree.</summary>
public struct DetailWalk
{
    public CandidateRecord c;
    public IReadOnlyDictionary<int, string> answers;
    public int leafCount, answered;
    public double total, max;
    public List<CandidateDetailItem> items;
}

/// <summary>State of the answer-sheet walk.</summary>
public struct SheetWalk
{
    public IReadOnlyDictionary<int, string> answers;
    public int leafCount, answered;
    public double total, max;
    public List<AnswerSheetRowDto> rows;
}

/// <summary>Leaf question id → its number in the paper.</summary>
public struct LeafNumbering
{
    public Dictionary<int, int> numberOf;
    public int n;
}

/// <summary>One saved answer of a candidate: when, which question (its number in the paper), what, in which attempt.</summary>
public sealed record AnswerTimelineEntry(DateTime LoggedUtc, int Number, string Answer, int Attempt);
