using PelbeTec.Shared;

namespace PelbeTec.Client.Core;

/// <summary>
/// Per-candidate answer pipeline: local persist -> debounced batch flush -> reconnect resync.
/// </summary>
public sealed class ExamClientSession : IDisposable
{
    private readonly HubConnectionManager _hub;
    private readonly LocalAnswerStore _store;
    private readonly Debouncer _debouncer;
    private long _candidateId;
    private long _clientSeq;
    private int _retryScheduled;       // 0/1 guard against concurrent retry schedules
    private volatile bool _resyncPending; // pending plans failed to send (conn gap) — retry via resync
    private volatile bool _disposed;   // stop scheduling work on a disposed session (shared hub/store)

    public ExamClientSession(HubConnectionManager hub, LocalAnswerStore store, TimeSpan? debounce = null)
    {
        _hub = hub;
        _store = store;
        // Default 1500 ms means answers are batched after 1.5 s without typing.
        _debouncer = new Debouncer(debounce ?? TimeSpan.FromMilliseconds(1500));
        // Resends everything after every SignalR reconnect, because a batch in flight during the
        // gap may have been lost.
        _hub.Reconnected += ResyncAllAsync;
    }

    public void Begin(long candidateId, int attempt = 1)
    {
        _candidateId = candidateId;
        // A new attempt must not inherit the previous attempt's local answers.
        if (_store.GetAttempt(candidateId) != attempt)
            _store.ClearCandidate(candidateId);
        _store.SetAttempt(candidateId, attempt);
        var all = _store.GetAll(candidateId);
        // Sequence continues from the highest stored ClientSeq, e.g. stored max 7 makes the next
        // answer 8, so the server keeps preferring newer values after a restart.
        _clientSeq = all.Count > 0 ? all.Max(a => a.ClientSeq) : 0;
    }

    /// <summary>Latest local answer per question, questionId -> answersText (for Resume restore).</summary>
    public IReadOnlyDictionary<int, string> LocalAnswers() =>
        _store.GetAll(_candidateId).ToDictionary(a => a.QuestionId, a => a.AnswersText);

    public bool HasLocalAnswers() => _store.GetAll(_candidateId).Count > 0;

    public void ClearLocal() => _store.ClearCandidate(_candidateId);

    /// <summary>Record an answer (survives restart/crash) and schedule a coalesced flush.</summary>
    public void SetAnswer(int questionId, string text)
    {
        // Interlocked keeps sequence numbers unique and increasing when answers are set from
        // several threads.
        var seq = Interlocked.Increment(ref _clientSeq);
        // Persisting before scheduling means a crash within the debounce window still leaves the
        // answer on disk.
        _store.Upsert(_candidateId, questionId, text, seq);
        _debouncer.Schedule(FlushAsync);
    }

    /// <summary>Send every unsynced answer as one batch. Idempotent.</summary>
    public async Task FlushAsync()
    {
        // Never run a targeted flush while pending plans were dropped by a conn gap:
        // that could mark IsActive synced with a fresher ClientSeq while OLD states are
        // still sitting here, poisoning the later ResyncAll (payload != pending plan).
        if (_resyncPending) { await ResyncAllAsync(); return; }
        var pending = _store.GetUnsynced(_candidateId);
        if (pending.Count == 0) return;

        var dtos = pending.Select(p => new AnswerDto(_candidateId, p.QuestionId, p.AnswersText, p.ClientSeq)).ToList();
        var ack = await _hub.SubmitAnswerBatchAsync(dtos);
        // Null means not connected; unsynced rows stay and are resent by ResyncAllAsync on
        // reconnect.
        if (ack is null) return; // disconnected; Reconnected triggers a resync

        if (ack.RetryAfterMs > 0) { ScheduleRetry(ack.RetryAfterMs); return; } // server busy — back off, keep local
        if (IsRejected(ack)) return;                            // server said no — do not drain local
        // Marks only the ClientSeq that was sent, so an answer changed during the call stays
        // unsynced.
        foreach (var p in pending)
            _store.MarkSynced(_candidateId, p.QuestionId, p.ClientSeq);
    }

    /// <summary>On reconnect: resend ALL local answers in one batch (server applies only fresher seq).</summary>
    public async Task ResyncAllAsync()
    {
        try
        {
            var all = _store.GetAll(_candidateId);
            if (all.Count == 0) return;

            var dtos = all.Select(p => new AnswerDto(_candidateId, p.QuestionId, p.AnswersText, p.ClientSeq)).ToList();
            var ack = await _hub.SubmitAnswerBatchAsync(dtos);
            if (ack is null) return;

            // Sets the flag so the retry and any FlushAsync run a full resync instead of a partial
            // batch.
            if (ack.RetryAfterMs > 0) { _resyncPending = true; ScheduleRetry(ack.RetryAfterMs); return; }
            _resyncPending = false;
            if (IsRejected(ack))
            {
                // no-session can heal after re-join; other rejections are terminal.
                _resyncPending = ack.Rejected == "no-session";
                return;
            }
            foreach (var p in all)
                _store.MarkSynced(_candidateId, p.QuestionId, p.ClientSeq);
        }
        catch { /* best-effort; next reconnect retries */ }
    }

    /// <summary>Set when the last attempt was rejected by the server (e.g. "cutoff").</summary>
    public string? LastRejected { get; private set; }

    /// <summary>Always refresh <see cref="LastRejected"/> on every submit/resync so a later
    /// successful send clears a stale rejection.</summary>
    bool IsRejected(BatchAck ack)
    {
        LastRejected = ack.Rejected;
        return ack.Rejected != null;
    }

    public int PendingCount => _store.GetUnsynced(_candidateId).Count;
    public bool HasUnsentAnswers => _resyncPending || PendingCount > 0;

    public IReadOnlyList<(int QuestionId, string AnswersText, long ClientSeq)> Snapshot() =>
        _store.GetAll(_candidateId).Select(a => (a.QuestionId, a.AnswersText, a.ClientSeq)).ToList();

    private void ScheduleRetry(int retryAfterMs)
    {
        if (Interlocked.Exchange(ref _retryScheduled, 1) == 1) return; // a retry is already queued
        // Delay lies between retryAfterMs and twice that, e.g. 1000 gives 1000 to 2000 ms,
        // spreading clients out.
        int delay = retryAfterMs + Random.Shared.Next(0, retryAfterMs + 1); // desync the client herd
        _ = Task.Run(async () =>
        {
            await Task.Delay(delay);
            // Guard is released before the work runs, so a busy ack during that work can queue the
            // next retry.
            Interlocked.Exchange(ref _retryScheduled, 0);
            // Dispose() detaches the Reconnected handler; an already-queued retry must not then
            // keep submitting on this (possibly shared) hub now that the user left the exam.
            if (_disposed) return;
            try
            {
                if (_resyncPending) await ResyncAllAsync();
                else await FlushAsync();
            }
            catch { /* best-effort */ }
        });
    }

    public void Dispose()
    {
        // Set before detaching so a retry already waiting sees it and stops.
        _disposed = true;
        _hub.Reconnected -= ResyncAllAsync;
        _debouncer.Dispose();
    }
}
