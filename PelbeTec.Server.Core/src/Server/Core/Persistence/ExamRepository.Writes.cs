using Dapper;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository
{
    // ---- The steps of WriteBatchAsync: each runs on the writer inside the batch transaction. ----

    /// <summary>The candidate is testing and holds the test served; the first start time is kept.</summary>
    private Task UpdateCandidateStartsCoreAsync(SqliteTransaction tx, IReadOnlyList<CandidateStarted> batch) =>
        _writeConn!.ExecuteAsync("UPDATE candidate SET status='Testing', start_utc=COALESCE(start_utc, @StartUtc), test_id=@TestId WHERE id=@CandidateId;",
            batch.Select(s => new { s.CandidateId, StartUtc = s.StartUtc.ToString("o"), s.TestId }), tx);

    /// <summary>An answer replaces the stored one only when its client sequence is not older.</summary>
    private Task UpsertAnswersCoreAsync(SqliteTransaction tx, IReadOnlyList<AnswerUpserted> batch) =>
        _writeConn!.ExecuteAsync("""
INSERT INTO candidate_answer (candidate_id, question_id, answers_text, client_seq, answered_utc)
VALUES (@CandidateId, @QuestionId, @AnswersText, @ClientSeq, @AnsweredUtc)
ON CONFLICT (candidate_id, question_id) DO UPDATE SET
    answers_text = excluded.answers_text, client_seq = excluded.client_seq, answered_utc = excluded.answered_utc
WHERE excluded.client_seq >= candidate_answer.client_seq;
""", batch.Select(a => new { a.CandidateId, a.QuestionId, a.AnswersText, a.ClientSeq, AnsweredUtc = a.AnsweredUtc.ToString("o") }), tx);

    private Task UpdateSubjectsCoreAsync(SqliteTransaction tx, IReadOnlyList<SubjectUpdated> batch) =>
        _writeConn!.ExecuteAsync("UPDATE subject SET status=@Status, extra_seconds=@ExtraSeconds, latest_join_utc=@LatestJoinUtc WHERE id=@SubjectId;",
            batch.Select(s => new { s.SubjectId, s.Status, s.ExtraSeconds, LatestJoinUtc = s.LatestJoinUtc?.ToString("o") }), tx);

    private Task UpdateCandidateExtraCoreAsync(SqliteTransaction tx, IReadOnlyList<CandidateExtraUpdated> batch) =>
        _writeConn!.ExecuteAsync("UPDATE candidate SET extra_seconds=@ExtraSeconds WHERE id=@CandidateId;", batch, tx);

    /// <summary>Penalty and status; with ClearFinished the result columns take the event's values too.</summary>
    private Task UpdateCandidatePenaltiesCoreAsync(SqliteTransaction tx, IReadOnlyList<CandidatePenaltyUpdated> batch) =>
        _writeConn!.ExecuteAsync("""
UPDATE candidate SET penalty=@Penalty, penalty_reason=@PenaltyReason, status=@Status,
    total_score  = CASE WHEN @ClearFinished THEN @Score ELSE total_score END,
    raw_score    = CASE WHEN @ClearFinished THEN @RawScore ELSE raw_score END,
    raw_max      = CASE WHEN @ClearFinished THEN @RawMax ELSE raw_max END,
    percent      = CASE WHEN @ClearFinished THEN @Percent ELSE percent END,
    finished_utc = CASE WHEN @ClearFinished THEN @FinishedUtc ELSE finished_utc END
WHERE id=@CandidateId;
""", batch.Select(p => new { p.CandidateId, p.Penalty, p.PenaltyReason, p.Status, p.ClearFinished, p.Score, p.RawScore,
                               p.RawMax, p.Percent, FinishedUtc = p.FinishedUtc?.ToString("o") }), tx);

    /// <summary>
    /// Adds each candidate to its subject, linked to the student whose code is its SBD (made when
    /// missing); a SBD already in the subject has its name and given extra time updated instead.
    /// </summary>
    public async Task<ImportResult> ImportCandidatesAsync(IReadOnlyList<NewCandidate> list, CancellationToken ct = default)
    {
        int added = 0, updated = 0, skipped = 0;
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            foreach (var n in list)
            {
                if (string.IsNullOrWhiteSpace(n.Sbd)) { skipped++; continue; }
                int? extra = n.ExtraMin is null && n.ExtraSec is null ? null : (n.ExtraMin ?? 0) * 60 + (n.ExtraSec ?? 0);
                var id = await c.ExecuteScalarAsync<long?>("SELECT id FROM candidate WHERE subject_id=@SubjectId AND sbd=@Sbd;", n, tx);
                if (id is not null)
                {
                    await c.ExecuteAsync("UPDATE candidate SET full_name=@name, extra_seconds=COALESCE(@extra, extra_seconds) WHERE id=@id;",
                        new { id, name = n.FullName, extra }, tx);
                    updated++;
                    continue;
                }
                int stu = await EnsureStudentAsync(c, n.Sbd, n.FullName, tx);
                long newId = await c.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(id),0)+1 FROM candidate;", transaction: tx);
                await c.ExecuteAsync(
                    "INSERT INTO candidate(id,sbd,full_name,subject_id,test_id,status,student_id,extra_seconds) VALUES(@newId,@Sbd,@FullName,@SubjectId,@TestId,'NotLogin',@stu,@extra);",
                    new { newId, n.Sbd, n.FullName, n.SubjectId, n.TestId, stu, extra = extra ?? 0 }, tx);
                added++;
            }
            await tx.CommitAsync(ct);
        }
        return new ImportResult(added, updated, skipped, 0);
    }

    /// <summary>Seating: each candidate's room, seat ("row,col"), test and slot.</summary>
    public async Task SaveCandidateAssignmentsAsync(IReadOnlyList<(long CandidateId, int RoomId, string Seat, int Code, int? SlotId)> items, CancellationToken ct = default)
    {
        if (items.Count == 0) return;
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            await c.ExecuteAsync("UPDATE candidate SET room_id=@RoomId, seat_no=@Seat, test_id=@Code, slot_id=@SlotId WHERE id=@CandidateId;",
                items.Select(a => new { a.CandidateId, a.RoomId, a.Seat, a.Code, a.SlotId }), tx);
            await tx.CommitAsync(ct);
        }
    }

    /// <summary>Fisher–Yates shuffle in place.</summary>
    public static void Shuffle<T>(List<T> list, Random rnd)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = rnd.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>A three-digit test code not in <paramref name="used"/> (longer once those run out); it is added to the set.</summary>
    public static string NextCode(HashSet<string> used, Random rnd)
    {
        for (int i = 0; ; i++)
        {
            var code = (i < 2000 ? rnd.Next(100, 1000) : 1000 + i).ToString();
            if (used.Add(code)) return code;
        }
    }

    /// <summary>Inserts a question's answers with new ids, in list order.</summary>
    private static async Task InsertAnswersAsync(SqliteConnection c, SqliteTransaction tx, int qid, List<ImportAnswer> answers, Func<int> nextAid)
    {
        for (int i = 0; i < answers.Count; i++)
        {
            var a = answers[i];
            await c.ExecuteAsync(
                "INSERT INTO answer(id,question_id,html,display_index,is_corrected,is_fixed,score,note) VALUES(@id,@q,@h,@d,@c,@f,@sc,@note);",
                new { id = nextAid(), q = qid, h = a.HtmlContent, d = i, c = a.IsCorrected ? 1 : 0, f = a.IsFixed ? 1 : 0, sc = a.Score, note = a.Note }, tx);
        }
    }
}
