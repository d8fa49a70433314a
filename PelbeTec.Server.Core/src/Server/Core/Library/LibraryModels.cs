/*
 * Plain records the library hands out: a room with its seat grid and layout, a student, and a
 * test's summary line.
 */
namespace PelbeTec.Server.Core.Library;

public sealed record LibRoom(int Id, string Name, int Capacity, int Rows, int Cols, string? Layout);

public sealed record LibStudent(int Id, string Code, string FullName, string? Group, string? Birthday, string? Gender);

/// <summary>A test in the library list.</summary>
public sealed record LibTestInfo(int Id, string Name, string? SubjectLabel, int QuestionCount, double MaxScore, DateTime CreatedUtc);
