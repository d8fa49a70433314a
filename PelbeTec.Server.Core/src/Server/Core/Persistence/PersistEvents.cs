namespace PelbeTec.Server.Core.Persistence;

/// <summary>A durable change that <see cref="PersistenceQueue"/> carries to <see cref="ExamRepository.WriteBatchAsync"/>.</summary>
public abstract record PersistEvent;

public sealed record AnswerUpserted(long CandidateId, int QuestionId, string AnswersText, long ClientSeq, DateTime AnsweredUtc) : PersistEvent;

public sealed record AnswerLogged(long CandidateId, int QuestionId, string AnswersText, long ClientSeq, int Attempt, DateTime LoggedUtc) : PersistEvent;

public sealed record CandidateFinished(long CandidateId, double TotalScore, double RawScore, double RawMax, double Percent, DateTime FinishedUtc) : PersistEvent;

/// <summary>The candidate began testing: status Testing, the start time and the test the candidate was served.</summary>
public sealed record CandidateStarted(long CandidateId, DateTime StartUtc, int TestId) : PersistEvent;

public sealed record SubjectUpdated(int SubjectId, string Status, int ExtraSeconds, DateTime? LatestJoinUtc) : PersistEvent;

public sealed record CandidateExtraUpdated(long CandidateId, int ExtraSeconds) : PersistEvent;

/// <summary>Penalty and status. With <paramref name="ClearFinished"/> the result columns and finish time
/// are overwritten with the values given (null clears them).</summary>
public sealed record CandidatePenaltyUpdated(long CandidateId, int Penalty, string? PenaltyReason, string Status,
    bool ClearFinished = false, double? Score = null, double? RawScore = null, double? RawMax = null,
    double? Percent = null, DateTime? FinishedUtc = null) : PersistEvent;
