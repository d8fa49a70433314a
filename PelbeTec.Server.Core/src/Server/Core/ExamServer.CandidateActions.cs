/*
 * Proctor-side actions on candidates, subjects and student accounts for the exam server. Candidate
 * actions usually change the in-memory catalog record, queue a persistence event on _queue when
 * one exists, tell the candidate through SignalR, and write a localized log line. Commands to a
 * candidate go through SendCandidateCommandAsync, which sends live to the candidate's group when
 * online and otherwise stores the command in State. Batch overloads loop over the ids and await
 * each single-candidate call in turn. Repository-backed methods return early when _repo is null
 * and call ReloadAsync after writing, so the catalog is rebuilt from stored data.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using System.IO.Compression;

namespace PelbeTec.Server.Core;

using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>Set the latest time candidates may still join a subject (null lifts the limit).</summary>
    public void SetSubjectLatestJoin(int subjectId, DateTime? latestJoinUtc)
    {
        // With no catalog loaded or an unknown subject id, nothing changes and nothing is queued
        // or logged.
        if (_catalog is null || !_catalog.Subjects.TryGetValue(subjectId, out var subject)) return;

        subject.LatestJoinUtc = latestJoinUtc;
        // The event carries the subject's current status and extra seconds alongside the new
        // limit. A null _queue skips persistence without error.
        _queue?.TryEnqueue(new SubjectUpdated(subjectId, subject.Status, subject.Time.ExtraSeconds, subject.LatestJoinUtc));
        // A null limit stays null through ToLocalTime and is passed to the format as null.
        State.Log(Shared.Loc.F("core.entry_closed_for_subject", subject.Title, latestJoinUtc?.ToLocalTime()));
    }

    private async Task SendCandidateCommandAsync(long candidateId, string method, string payload)
    {
        // Without a hub context the command is neither sent nor stored.
        if (_hubContext is null) return;
        // The online check decides between immediate delivery and deferral.
        if (State.IsOnline(candidateId))
        {
            await _hubContext.Clients.Group(CandidateGroup(candidateId)).SendAsync(method, payload);
            return;
        }
        // The candidate is offline, so the command is kept in State under their id instead of
        // being sent.
        State.EnqueueCommand(candidateId, method, payload);
    }

    /// <summary>
    /// A null reason falls back to the localized "proctor collected papers" text.
    /// </summary>
    public Task ForceCollectCandidateAsync(long candidateId, string? reason = null)
        => SendCandidateCommandAsync(
            candidateId,
            "ForceCollect",
            reason ?? Shared.Loc.T("core.proctor_collected_papers"));

    public Task MessageCandidateAsync(long candidateId, string text)
        => SendCandidateCommandAsync(candidateId, "Message", text);

    /// <summary>
    /// Grades the answers visible for this candidate through AnswersForView, using both State and
    /// the repository. Returns (0, 0) when no catalog is loaded.
    /// </summary>
    private (double raw, double rawMax) GradeCurrent(CandidateRecord c)
    {
        if (_catalog is null) return (0, 0);
        var answers = AnswersForView(State, _repo, c.Id);
        return Scoring.ScoringService.GradeAll(c, answers, _catalog);
    }

    /// <summary>Apply a score penalty (in percent) to a candidate and notify them.</summary>
    public async Task ApplyPenaltyAsync(long candidateId, int penaltyPercent, string reason = "")
    {
        // Unknown candidates or a missing catalog end the call before anything is sent.
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        // A penalty can only rise here. The larger of the stored and requested values is kept,
        // then clamped to 0..100. For example, stored 30 and request 20 gives 30, and request 150
        // gives 100. Use ClearPenalty to lower it.
        var level = Math.Clamp(Math.Max(c.Penalty, penaltyPercent), 0, 100);
        c.Penalty = level;
        // A blank reason keeps the earlier reason, which the event below still carries.
        if (!string.IsNullOrWhiteSpace(reason)) c.PenaltyReason = reason.Trim();
        _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, level, c.PenaltyReason, c.Status));

        // Levels of 50 or more are worded as a warning and lower ones as a reprimand. So 50 gives
        // a warning and 49 a reprimand.
        var kind = level >= 50 ? Shared.Loc.T("core.warning") : Shared.Loc.T("core.reprimand");
        // The reason suffix is added only when a non-blank reason was given.
        var msg = Shared.Loc.F("core.for_rule_violation_of_the_score", kind, level, string.IsNullOrWhiteSpace(reason) ? "" : " " + Shared.Loc.F("common.reason", reason.Trim()));
        // The candidate is messaged first, then their subject views are refreshed, then the action
        // is logged.
        await MessageCandidateAsync(candidateId, msg);
        await NotifyMySubjectsChangedAsync(candidateId);
        State.Log(Shared.Loc.F("core.violation_handled_for_of_the_score", c.Sbd, level, string.IsNullOrWhiteSpace(reason) ? "" : " (" + reason.Trim() + ")"));
    }

    /// <summary>Apply the same penalty to several candidates.</summary>
    public async Task ApplyPenaltyAsync(IEnumerable<long> ids, int penaltyPercent, string reason = "")
    {
        // Calls run one at a time. An exception from one id propagates and stops the rest.
        foreach (var id in ids) await ApplyPenaltyAsync(id, penaltyPercent, reason);
    }

    /// <summary>Clear the penalty from a candidate—and from their result if the exam had been stopped because of it.</summary>
    public void ClearPenalty(long candidateId)
    {
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        // The status is captured before anything is changed, because the branch below depends on
        // it.
        var wasSuspended = c.Status == "Suspension";
        c.Penalty = 0;
        c.PenaltyReason = null;
        if (wasSuspended)
        {
            // A candidate who never started returns to NotLogin, and one with a StartUtc returns
            // to Testing.
            c.Status = c.StartUtc is null ? "NotLogin" : "Testing";
            // The chained assignment sets all four score fields to null.
            c.Score = c.RawScore = c.RawMax = c.Percent = null;
            c.FinishedUtc = null;
            // ClearFinished is set only when a suspension is undone, because only then had a
            // result been recorded.
            _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 0, null, c.Status, ClearFinished: true));
        }
        else
        {
            _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 0, null, c.Status));
        }
        // The notification is started without awaiting, so this method stays synchronous.
        // Exceptions from it are not observed here.
        _ = NotifyMySubjectsChangedAsync(candidateId);
        State.Log(Shared.Loc.F("core.violation_penalty_removed_for_back_to", c.Sbd));
    }

    /// <summary>Exam end without proctor penalty: keeps the current answers (paper collected normally).</summary>
    public async Task StopCandidateNoPenaltyAsync(long candidateId, string? reason = null)
    {
        // The default reason is applied before the lookup, but it is only used if the candidate
        // exists.
        reason ??= Shared.Loc.T("common.proctor_ended_the_exam");
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        var sub = _catalog.SubjectFor(c);
        // Grading is skipped for candidates already Finished or Suspension, or with no subject.
        // The collect command below is still sent in those cases.
        if (c.Status is not ("Finished" or "Suspension") && sub is not null)
        {
            var (raw, rawMax) = GradeCurrent(c);
            var percent = Scoring.ScoreFormula.Percent(raw, rawMax);
            var score = Scoring.ScoreFormula.Converted(raw, rawMax, sub);
            // The finish time is taken once here, outside the update delegate.
            var finishedUtc = DateTime.UtcNow;
            // TryFinalize gets a lookup that re-reads the record from the catalog and a delegate
            // that writes the result. NotifyFinalized runs only when TryFinalize returns true.
            if (State.TryFinalize(
                () => _catalog?.CandidatesById.TryGetValue(candidateId, out var current) == true ? current : null,
                record =>
                {
                    record.RawScore = raw;
                    record.RawMax = rawMax;
                    record.Percent = percent;
                    record.Score = score;
                    record.Status = "Finished";
                    record.FinishedUtc = finishedUtc;
                }))
            {
                State.NotifyFinalized(candidateId);
            }
        }
        // Sent whether or not a result was recorded above. Offline candidates get it through the
        // stored-command path.
        await SendCandidateCommandAsync(candidateId, "ForceCollect", reason);
        await NotifyMySubjectsChangedAsync(candidateId);
        // c.Score is logged as it stands, which is null if no score was ever recorded.
        State.Log(Shared.Loc.F("core.exam_stopped_no_deduction_for_original", c.Sbd, c.Score, reason));
    }

    /// <summary>Apply the same end-of-exam to several candidates.</summary>
    public async Task StopCandidatesNoPenaltyAsync(IEnumerable<long> ids, string? reason = null)
    {
        foreach (var id in ids) await StopCandidateNoPenaltyAsync(id, reason);
    }

    /// <summary>Reset: candidate may resume the exam; a suspension is cleared.</summary>
    public void ResetCandidate(long candidateId)
    {
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        var wasSuspended = c.Status == "Suspension";
        // Compared after the status change to decide whether a plain status event is needed.
        var previousStatus = c.Status;
        // Any earlier status, including Finished or Absent, becomes NotLogin or Testing depending
        // on StartUtc. The penalty is kept unless the candidate was suspended.
        c.Status = c.StartUtc is null ? "NotLogin" : "Testing";
        if (wasSuspended)
        {
            c.Penalty = 0;
            c.PenaltyReason = null;
            c.Score = c.RawScore = c.RawMax = c.Percent = null;
            c.FinishedUtc = null;
            _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 0, null, c.Status, ClearFinished: true));
        }
        else if (previousStatus != c.Status)
        {
            _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, c.Penalty, c.PenaltyReason, c.Status));
        }

        State.Log(Shared.Loc.F("core.allowed_to_sign_in_again", c.Sbd));
        // Fire-and-forget, like ClearPenalty, after the log line is written.
        _ = NotifyMySubjectsChangedAsync(candidateId);
    }

    /// <summary>Delete the attempt (answers + autosave copy) and allow a fresh retake: NotLogin, score reset.</summary>
    public async Task RetakeCandidateAsync(long candidateId)
    {
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        // The results of ClearAnswersFor and BumpAttempt are used only in the log message.
        var cleared = State.ClearAnswersFor(candidateId);
        var attempt = State.BumpAttempt(candidateId);

        // StartUtc is nulled too, unlike in Reset, so the candidate comes back as never having
        // started.
        c.Status = "NotLogin";
        c.StartUtc = null;
        c.FinishedUtc = null;
        c.Score = c.RawScore = c.RawMax = c.Percent = null;
        c.Penalty = 0;
        c.PenaltyReason = null;

        // Without a repository, only the in-memory answers and record are reset.
        if (_repo is not null)
            await _repo.ClearCandidateAttemptAsync(candidateId);

        // The message goes out before the subject refresh. An offline candidate receives it as a
        // stored command.
        await MessageCandidateAsync(candidateId, Shared.Loc.T("core.the_proctor_deleted_your_work_you"));
        await NotifyMySubjectsChangedAsync(candidateId);
        State.Log(Shared.Loc.F("core.work_deleted_retake_allowed_attempt_dele", c.Sbd, attempt, cleared));
    }

    public async Task AddTimeToCandidatesAsync(IEnumerable<long> ids, int seconds)
    {
        // Sequential, with one awaited call per id.
        foreach (var id in ids) await AddTimeToCandidateAsync(id, seconds);
    }

    public async Task ForceCollectCandidatesAsync(IEnumerable<long> ids, string? reason = null)
    {
        // Each id receives the same reason, or the localized default when it is null.
        foreach (var id in ids) await ForceCollectCandidateAsync(id, reason);
    }

    public async Task MessageCandidatesAsync(IEnumerable<long> ids, string text)
    {
        foreach (var id in ids) await MessageCandidateAsync(id, text);
    }

    public async Task SuspendCandidatesAsync(IEnumerable<long> ids, string? reason = null)
    {
        foreach (var id in ids) await SuspendCandidateAsync(id, reason);
    }

    public void ResetCandidates(IEnumerable<long> ids)
    {
        foreach (var id in ids) ResetCandidate(id);
    }

    /// <summary>Phone PIN (the same one shown and accepted offline).</summary>
    public string ReleasePin(int subjectId)
        => _exportKeys?.DeriveReleasePin(subjectId) ?? "";

    /// <summary>Candidates in this subject who asked to leave the exam.</summary>
    public IReadOnlyList<ExamExitRequest> ExitRequestsFor(int subjectId)
    {
        // Without a catalog an empty array is returned.
        if (_catalog is null) return Array.Empty<ExamExitRequest>();
        var rows = new List<ExamExitRequest>();
        foreach (var id in State.ExitRequestIds)
        {
            // Ids unknown to the catalog, or belonging to another subject, are skipped.
            if (!_catalog.CandidatesById.TryGetValue(id, out var c) || c.SubjectId != subjectId) continue;
            rows.Add(new ExamExitRequest(c.Id, c.Sbd, c.FullName, State.IsOnline(c.Id)));
        }
        // Sorted by Sbd using a case-insensitive ordinal comparison.
        return rows.OrderBy(r => r.Sbd, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Approve an exit request: release the candidate's machine binding without submitting.</summary>
    public async Task ApproveExitAsync(long candidateId)
    {
        // The request is removed first, even when the candidate is not in the catalog.
        State.RemoveExitRequest(candidateId);
        // Falls back to the numeric id for the log when the candidate is unknown or no catalog is
        // loaded.
        var sbd = _catalog?.CandidatesById.TryGetValue(candidateId, out var c) == true ? c.Sbd : candidateId.ToString();
        // The returned value is used as a SignalR connection id. Null means no active connection
        // was bound, so nobody is notified.
        var old = State.ForceUnbindActive(candidateId);
        if (old is not null && _hubContext is not null)
            await _hubContext.Clients.Client(old).SendAsync("ExitApproved",
                Shared.Loc.T("core.the_proctor_has_approved_your_exit"));
        State.Log(Shared.Loc.F("core.exit_approved_machine_released_not_submi", sbd));
    }

    /// <summary>Batch approve: each candidate's saved machine binding released.</summary>
    public async Task ApproveExitAsync(IEnumerable<long> ids)
    {
        foreach (var id in ids) await ApproveExitAsync(id);
    }

    /// <summary>Candidates pending machine-switch approval in this subject.</summary>
    public IReadOnlyList<ExamSwitchRequest> SwitchRequestsFor(int subjectId)
    {
        if (_catalog is null) return Array.Empty<ExamSwitchRequest>();
        var rows = new List<ExamSwitchRequest>();
        foreach (var id in State.SwitchRequestIds)
        {
            if (!_catalog.CandidatesById.TryGetValue(id, out var c) || c.SubjectId != subjectId) continue;
            if (!State.TryGetSwitchRequest(id, out var req)) continue;
            rows.Add(new ExamSwitchRequest(c.Id, c.Sbd, c.FullName, req.FromMachine, req.ToMachine));
        }
        return rows.OrderBy(r => r.Sbd, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Approve machine switch: free the old machine so they can sign in there.</summary>
    public async Task ApproveSwitchAsync(long candidateId)
    {
        // Same lookup-with-fallback as ApproveExitAsync, used only for the log.
        var sbd = _catalog?.CandidatesById.TryGetValue(candidateId, out var c) == true ? c.Sbd : candidateId.ToString();
        // Here the binding is released before the request is removed, the reverse of the order in
        // ApproveExitAsync.
        var old = State.ForceUnbindActive(candidateId);
        State.RemoveSwitchRequest(candidateId);
        if (old is not null && _hubContext is not null)
            await _hubContext.Clients.Client(old).SendAsync("SessionTakenOver",
                Shared.Loc.T("core.the_proctor_let_you_switch_to"));
        State.Log(Shared.Loc.F("core.machine_switch_approved", sbd));
    }

    public async Task ApproveSwitchAsync(IEnumerable<long> ids)
    {
        foreach (var id in ids) await ApproveSwitchAsync(id);
    }

    /// <summary>Mark the switch denied so the old machine reconnects in read-only mode.</summary>
    public void RejectSwitch(long candidateId)
    {
        // The Boolean result is discarded, and the request's ToClientId is what gets marked as
        // denied.
        _ = State.TryGetSwitchRequest(candidateId, out var req);
        State.MarkSwitchDenied(candidateId, req.ToClientId);
        var sbd = _catalog?.CandidatesById.TryGetValue(candidateId, out var c) == true ? c.Sbd : candidateId.ToString();
        State.Log(Shared.Loc.F("core.machine_switch_denied", sbd));
    }

    /// <summary>Mark the given candidates as absent.</summary>
    public void MarkAbsent(IEnumerable<long> ids)
    {
        // Only the in-memory status changes, and ids not in the catalog are ignored. No event is
        // queued and nothing is logged.
        if (_catalog is null) return;
        foreach (var id in ids)
        {
            if (_catalog.CandidatesById.TryGetValue(id, out var c)) c.Status = "Absent";
        }
    }

    /// <summary>Import candidates from an Excel file into the selected subject.</summary>
    public async Task<ImportResult> ImportCandidatesFromExcelAsync(string path, int subjectId)
    {
        // Without a repository an all-zero ImportResult is returned and the file is not read.
        if (_repo is null) return new ImportResult(0, 0, 0, 0);
        // Imported candidates start with no assigned test.
        const int testId = ExamCatalog.UnassignedTestId;
        // A row needs at least two cells and a non-blank first cell. Cell 0 is the code and cell 1
        // the name, both trimmed, so ["A01 ", " Name"] becomes ("A01", "Name").
        var list = ExcelHelper.ReadGrid(path)
            .Where(r => r.Length >= 2 && !string.IsNullOrWhiteSpace(r[0]))
            .Select(r => new NewCandidate(r[0].Trim(), r[1].Trim(), subjectId, testId))
            .ToList();
        var res = await _repo.ImportCandidatesAsync(list);
        // Reload so the catalog includes the new candidates before the result is returned.
        await ReloadAsync();
        return res;
    }

    /// <summary>Return all students with stats (numbers only—no other personal fields).</summary>
    public Task<IReadOnlyList<StudentStatRow>> GetStudentsWithStatsAsync()
        => _repo is not null ? _repo.GetStudentsWithStatsAsync() : Task.FromResult<IReadOnlyList<StudentStatRow>>(Array.Empty<StudentStatRow>());

    /// <summary>Set one student's password (empty clears it).</summary>
    public async Task SetStudentPasswordAsync(int studentId, string? password)
    {
        if (_repo is null) return;
        // The repository interprets an empty or null password. This method only forwards it and
        // reloads.
        await _repo.SetStudentPasswordAsync(studentId, password);
        await ReloadAsync();
    }

    /// <summary>Set the default password (the long ID code) for every student; returns how many changed.</summary>
    public async Task<int> SetDefaultPasswordsToCodeAsync(bool overwrite)
    {
        if (_repo is null) return 0;
        // The overwrite flag is passed through, and the repository's change count is returned
        // after the reload.
        var n = await _repo.SetDefaultPasswordsToCodeAsync(overwrite);
        await ReloadAsync();
        return n;
    }

    /// <summary>Apply a password mode to the given students; returns how many changed.</summary>
    public async Task<int> SetStudentsPasswordByModeAsync(IReadOnlyList<int> studentIds, PasswordMode mode, string? fixedValue, int randomLength, bool overwrite)
    {
        if (_repo is null) return 0;
        // Scoped to the given student ids, with the caller's overwrite choice.
        var n = await _repo.ApplyPasswordModeAsync(mode, fixedValue, randomLength, overwrite, studentIds);
        await ReloadAsync();
        return n;
    }

    /// <summary>Apply a password mode to a subject's candidates (used for writing-exam printing). random modes need "restpassword" sign-in.</summary>
    public async Task<int> SetCandidatesPasswordByModeAsync(IReadOnlyList<long> candidateIds, PasswordMode mode, string? fixedValue, int randomLength)
    {
        // An empty id list returns 0 without touching the repository or reloading.
        if (_repo is null || candidateIds.Count == 0) return 0;
        // Overwrite is forced to true for candidate passwords.
        var n = await _repo.ApplyPasswordModeAsync(mode, fixedValue, randomLength, overwrite: true, candidateIds: candidateIds);
        await ReloadAsync();
        return n;
    }

    /// <summary>Save a subject's mandatory pass mark + reduced-view score thresholds.</summary>
    public async Task UpdateSubjectResultConfigAsync(int subjectId, double passScore, int viewScore, double maxScore)
    {
        if (_repo is null) return;
        // The reload makes the new thresholds visible in the catalog.
        await _repo.UpdateSubjectResultConfigAsync(subjectId, passScore, viewScore, maxScore);
        await ReloadAsync();
    }

    /// <summary>Save a subject's score-formula parameters.</summary>
    public async Task UpdateSubjectScoreFormulaAsync(int subjectId, double maxScore, int roundRule, int roundDigit)
    {
        if (_repo is null) return;
        await _repo.UpdateSubjectScoreFormulaAsync(subjectId, maxScore, roundRule, roundDigit);
        await ReloadAsync();
        // The digit count is appended to the log only when roundRule is 0.
        State.Log(Shared.Loc.F("core.updated_score_formula_for_subject_scale", subjectId, maxScore, roundRule, roundRule == 0 ? " " + Shared.Loc.F("core.digits", roundDigit) : ""));
    }

    /// <summary>Import a separate student list from Excel into this subject only (its own format).</summary>
    public async Task<ImportResult> ImportStudentsToSubjectAsync(int subjectId, IReadOnlyList<(string idCode, string fullName, string grade, string birthDate, string gender, int? extraMin, int? extraSec, string note)> rows)
    {
        // Without a repository an all-zero ImportResult is returned and no rows are processed.
        if (_repo is null) return new ImportResult(0, 0, 0, 0);
        const int testId = ExamCatalog.UnassignedTestId;
        // Rows with a blank idCode are dropped. A null name becomes empty, and a blank note
        // becomes null. Extra minutes and seconds pass through unchanged.
        var list = rows.Where(r => !string.IsNullOrWhiteSpace(r.idCode))
            .Select(r => new NewCandidate(r.idCode.Trim(), (r.fullName ?? "").Trim(), subjectId, testId, r.extraMin, r.extraSec, string.IsNullOrWhiteSpace(r.note) ? null : r.note.Trim()))
            .ToList();
        var res = await _repo.ImportCandidatesAsync(list);
        // Birthdays are written after the import, keyed by the trimmed idCode, and only for rows
        // that have one.
        var birthdays = rows.Where(r => !string.IsNullOrWhiteSpace(r.idCode) && !string.IsNullOrWhiteSpace(r.birthDate))
            .Select(r => (r.idCode.Trim(), r.birthDate.Trim())).ToList();
        if (birthdays.Count > 0) await _repo.SetStudentBirthdaysAsync(birthdays);
        var genders = rows.Where(r => !string.IsNullOrWhiteSpace(r.idCode) && !string.IsNullOrWhiteSpace(r.gender))
            .Select(r => (r.idCode.Trim(), NormalizeGender(r.gender))).ToList();
        if (genders.Count > 0) await _repo.SetStudentGendersAsync(genders);
        // A single reload after all three writes picks up candidates, birthdays and genders
        // together.
        await ReloadAsync();
        return res;
    }
}
