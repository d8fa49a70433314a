/*
 * Declares an immutable exam record compared by value.
 */
namespace PelbeTec.Server.App;

/// <summary>
/// OwnerUserId is 0 unless a caller supplies one.
/// </summary>
public sealed record ExamEntry(string Id, string Name, string DbPath, string Info, int OwnerUserId = 0);
