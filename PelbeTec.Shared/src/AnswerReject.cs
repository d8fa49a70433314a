namespace PelbeTec.Shared;

/// <summary>
/// Machine-readable reasons a per-question answer can be refused, so the client can tell
/// "exam closed" apart from "session expired".
/// </summary>
public static class AnswerReject
{
    /// <summary>
    /// These are const, so they are compiled into callers; change a value only with client and
    /// server rebuilt together.
    /// </summary>
    public const string NoSession = "no-session";
    public const string Closed = "closed";
    public const string Expired = "expired";
}
