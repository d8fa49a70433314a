/*
 * Reads and writes candidate answers and the answer log in SQLite through Dapper. Reads open their
 * own connection from _connectionString. Writes use the shared _writeConn under WriteLockAsync and
 * throw while it is null. Each write call runs in one transaction: WriteBatchAsync sorts a mixed
 * batch of persist events by type and hands each group to its Core helper, and
 * AppendAnswerLogAsync does the same for log rows alone. Candidate id lists are bound
 * IdsPerStatement at a time.
 */
using Dapper;
using Microsoft.Data.Sqlite;
namespace PelbeTec.Server.Core.Persistence;
/// <summary>
/// SQLite persistence for exams, candidates, subjects.
/// Single writer connection owns the database file. Write concurrency is serialized in-process.
/// </summary>
public sealed partial class ExamRepository : IDisposable
{
    /// <summary>Ids bound per "IN @ids" statement: Dapper expands one parameter per id, and this keeps a
    /// statement under SQLite's cap on bound parameters.</summary>
    private const int IdsPerStatement = 900;

    /// <summary>
    /// Builds candidate id → question id → answers_text from candidate_answer; candidates with no
    /// rows are left out. For example, 2000 ids are bound as 900, 900 and 200, which is three
    /// queries on one connection. If two rows share a candidate and question, the later one read
    /// wins.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, IReadOnlyDictionary<int, string>>> GetAnswersForCandidatesAsync(IReadOnlyList<long> candidateIds, CancellationToken ct = default)
    {
        Dictionary<long, Dictionary<int, string>> acc = new();
        // An empty id list returns an empty map without opening a connection.
        if (candidateIds.Count == 0)
        {
            return new Dictionary<long, IReadOnlyDictionary<int, string>>();
        }
        // A separate read connection does not take the write lock, so it can run while a write
        // batch holds _writeConn.
        await using SqliteConnection read = new(_connectionString);
        await read.OpenAsync(ct);
        foreach (long[] chunk in candidateIds.Chunk(IdsPerStatement))
        {
            IEnumerable<dynamic> rows = await read.QueryAsync("SELECT candidate_id, question_id, answers_text FROM candidate_answer WHERE candidate_id IN @ids;", new { ids = chunk });
            foreach (dynamic row in rows)
            {
                long cid = (long)row.candidate_id;
                if (!acc.TryGetValue(cid, out var inner))
                {
                    acc[cid] = inner = new Dictionary<int, string>();
                }
                inner[(int)row.question_id] = (string)row.answers_text;
            }
        }
        // Re-types the result for the read-only signature; the inner dictionaries are handed over
        // as they are, not copied.
        Dictionary<long, IReadOnlyDictionary<int, string>> outD = new(acc.Count);
        foreach (KeyValuePair<long, Dictionary<int, string>> kv in acc)
        {
            outD[kv.Key] = kv.Value;
        }
        return outD;
    }
public async Task AppendAnswerLogAsync(IReadOnlyList<AnswerLogged> batch, CancellationToken ct = default)
    {
        if (_writeConn is null)
        {
            throw new InvalidOperationException("InitializeAsync has not been called.");
        }
        if (batch.Count == 0)
        {
            return;
        }
        using (await WriteLockAsync(ct))
        {
            // If the insert throws, the transaction is disposed uncommitted, and none of the
            // batch's log rows are kept.
            await using var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
            await AppendAnswerLogCoreAsync(tx, batch);
            await tx.CommitAsync(ct);
        }
    }

    private Task AppendAnswerLogCoreAsync(SqliteTransaction tx, IReadOnlyList<AnswerLogged> batch)
    {
        // The "o" format stores the time as round-trip ISO 8601 text. Dapper runs the INSERT once
        // for each element of this sequence.
        object rows = batch.Select(a => new
        {
            CandidateId = a.CandidateId,
            QuestionId = a.QuestionId,
            AnswersText = a.AnswersText,
            ClientSeq = a.ClientSeq,
            Attempt = a.Attempt,
            LoggedUtc = a.LoggedUtc.ToString("o"),
        });
        // The caller must pass a transaction begun on _writeConn; the null check is left to the
        // public callers.
        return _writeConn!.ExecuteAsync("INSERT INTO answer_log (candidate_id, question_id, answers_text, client_seq, attempt, logged_utc)\r\nVALUES (@CandidateId, @QuestionId, @AnswersText, @ClientSeq, @Attempt, @LoggedUtc);", rows, tx);
    }
    
public async Task WriteBatchAsync(IReadOnlyList<PersistEvent> batch, CancellationToken ct = default)
    {
        if (_writeConn is null)
        {
            throw new InvalidOperationException("InitializeAsync has not been called.");
        }

        if (batch.Count == 0)
        {
            return;
        }

        using (await WriteLockAsync(ct))
        {
            // Each list keeps the batch's order within its own event type. Events of any type not
            // listed here are not written.
            List<AnswerUpserted> answers = batch.OfType<AnswerUpserted>().ToList();
            List<AnswerLogged> answerLogs = batch.OfType<AnswerLogged>().ToList();
            List<CandidateFinished> finished = batch.OfType<CandidateFinished>().ToList();
            List<CandidateStarted> started = batch.OfType<CandidateStarted>().ToList();
            List<SubjectUpdated> subjects = batch.OfType<SubjectUpdated>().ToList();
            List<CandidateExtraUpdated> candExtra = batch.OfType<CandidateExtraUpdated>().ToList();
            List<CandidatePenaltyUpdated> penalties = batch.OfType<CandidatePenaltyUpdated>().ToList();

            await using var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
            // The groups are applied in this fixed order (starts, answers, log, subjects, extras,
            // results, penalties), whatever their order in the batch.
            if (started.Count > 0)
            {
                await UpdateCandidateStartsCoreAsync(tx, started);
            }
            if (answers.Count > 0)
            {
                await UpsertAnswersCoreAsync(tx, answers);
            }
            if (answerLogs.Count > 0)
            {
                await AppendAnswerLogCoreAsync(tx, answerLogs);
            }
            if (subjects.Count > 0)
            {
                await UpdateSubjectsCoreAsync(tx, subjects);
            }
            if (candExtra.Count > 0)
            {
                await UpdateCandidateExtraCoreAsync(tx, candExtra);
            }
            if (finished.Count > 0)
            {
                await UpdateCandidateResultsCoreAsync(tx, finished);
            }
            if (penalties.Count > 0)
            {
                await UpdateCandidatePenaltiesCoreAsync(tx, penalties);
            }
            // One commit covers every group, so a failure in any helper leaves the whole batch
            // unwritten.
            await tx.CommitAsync(ct);
        }
    }
    public async Task<IReadOnlyList<(long CandidateId, int Attempt)>> LoadMaxAttemptsAsync(CancellationToken ct = default)
    {
        await using SqliteConnection read = new(_connectionString);
        await read.OpenAsync(ct);
        // Scans the whole log with no id filter, giving one row per candidate that has at least
        // one logged answer.
        IEnumerable<dynamic> rows = await read.QueryAsync("SELECT candidate_id, MAX(attempt) AS attempt FROM answer_log GROUP BY candidate_id;");
        List<(long, int)> list = new();
        foreach (dynamic row in rows)
        {
            // SQLite hands integers back as 64-bit, so the value is unboxed as long before it is
            // narrowed to int.
            list.Add(((long)row.candidate_id, (int)(long)row.attempt));
        }
        return list;
    }
    /// <summary>
    /// Counts logged answer changes per candidate and question. The id list is bound in chunks,
    /// as in GetAnswersForCandidatesAsync.
    /// </summary>
    public async Task<IReadOnlyList<(long CandidateId, int QuestionId, int C)>> LoadAnswerChangeCountsAsync(IReadOnlyList<long> candidateIds, CancellationToken ct = default)
    {
        // As with the answer lookup, an empty list returns at once without a connection.
        if (candidateIds.Count == 0)
        {
            return Array.Empty<(long, int, int)>();
        }
        await using SqliteConnection read = new(_connectionString);
        await read.OpenAsync(ct);
        List<(long, int, int)> list = new();
        foreach (long[] chunk in candidateIds.Chunk(IdsPerStatement))
        {
            // Grouping happens within each chunk. If an id appears in two chunks, its counts come
            // back twice.
            IEnumerable<dynamic> rows = await read.QueryAsync("SELECT candidate_id, question_id, COUNT(*) AS c FROM answer_log WHERE candidate_id IN @ids GROUP BY candidate_id, question_id;", new { ids = chunk });
            foreach (dynamic row in rows)
            {
                // The question_id and COUNT(*) values come back as 64-bit integers, so each is
                // unboxed as long and then narrowed to int.
                list.Add(((long)row.candidate_id, (int)(long)row.question_id, (int)(long)row.c));
            }
        }
        return list;
    }
}
