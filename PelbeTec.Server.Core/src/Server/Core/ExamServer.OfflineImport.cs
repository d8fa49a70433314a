/*
 * Imports offline exam submissions and suspends candidates, and both paths change a candidate's
 * status only while holding State.FinalizeGate. Import checks in stages: an open exam, a readable
 * file, a parsable manifest, a known candidate, the expected candidate and subject, decryption
 * with a derived key, the current attempt and the candidate's status. It repeats the status check
 * inside the gate before ApplyOfflineLocked runs. Suspension sets the penalty and status, grades
 * the current work when the subject is found, and queues a persistence event. After the lock is
 * released it notifies the candidate and subject views and writes a log entry.
 */
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared;
using PelbeTec.Shared.Offline;

namespace PelbeTec.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// Imports an offline submission file: reads the manifest, checks that it belongs to the expected
    /// candidate, the candidate's subject and the current attempt, decrypts it with the per-candidate
    /// export key and applies it under the finalize gate.
    /// </summary>
    public async Task<OfflineImportResult> ImportOfflineSubmissionAsync(string path, long? expectedCandidateId = null)
    {
        // Fills the candidate number and name when a candidate is known and uses empty strings
        // otherwise; every count field is zero.
        static OfflineImportResult Rejected(string message, CandidateRecord? candidate = null) =>
            new OfflineImportResult(false, message, candidate?.Sbd ?? "", candidate?.FullName ?? "", "", 0, 0, 0, 0, 0);

        if (_catalog == null || _exportKeys == null)
            return Rejected(Loc.T("core.no_exam_is_open"));

        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path);
        }
        catch (Exception ex)
        {
            return Rejected(Loc.F("common.could_not_read_the_file", ex.Message));
        }

        OfflineManifest manifest;
        try
        {
            // The manifest is read before decryption so its candidate, subject and attempt can be
            // checked and used to derive the key.
            manifest = OfflineSubmissionCodec.ReadManifest(bytes);
        }
        catch (Exception ex)
        {
            return Rejected(Loc.F("core.invalid_submission_file", ex.Message));
        }

        if (!_catalog.CandidatesById.TryGetValue(manifest.CandidateId, out var candidate))
            return Rejected(Loc.F("core.candidate_internal_id_not_found_in", manifest.CandidateId));

        // A null expectedCandidateId accepts a file for any catalog candidate.
        if (expectedCandidateId.HasValue && expectedCandidateId.Value != candidate.Id)
            return Rejected(Loc.F("core.this_file_belongs_to_another_candidate", candidate.Sbd, candidate.FullName), candidate);

        if (candidate.SubjectId != manifest.SubjectId)
            return Rejected(Loc.T("core.the_submission_file_does_not_match"), candidate);

        OfflinePayload payload;
        try
        {
            // The key depends on the manifest's candidate, subject and attempt, so the attempt
            // compared below is the one used for decryption.
            var key = _exportKeys.DeriveKey(manifest.CandidateId, manifest.SubjectId, manifest.Attempt);
            payload = OfflineSubmissionCodec.Unpack(bytes, key, out _);
        }
        catch (Exception ex)
        {
            return Rejected(Loc.F("core.decryption_failed_the_file_does_not", ex.Message), candidate);
        }

        var subject = _catalog.SubjectFor(candidate);
        if (subject == null)
            return Rejected(Loc.T("core.candidate_s_subject_not_found_2"), candidate);

        var attempt = State.CurrentAttempt(candidate.Id);
        // For example, a file from attempt 1 is rejected once the current attempt is 2, even if it
        // decrypted.
        if (manifest.Attempt != attempt)
            return Rejected(Loc.F("core.the_file_is_from_attempt_but", manifest.Attempt, attempt), candidate);

        // This early check gives a quick rejection, but the status can still change before the
        // gate is taken.
        if (candidate.Status == "Suspension")
            return Rejected(Loc.T("core.the_candidate_is_suspended_lift_the"), candidate);
        if (candidate.Status == "Finished")
            return Rejected(Loc.T("core.the_candidate_s_work_is_already"), candidate);

        lock (State.FinalizeGate)
        {
            // Re-reads the candidate inside the gate to see any status change made meanwhile,
            // falling back to the earlier object if the id is gone.
            candidate = _catalog.CandidatesById.GetValueOrDefault(candidate.Id) ?? candidate;
            if (candidate.Status is "Finished" or "Suspension")
                return Rejected(Loc.T("core.the_candidate_was_just_locked_in"), candidate);

            return ApplyOfflineLocked(candidate, subject, payload, attempt);
        }
    }

    /// <summary>
    /// Suspends a candidate for a rule violation: full penalty, status "Suspension", the current work graded
    /// and finished, the change persisted, then the candidate is told and the subject views are refreshed.
    /// </summary>
    public async Task SuspendCandidateAsync(long candidateId, string? reason = null)
    {
        reason ??= Loc.T("common.rule_violation");

        // With no catalog or an unknown id, the command is still sent, but no state changes and
        // nothing is logged.
        if (_catalog == null || !_catalog.CandidatesById.TryGetValue(candidateId, out var candidate))
        {
            await SendCandidateCommandAsync(candidateId, "Suspended", reason);
            return;
        }

        lock (State.FinalizeGate)
        {
            candidate.Penalty = 100;
            // A blank reason keeps any earlier PenaltyReason, though the blank text is still sent
            // to the candidate.
            if (!string.IsNullOrWhiteSpace(reason))
                candidate.PenaltyReason = reason.Trim();
            candidate.Status = "Suspension";

            var subject = _catalog.SubjectFor(candidate);
            if (subject != null)
            {
                var (raw, max) = GradeCurrent(candidate);
                candidate.RawScore = raw;
                candidate.RawMax = max;
                candidate.Percent = ScoreFormula.Percent(raw, max);
                candidate.Score = ScoreFormula.Converted(raw, max, subject);
                // ??= keeps an earlier finish time if one was already set.
                candidate.FinishedUtc ??= DateTime.UtcNow;
                // With no queue, the change stays in memory only; the TryEnqueue result is not
                // checked.
                _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 100, candidate.PenaltyReason, "Suspension", true,
                    candidate.Score, raw, max, candidate.Percent, candidate.FinishedUtc));
            }
            else
            {
                // Without a subject, the event is flagged ungraded and every score field is null.
                _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 100, candidate.PenaltyReason, "Suspension", false,
                    null, null, null, null, null));
            }
        }

        // These awaits run after the lock because C# does not allow await inside a lock block.
        await SendCandidateCommandAsync(candidateId, "Suspended", reason);
        await NotifyMySubjectsChangedAsync(candidateId);
        State.Log(Loc.F("core.suspended_from_exam_100_of_the", candidate.Sbd, reason));
    }
}
