/*
 * Immutable records, where OfflinePayload wraps a read-only list of answers, each holding a
 * question id, answer text and a ClientSeq value.
 */
using System.Collections.Generic;

namespace PelbeTec.Shared.Offline;

public sealed record OfflineAnswer(int QuestionId, string AnswersText, long ClientSeq);
public sealed record OfflinePayload(IReadOnlyList<OfflineAnswer> Answers);
