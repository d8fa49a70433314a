using LiteDB;

namespace PelbeTec.Client.Core;

/// <summary>
/// Crash-resume cache for an answer. One row per (candidate, question).
/// </summary>
public sealed class LocalAnswer
{
    /// <summary>
    /// Id is the composite key, e.g. candidate 42 and question 7 give "42:7", so one row exists per
    /// pair.
    /// </summary>
    [BsonId] public string Id { get; set; } = "";              // = $"{candidateId}:{questionId}"
    public long CandidateId { get; set; }
    public int QuestionId { get; set; }
    public string? AnswersText { get; set; }
    /// <summary>
    /// Writes with a lower seq than this are dropped by the store.
    /// </summary>
    public long ClientSeq { get; set; }                         // last seq assigned by UI
    /// <summary>
    /// Reset to false on every local write; set true only when the server ack matches ClientSeq.
    /// </summary>
    public bool Synced { get; set; }                            // mirrors server ack
}

/// <summary>Per-candidate metadata persisted next to answers so a relaunch knows attempt.</summary>
public sealed class LocalSessionMeta
{
    [BsonId] public long CandidateId { get; set; }
    public int Attempt { get; set; }
}
