/*
 * Plain data records passed between persistence, import and exam packaging. Only ImportResult
 * carries behaviour: a combined count and a localised summary. PackageData gathers the Pkg lists
 * of one package, and its members refer to each other by id: tests list question ids, questions
 * may name a parent question, candidates name a subject, test, room, student and slot.
 */
using PelbeTec.Shared;

namespace PelbeTec.Server.Core.Persistence;

/// <summary>
/// A row of the answer log. Unlike AnswerRow, it has its own Id and the attempt in which the answer
/// was saved.
/// </summary>
public sealed record AnswerLogRow(long Id, long CandidateId, int QuestionId, string AnswersText, long ClientSeq, int Attempt, DateTime LoggedUtc);

/// <summary>A stored answer (<c>candidate_answer</c> row).</summary>
public sealed record AnswerRow(long CandidateId, int QuestionId, string AnswersText, long ClientSeq);

/// <summary>
/// One student's score and status in one subject. Score is null when none is recorded.
/// </summary>
public sealed record MatrixRow(string StudentCode, string StudentName, int SubjectId, string Title, double? Score, string Status);

public sealed record StudentStatRow(int StudentId, string Code, string FullName, int SubjectCount, bool HasPassword, string? Birthday);

/// <summary>A candidate to import into a subject; <paramref name="Note"/> has no column and is not stored.</summary>
public sealed record NewCandidate(string Sbd, string FullName, int SubjectId, int TestId, int? ExtraMin = null, int? ExtraSec = null, string? Note = null);

/// <summary>A row of the Excel student import.</summary>
public sealed record ImportStudentRow(string Code, string Name, string? Group, string? Birthday, string? Gender, int? RoomId, int? SlotId, string? Sbd);

/// <summary>
/// Counts from one import run.
/// </summary>
public sealed record ImportResult(int Added, int Updated, int Skipped, int Errors)
{
    /// <summary>
    /// Counts only the rows that changed data. For example, 3 added, 2 updated and 1 skipped give
    /// 5.
    /// </summary>
    public int Affected => Added + Updated;
    /// <summary>
    /// Passes the four counts in the order Added, Updated, Skipped, Errors to the localised format.
    /// </summary>
    public string Summary() => Loc.F("core.import_summary", Added, Updated, Skipped, Errors);
}

/// <summary>The JSON snapshot inside an exam package (<see cref="Packaging.ExamPackage"/>).</summary>
public sealed record PackageData(string ExamName, List<PkgSubject> Subjects, List<PkgRoom> Rooms, List<PkgTest> Tests,
    List<PkgQuestion> Questions, List<PkgCandidate> Candidates, List<PkgStudent> Students);

/// <summary>
/// The schedule and latest-join times are carried as strings, not as DateTime values.
/// </summary>
public sealed record PkgSubject(int Id, string Title, byte TimeMode, int DurationSec, string? SchedStart, string? SchedEnd,
    string Status, int ExtraSeconds, string? LatestJoin);

public sealed record PkgRoom(int Id, string Name, int Capacity, string? Password);

public sealed record PkgTest(int Id, List<int> QuestionIds);

/// <summary>
/// ParentId, when set, names another question in the same package.
/// </summary>
public sealed record PkgQuestion(int Id, byte Type, string Html, double Score, int Allowed, int? ParentId, List<PkgAnswer> Answers);

public sealed record PkgAnswer(int Id, string Html, int DisplayIndex, bool IsCorrected, bool IsFixed);

/// <summary>
/// RoomId, StudentId and SlotId are optional, so a candidate can be packaged without a room,
/// student or slot.
/// </summary>
public sealed record PkgCandidate(long Id, string Sbd, string FullName, int SubjectId, int TestId, int? RoomId, int? StudentId, int? SlotId);

public sealed record PkgStudent(int Id, string Code, string FullName, string? Password, string? Birthday, string? Gender);
