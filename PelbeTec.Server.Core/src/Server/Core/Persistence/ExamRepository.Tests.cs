/*
 * Writes test rows and a room's grid for the server app. Each write first takes the repository's
 * write lock and opens a fresh connection. New tests take the id after the largest one and a
 * random code not yet used within the subject. Deletion and slot replacement each run in one
 * transaction, so a failure part way through leaves the earlier rows in place.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Persistence;

/// <summary>Test rows of a subject (add, rename, delete, slot links) and a room's grid, for the server app.</summary>
public sealed partial class ExamRepository
{
    /// <summary>Adds an empty root test to a subject with a code not yet used there; returns its id.</summary>
    public async Task<int> InsertTestAsync(int subjectId, string name, string? assetScope, int timingScope, string? partTimes,
        int questionSec, CancellationToken ct = default)
    {
        // The lock is held until the method returns, so no other write through this lock can take
        // the id or code read below before the insert.
        using var _ = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        // The next id is one past the largest; e.g. ids 1 and 4 give 5, and an empty table gives
        // 1.
        var id = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM test;");
        // Codes already used in this subject; NextCode draws three-digit codes until it finds one
        // not in this set.
        var used = (await c.QueryAsync<string>("SELECT code FROM test WHERE subject_id=@subjectId AND code IS NOT NULL;", new { subjectId })).ToHashSet();
        // No parent_id is given, so the new test is a root test with no questions or parts yet.
        await c.ExecuteAsync(
            "INSERT INTO test(id,code,subject_id,name,asset_scope,timing_scope,part_times,question_sec) VALUES(@id,@code,@subjectId,@name,@assetScope,@timingScope,@partTimes,@questionSec);",
            new { id, code = NextCode(used, new Random()), subjectId, name, assetScope, timingScope, partTimes, questionSec });
        return id;
    }

    public async Task RenameTestAsync(int testId, string name, CancellationToken ct = default)
    {
        using var _ = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await c.ExecuteAsync("UPDATE test SET name=@name WHERE id=@testId;", new { testId, name });
    }

    /// <summary>
    /// Reads without the write lock; returns null when there is no such test or its scope is null.
    /// </summary>
    public async Task<string?> TestAssetScopeAsync(int testId, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        return await c.ExecuteScalarAsync<string?>("SELECT asset_scope FROM test WHERE id=@testId;", new { testId });
    }

    /// <summary>Deletes a test with its variants, their questions (those no other test uses), parts and slot
    /// links; candidates dealt one of them are left without a test (0).</summary>
    public async Task DeleteTestAsync(int testId, CancellationToken ct = default)
    {
        using var _ = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        // One transaction, so the questions, links, candidate resets and test rows are removed
        // together or not at all.
        await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
        // The test and its direct variants, one level down; Dapper expands IN @ids into the list.
        var ids = (await c.QueryAsync<long>("SELECT id FROM test WHERE id=@testId OR parent_id=@testId;", new { testId }, tx))
            .Select(x => (int)x).ToList();
        // Only questions used by none of the other tests; e.g. a question shared with another test
        // survives and keeps its link there.
        var qids = (await c.QueryAsync<long>(
            "SELECT DISTINCT question_id FROM test_question WHERE test_id IN @ids AND question_id NOT IN (SELECT question_id FROM test_question WHERE test_id NOT IN @ids);",
            new { ids }, tx)).Select(x => (int)x).ToList();
        await DeleteQuestionsCascadeAsync(c, tx, qids);
        // Candidates keep their rows but point to test 0.
        await c.ExecuteAsync(
            "DELETE FROM test_question WHERE test_id IN @ids; DELETE FROM test_part WHERE test_id IN @ids; DELETE FROM test_slot WHERE test_id IN @ids; " +
            "UPDATE candidate SET test_id=0 WHERE test_id IN @ids; DELETE FROM test WHERE id IN @ids;", new { ids }, tx);
        await tx.CommitAsync(ct);
    }

    /// <summary>Replaces the slot links of a subject's tests with <paramref name="links"/>.</summary>
    public async Task SaveTestSlotsAsync(int subjectId, IReadOnlyList<(int TestId, int SlotId)> links, CancellationToken ct = default)
    {
        using var _ = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
        // Every link of every test in the subject is dropped first, so an empty list clears them
        // all.
        await c.ExecuteAsync("DELETE FROM test_slot WHERE test_id IN (SELECT id FROM test WHERE subject_id=@subjectId);", new { subjectId }, tx);
        // Distinct drops repeated pairs so the same link is not inserted twice.
        foreach (var (testId, slotId) in links.Distinct())
            await c.ExecuteAsync("INSERT INTO test_slot(test_id,slot_id) VALUES(@testId,@slotId);", new { testId, slotId }, tx);
        await tx.CommitAsync(ct);
    }

    public async Task SetRoomGridAsync(int roomId, int rows, int cols, CancellationToken ct = default)
    {
        using var _ = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        // Only the grid size changes; the stored layout is left as it is.
        await c.ExecuteAsync("UPDATE room SET rows=@rows, cols=@cols WHERE id=@roomId;", new { roomId, rows, cols });
    }
}
