/*
 * Clones a top-level question and its child questions inside the caller's transaction, drawing new
 * ids from the passed delegates. The parent is cloned first so each child clone can point at the
 * new parent id, and one Random drives every shuffle.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    // Clone the top-level task, then its children in two flavours:
    //   • parent's mix_children flag → the children's order is shuffled
    //   • shared options AND shuffleAnswers → ONE shuffled answer order
    //     bound to every child, so the shared option list stays aligned.
    private static async Task<int> CloneTopQuestionAsync(
        SqliteConnection c, SqliteTransaction tx, int srcParent,
        bool shuffleQuestions, bool shuffleAnswers, Random rnd,
        Func<int> nextQid, Func<int> nextAid)
    {
        var newParent = await CloneQuestionAsync(c, tx, srcParent, null, shuffleAnswers, rnd, nextQid, nextAid);
        var children = (await c.QueryAsync<long>(
            "SELECT id FROM question WHERE parent_id=@p ORDER BY id;",
            new { p = srcParent }, tx)).Select(x => (int)x).ToList();
        var srcType = await c.QuerySingleAsync("SELECT type, display_type, mix_children FROM question WHERE id=@id;", new { id = srcParent }, tx);
        var sharedOpts = SharesOptions((long)srcType.type, ((long?)srcType.display_type).GetValueOrDefault());
        // Child order is shuffled only when the parent allows it and the children do not share an
        // option list.
        if (shuffleQuestions && !sharedOpts && (long)srcType.mix_children != 0) Shuffle(children, rnd);

        int[]? sharedOrder = null;
        if (sharedOpts && shuffleAnswers && children.Count > 0)
        {
            // The permutation length comes from the first child's answer count and is then applied
            // to every child.
            var cnt = await c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM answer WHERE question_id=@q;", new { q = children[0] }, tx);
            // With zero or one answer there is nothing to permute, so sharedOrder stays null.
            if (cnt > 1)
            {
                var order = Enumerable.Range(0, cnt).ToList();
                // For example, cnt 3 might give [2,0,1].
                Shuffle(order, rnd);
                sharedOrder = order.ToArray();
            }
        }
        foreach (var srcChild in children)
        {
            // Shared-option children skip their own answer shuffle and all receive the same order.
            await CloneQuestionAsync(c, tx, srcChild, newParent,
                shuffleAnswers && !sharedOpts, rnd, nextQid, nextAid,
                answerOrder: sharedOpts ? sharedOrder : null);
        }
        return newParent;
    }
}
