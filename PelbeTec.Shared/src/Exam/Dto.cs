/*
 * Immutable records carry the outcome of a student lookup and of a login. In LoginResult, Student
 * is nullable and may be absent.
 */
namespace PelbeTec.Shared.Exam;

public sealed record StudentLookupResult(bool Ok, string Message, string Code, string FullName, int SubjectCount);
public sealed record StudentInfoDto(int StudentId, string Code, string FullName);
public sealed record LoginResult(bool Ok, string Message, StudentInfoDto? Student);
