using System;

namespace PelbeTec.Shared;

/// <summary>
/// Ticks travel as a long rather than a DateTime, so serialization cannot apply a Kind or time-zone
/// conversion.
/// </summary>
public sealed record PingResult(string Reply, long ServerUtcTicks);

/// <summary>
/// The record does not enforce ConnectedUtc's Kind; producers must supply a UTC value.
/// </summary>
public sealed record ConnectedClient(string ConnectionId, string Name, DateTime ConnectedUtc);

// Queue payloads. ClientSeq is the per-candidate sequence number the server acknowledges.
public sealed record AnswerDto(long CandidateId, int QuestionId, string AnswersText, long ClientSeq);
public sealed record AnswerAck(long ServerSeq, bool Accepted);

// Batch-flush result. Received reports what the server took from the batch.
// RetryAfterMs > 0 means "server busy, wait this long before retrying" (backpressure).
// Rejected is non-null when the server refused the batch outright.
public sealed record BatchAck(long ServerSeq, int Received, int RetryAfterMs = 0, string Rejected = null);

// NTP-style sample: the client's send time and the server's UTC time when it replied.
public sealed record TimeSyncResult(long ClientSendTicks, long ServerUtcTicks);

// Language — a supported language code and its native name (entries of Loc.Supported).
public sealed record LanguageInfo(string Code, string NativeName)
{
    public string DisplayName => NativeName;
}
