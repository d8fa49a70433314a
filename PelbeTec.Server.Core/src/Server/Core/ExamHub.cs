/*
 * SignalR hub methods carry a candidate from sign-in to submission. Login or JoinExam admits the
 * connection under the licence's concurrent-session limit, then JoinCandidateAsync binds the
 * candidate to one machine and returns the paper. SubmitAnswerBatch keeps answers in ServerState
 * and queues them for the database, and SubmitExam grades and finalizes. Per-connection state
 * lives in the ServerState session (Me), which holds a student id from Login and a candidate id
 * from a successful join. Answer, submit and exit calls read that candidate id, so they are
 * rejected or do nothing until a join has set it.
 */
using Microsoft.AspNetCore.SignalR;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;
using PelbeTec.Shared.Time;

namespace PelbeTec.Server.Core;

/// <summary>
/// The hub the client app talks to: sign-in, the candidate's subjects, joining one (bound to one machine),
/// answers, submission, results, exit and switch requests, time sync and prefetch tickets.
/// </summary>
public sealed class ExamHub : Hub
{
    /// <summary>Answers sent this long after the time is up still count (the client's last flush).</summary>
    private const int GraceSeconds = 30;
    /// <summary>How long a client waits before resending a batch the write queue had no room for.</summary>
    private const int BusyRetryMs = 1000;
    /// <summary>
    /// Static, because SignalR creates a new hub instance for each call. It makes the count check
    /// and the binding in TryAdmit one step, so two connections cannot both take the last free
    /// session.
    /// </summary>
    private static readonly object AdmitLock = new();

    private readonly ExamServer _server;

    public ExamHub(ExamServer server) => _server = server;

    private ServerState State => _server.State;
    /// <summary>
    /// Resolves this connection's ServerState session; every read or write of StudentId and
    /// CandidateId goes through it.
    /// </summary>
    private ServerState.Session Me => State.SessionOf(Context.ConnectionId);
    /// <summary>
    /// Null when no catalog is loaded; most methods copy it once into a local cat and fail with a
    /// not-found or sign-in message when it is missing.
    /// </summary>
    private ExamCatalog? Cat => _server.Catalog;

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        State.Disconnected(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public string GetUiLanguage() => Loc.Language;

    public PingResult Ping(string clientName) => new(_server.ExamName, DateTime.UtcNow.Ticks);

    /// <summary>
    /// Echoes the client's send ticks beside the server's UTC ticks, so a single reply gives the
    /// client both ends of the round trip.
    /// </summary>
    public TimeSyncResult SyncTime(long clientSendTicks) => new(clientSendTicks, DateTime.UtcNow.Ticks);

    public StudentLookupResult LookupStudent(string code)
    {
        // The code is trimmed before lookup. On failure the reply echoes the code as typed, and on
        // success it carries the student's candidate count.
        if (Cat is not { } cat || !cat.StudentsByCode.TryGetValue(code.Trim(), out var st))
            return new(false, Loc.T("core.student_not_found"), code, "", 0);
        return new(true, "", st.Code, st.FullName, cat.CandidatesForStudent(st.Id).Count);
    }

    public async Task<LoginResult> Login(string code, string password, string machineName)
    {
        if (Cat is not { } cat || !cat.StudentsByCode.TryGetValue(code.Trim(), out var st))
            return new(false, Loc.T("core.student_not_found"), null);
        // A student without a password signs in with the code alone.
        if (!string.IsNullOrEmpty(st.Password) && st.Password != password)
            return new(false, Loc.T("core.wrong_password"), null);
        // The student id and machine are bound to the session only when admission succeeds. A
        // refused login binds nothing and joins no group.
        if (!TryAdmit(s => { s.StudentId = st.Id; s.Machine = machineName; }))
            return new(false, SessionLimitText(), null);
        // Adds the connection to a per-student group, so messages addressed to the student reach
        // it.
        await Groups.AddToGroupAsync(Context.ConnectionId, ExamServer.StudentGroup(st.Id));
        State.Log(Loc.F("core.signed_in_on", st.Code, machineName));
        return new(true, "", new StudentInfoDto(st.Id, st.Code, st.FullName));
    }

    /// <summary>Counts this connection as a session unless the licence's concurrent limit is reached.</summary>
    private bool TryAdmit(Action<ServerState.Session> bind)
    {
        lock (AdmitLock)
        {
            // A connection already counted as active passes even at the limit. For example, with
            // MaxConcurrent 50 and 50 active sessions, a new connection is refused, but one that
            // signed in and now joins a paper is admitted.
            if (!State.IsActive(Context.ConnectionId) && State.ActiveSessions >= LicenseService.Shared.MaxConcurrent) return false;
            bind(Me);
            return true;
        }
    }

    private static string SessionLimitText() => Loc.F("core.session_limit_reached", LicenseService.Shared.MaxConcurrent);

    public MySubjectsResult GetMySubjects()
    {
        // Requires Login: a connection that joined by candidate number alone has no StudentId and
        // gets the sign-in message.
        if (Cat is not { } cat || Me.StudentId is not int studentId) return new(false, Loc.T("core.sign_in_first"), []);
        var items = cat.CandidatesForStudent(studentId).Select(c =>
        {
            var s = cat.SubjectFor(c);
            var room = c.RoomId is int r && cat.Rooms.TryGetValue(r, out var rr) ? rr.Name : "";
            // Testing maps to ongoing and Stopped to closed. Any other status, or a missing
            // subject, maps to notStarted.
            var status = s?.Status switch { "Testing" => "ongoing", "Stopped" => "closed", _ => "notStarted" };
            // A score is shown only to a finished candidate whose subject has ViewScore above 0,
            // and it is shown with the penalty applied.
            bool showScore = c.Status == "Finished" && s?.ViewScore > 0;
            // CanEnter needs an ongoing subject and a candidate who is NotLogin or Testing.
            // CanWait needs a not-started subject and a NotLogin candidate.
            return new SubjectListItemDto(c.SubjectId, c.Id, s?.Title ?? "", c.Sbd, room, status, c.Status,
                showScore ? ScoreFormula.ApplyPenalty(c.Score, c.Penalty, s) : null, c.StartUtc,
                CanEnter: status == "ongoing" && c.Status is "NotLogin" or "Testing",
                CanViewResult: showScore,
                CanWait: status == "notStarted" && c.Status == "NotLogin",
                ScheduledStartUtc: cat.ScheduledStartUtcFor(c));
        }).ToList();
        return new(true, "", items);
    }

    /// <summary>Joins by candidate number alone: the number is the credential.</summary>
    public async Task<JoinExamResult> JoinExam(string sbd, string machineName, string clientId)
    {
        // The number is trimmed before lookup. The session then gets a machine but no StudentId,
        // so GetMySubjects stays closed to it.
        if (Cat is not { } cat || !cat.CandidatesBySbd.TryGetValue(sbd.Trim(), out var c))
            return new(false, Loc.T("core.candidate_not_found"), null);
        // Admission happens before any join check, so even a join that fails later has already
        // taken a session slot.
        if (!TryAdmit(s => s.Machine = machineName)) return new(false, SessionLimitText(), null);
        return await JoinCandidateAsync(cat, c, machineName, clientId);
    }

    public async Task<JoinExamResult> JoinSubject(int subjectId, string machineName, string clientId, bool isRebind)
    {
        // There is no admission check here. MyCandidate needs a StudentId or CandidateId, and
        // those are set only after TryAdmit succeeded at Login or at JoinExam.
        if (MyCandidate(subjectId) is not { } c) return new(false, Loc.T("core.candidate_not_found"), null);
        return await JoinCandidateAsync(Cat!, c, machineName, clientId);
    }

    /// <summary>The signed-in student's candidate in a subject, or the candidate this connection joined as.</summary>
    private CandidateRecord? MyCandidate(int subjectId)
    {
        if (Cat is not { } cat) return null;
        if (Me.StudentId is int studentId) return cat.CandidateFor(studentId, subjectId);
        // Without a sign-in, only the candidate this connection already joined can be returned,
        // and only for its own subject.
        return Me.CandidateId is long id && cat.CandidatesById.TryGetValue(id, out var c) && c.SubjectId == subjectId ? c : null;
    }

    private async Task<JoinExamResult> JoinCandidateAsync(ExamCatalog cat, CandidateRecord c, string machineName, string clientId)
    {
        JoinExamResult Fail(string why) => new(false, why, null);
        if (cat.SubjectFor(c) is not { } s) return Fail(Loc.T("core.candidate_not_found"));
        // The checks run in order and the first failure wins. The late-entry cutoff applies only
        // while StartUtc is null, so a candidate who already started may rejoin after it.
        if (c.Status == "Suspension") return Fail(Loc.T("core.you_are_suspended"));
        if (c.Status == "Finished") return Fail(Loc.T("core.already_submitted"));
        if (c.Status == "Absent") return Fail(Loc.T("core.marked_absent"));
        if (s.Status != "Testing") return Fail(Loc.T("core.subject_not_open"));
        if (c.StartUtc is null && s.LatestJoinUtc is { } latest && DateTime.UtcNow > latest) return Fail(Loc.T("core.entry_closed"));
        // A recorded switch denial for this candidate and client id turns the join away with the
        // SwitchDenied signal.
        if (State.TakeSwitchDenied(c.Id, clientId)) return Fail(JoinSignals.SwitchDenied);
        // When the bind fails, boundMachine holds the machine that currently has the paper.
        if (!State.TryBind(c.Id, Context.ConnectionId, clientId, machineName, out var boundMachine))
        {
            // Another machine holds the paper: the proctor decides.
            State.AddSwitchRequest(c.Id, new ServerState.SwitchRequest(boundMachine, machineName, clientId));
            State.Log(Loc.F("core.switch_requested", c.Sbd, boundMachine, machineName));
            return Fail(JoinSignals.SwitchPending);
        }
        // Once bound, any pending switch request for this candidate is dropped.
        State.RemoveSwitchRequest(c.Id);
        // The session records the candidate only after every check and the bind succeed, so a
        // failed join leaves its earlier candidate in place.
        Me.CandidateId = c.Id;
        Me.Machine = machineName;

        // Only the first join fixes the test, sets the start time (??= keeps one already set) and
        // moves the status to Testing. Rejoins skip this step.
        if (c.Status == "NotLogin")
        {
            c.TestId = cat.EffectiveTestId(c);   // the test served is the one graded, counted and resumed
            c.StartUtc ??= DateTime.UtcNow;
            c.Status = "Testing";
            _server.Queue?.TryEnqueue(new CandidateStarted(c.Id, c.StartUtc.Value, c.TestId));
        }
        // Runs before PaperFor, which reads State.GetAnswers to fill the saved answers.
        ExamServer.HydrateAnswers(State, _server.Repo, c.Id);
        // The subject group and the candidate group let the server push messages to the whole
        // subject or to this one candidate.
        await Groups.AddToGroupAsync(Context.ConnectionId, ExamServer.SubjectGroup(c.SubjectId));
        await Groups.AddToGroupAsync(Context.ConnectionId, ExamServer.CandidateGroup(c.Id));
        State.Log(Loc.F("core.joined_on", c.Sbd, s.Title, machineName));
        return new(true, "", PaperFor(cat, c, s));
    }

    private ExamPaperDto PaperFor(ExamCatalog cat, CandidateRecord c, SubjectRecord s)
    {
        var attempt = State.CurrentAttempt(c.Id);
        var keys = _server.ExportKeys!;
        var manifest = _server.AssetManifests.BySubject.GetValueOrDefault(s.Id);
        // Asset keys are indexed by lower-case SHA-256. Files sharing a hash are collapsed first,
        // so ToDictionary never meets a duplicate key. The map is null when the subject has no
        // manifest.
        var assetKeys = manifest?.Files.DistinctBy(f => f.Sha256.ToLowerInvariant())
            .ToDictionary(f => f.Sha256.ToLowerInvariant(), f => Convert.ToBase64String(keys.DeriveAssetKey(s.Id, f.Sha256)));
        // The paper key is derived from candidate, subject and attempt, and the attempt number is
        // sent with it.
        return new ExamPaperDto(c.Id, c.FullName, s.Title, ExamServer.CombinedTime(s, c), c.StartUtc,
            cat.QuestionsOf(cat.EffectiveTestId(c)).Select(cat.ToDtoTree).ToList(),
            State.GetAnswers(c.Id).Select(kv => new SavedAnswerDto(kv.Key, kv.Value)).ToList(),
            cat.BuildDisplay(s, c), s.KioskMode,
            Convert.ToBase64String(keys.DeriveKey(c.Id, s.Id, attempt)), attempt, _server.ReleasePin(s.Id),
            _server.PracticalSessionFor(c, s), assetKeys, manifest?.Version);
    }

    /// <summary>The client shows the paper it joined: proctor commands sent while the candidate was away take effect now.</summary>
    public async Task PaperReady()
    {
        if (Me.CandidateId is not long cid) return;
        // Commands queued for this candidate are taken from the state and sent only to the caller,
        // in the order returned.
        foreach (var (method, payload) in State.TakeCommands(cid))
            await Clients.Caller.SendAsync(method, payload);
    }

    public void CancelSwitch(int subjectId)
    {
        if (MyCandidate(subjectId) is { } c) State.RemoveSwitchRequest(c.Id);
    }

    public async Task<AnswerAck> SubmitAnswer(AnswerDto dto)
    {
        // Received > 0 is the ack's only success signal, so a stale answer and a rejected batch
        // both report false.
        var ack = await SubmitAnswerBatch([dto]);
        return new AnswerAck(ack.ServerSeq, ack.Received > 0);
    }

    /// <summary>
    /// Keeps each answer newer than the one held and queues it for the database. A full queue answers with
    /// RetryAfterMs; a closed paper, a lapsed time or a connection that joined no paper is rejected.
    /// </summary>
    public Task<BatchAck> SubmitAnswerBatch(IReadOnlyList<AnswerDto> answers)
    {
        if (Cat is not { } cat || Me.CandidateId is not long cid || !cat.CandidatesById.TryGetValue(cid, out var c)
            || cat.SubjectFor(c) is not { } s || _server.Queue is not { } queue)
            return Task.FromResult(new BatchAck(0, 0, 0, AnswerReject.NoSession));
        // Entries for any other candidate id are dropped without error, so a connection can only
        // write its own paper.
        var mine = answers.Where(a => a.CandidateId == cid).ToList();
        // The status checks and the writes share FinalizeGate, the same gate offline submissions
        // are applied under.
        lock (State.FinalizeGate)
        {
            if (c.Status is "Finished" or "Suspension" || s.Status == "Stopped")
                return Task.FromResult(new BatchAck(0, 0, 0, AnswerReject.Closed));
            // Expiry is tested at now minus 30 s. With a start at 09:00 and 45 minutes, answers
            // are accepted until 09:45:30, so one sent at 09:45:20 counts and one at 09:45:40 is
            // Expired.
            if (SubjectClock.IsExpired(ExamServer.CombinedTime(s, c), c.StartUtc, DateTime.UtcNow.AddSeconds(-GraceSeconds)))
                return Task.FromResult(new BatchAck(0, 0, 0, AnswerReject.Expired));
            // Each kept answer writes its row and its log entry.
            if (!queue.TryReserveAnswers(mine.Count * 2))
                return Task.FromResult(new BatchAck(0, 0, BusyRetryMs));
            // The attempt number is stored with each logged answer.
            var attempt = State.CurrentAttempt(cid);
            var now = DateTime.UtcNow;
            int received = 0;
            long seq = 0;
            foreach (var a in mine)
            {
                // The acknowledged sequence is the highest one in the batch, including answers
                // that were not kept.
                seq = Math.Max(seq, a.ClientSeq);
                // UpsertAnswer refuses an answer no newer than the one held, and its two reserved
                // slots are released. For example, a batch of 3 with one stale answer reserves 6,
                // releases 2 and enqueues 4.
                if (!State.UpsertAnswer(cid, a.QuestionId, a.AnswersText, a.ClientSeq)) { queue.Release(2); continue; }
                queue.EnqueueReserved(new AnswerUpserted(cid, a.QuestionId, a.AnswersText, a.ClientSeq, now));
                queue.EnqueueReserved(new AnswerLogged(cid, a.QuestionId, a.AnswersText, a.ClientSeq, attempt, now));
                received++;
            }
            return Task.FromResult(new BatchAck(seq, received));
        }
    }

    public SubmitExamResult SubmitExam()
    {
        if (Cat is not { } cat || Me.CandidateId is not long cid || !cat.CandidatesById.TryGetValue(cid, out var c)
            || cat.SubjectFor(c) is not { } s)
            return new SubmitExamResult(false, 0, 0);
        // Grading uses the answers held in memory at this moment, before finalization.
        var (raw, max) = ScoringService.GradeAll(c, State.GetAnswers(cid), cat);
        var (converted, _, percent) = ScoreFormula.Evaluate(raw, max, s);
        var now = DateTime.UtcNow;
        // TryFinalize fetches the candidate again by id and applies the result only when it
        // succeeds. Otherwise the reply carries the stored result, and success is true only if the
        // paper is already Finished.
        if (!State.TryFinalize(() => cat.CandidatesById.GetValueOrDefault(cid), x =>
            {
                x.Status = "Finished";
                x.FinishedUtc = now;
                x.Result = new PaperStats(raw, max, converted, percent);
            }))
            return new SubmitExamResult(c.Status == "Finished", c.Score ?? 0, s.MaxScore > 0 ? s.MaxScore : c.RawMax ?? 0, c.RawScore ?? 0, c.RawMax ?? 0, c.Percent ?? 0);
        State.NotifyFinalized(cid);
        State.RemoveExitRequest(cid);
        State.Log(Loc.F("core.submitted", c.Sbd, converted));
        // The scale is the subject's MaxScore when positive, otherwise the raw maximum.
        return new SubmitExamResult(true, converted, s.MaxScore > 0 ? s.MaxScore : max, raw, max, percent);
    }

    public ResultDetailResult GetMyResult(int subjectId)
    {
        if (MyCandidate(subjectId) is not { } c) return new(false, Loc.T("core.candidate_not_found"), null);
        // A result is offered only after submission. ResultDetail still returns null when the
        // subject shows no score.
        if (c.Status != "Finished") return new(false, Loc.T("core.not_submitted_yet"), null);
        var detail = _server.ResultDetail(c);
        return detail is null ? new(false, Loc.T("core.results_not_shown"), null) : new(true, "", detail);
    }

    public void RequestExit()
    {
        // Does nothing until a join has set the candidate.
        if (Me.CandidateId is not long cid) return;
        State.AddExitRequest(cid);
        // Logs the candidate number, or the raw id when the catalog or candidate is missing.
        State.Log(Loc.F("core.exit_requested", Cat?.CandidatesById.GetValueOrDefault(cid)?.Sbd ?? cid.ToString()));
    }

    public void CancelExit()
    {
        if (Me.CandidateId is long cid) State.RemoveExitRequest(cid);
    }

    /// <summary>The Bearer ticket of /prefetch/*: it stands for the signed-in student.</summary>
    public string GetPrefetchTicket()
    {
        // Works after Login, or after a join by number through the candidate's StudentId. An empty
        // string means no student is known.
        var studentId = Me.StudentId
            ?? (Me.CandidateId is long cid ? Cat?.CandidatesById.GetValueOrDefault(cid)?.StudentId : null);
        return studentId is int id ? State.IssuePrefetchToken(id) : "";
    }

    public void ReportPrefetch(int subjectId, int percent)
    {
        if (MyCandidate(subjectId) is { } c) State.ReportPrefetch(c.Id, percent);
    }
}
