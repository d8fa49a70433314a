/*
 * Brings a variant copy of a question tree back in line with its root question, inside the
 * caller's transaction. The root row's fields are copied onto the variant. Variant answers are
 * matched to root answers by source_answer_id, then updated, inserted or deleted, and their
 * display indexes are rewritten. Child questions are matched by source_question_id: matched
 * children recurse, unmatched root children are cloned, and orphaned variant children are removed.
 * New ids come from the nextQid/nextAid callbacks, so the caller owns id allocation.
 */
using Microsoft.Data.Sqlite;
using Dapper;
using PelbeTec.Shared;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    // 同步单题（变异值）及其所有子题；shared 给各步骤，顺序共用同一排列。返回根的显示顺序。
    private static async Task<int[]> SyncQuestionRecursiveAsync(SqliteConnection c, SqliteTransaction tx, int rootQid, int varQid,
        bool answersShuffled, bool questionsShuffled, Random rnd, Func<int> nextQid, Func<int> nextAid, int[]? sharedOrder = null)
    {
        // QuerySingleAsync throws unless exactly one row exists for rootQid, which stops the sync
        // before anything is written.
        var rq = await c.QuerySingleAsync("SELECT type, html, score, allowed_choices, code, display_type, child_cols, question_group, note, child_count, mix_children FROM question WHERE id=@id;", new { id = rootQid }, tx);
        // Null display_type, child_cols, child_count and mix_children are stored as 0 on the
        // variant.
        await c.ExecuteAsync("UPDATE question SET type=@t, html=@h, score=@s, allowed_choices=@ac, code=@code, display_type=@dt, child_cols=@cc, question_group=@grp, note=@note, child_count=@kids, mix_children=@mix WHERE id=@id;",
            new { id = varQid, t = (long)rq.type, h = (string)rq.html, s = (double)rq.score, ac = (long)rq.allowed_choices, code = (string)rq.code, dt = (long?)rq.display_type ?? 0L, cc = (long?)rq.child_cols ?? 0L, grp = (string?)rq.question_group, note = (string)rq.note, kids = (long?)rq.child_count ?? 0L, mix = (long?)rq.mix_children ?? 0L }, tx);

        // 按 source_answer_id 对齐根题答案与变异题答案，删除已失配或无来源的变异答案
        var rootAns = (await c.QueryAsync("SELECT id, html, is_corrected, is_fixed, score, note FROM answer WHERE question_id=@q ORDER BY display_index;", new { q = rootQid }, tx)).ToList();
        var varAns = (await c.QueryAsync("SELECT id, source_answer_id, display_index FROM answer WHERE question_id=@q;", new { q = varQid }, tx)).ToList();
        var bySource = new Dictionary<int, (int id, int idx)>();
        // TryAdd keeps only the first variant answer seen for a given source id.
        foreach (var a in varAns) if (a.source_answer_id != null) bySource.TryAdd((int)a.source_answer_id, ((int)a.id, (int)a.display_index));
        var rootIds = rootAns.Select(a => (int)a.id).ToHashSet();
        // An answer counts as stale if it has no source, or if its source root answer no longer
        // exists.
        var staleIds = varAns.Where(a => a.source_answer_id == null || !rootIds.Contains((int)a.source_answer_id)).Select(a => (int)a.id).ToList();
        if (staleIds.Count > 0) await c.ExecuteAsync("DELETE FROM answer WHERE id IN @ids;", new { ids = staleIds }, tx);

        // 逐一同步答案：已有对应的变异答案则更新，否则新建
        int n = rootAns.Count;
        // varIds[i] holds the variant answer id for root answer i, in root display order.
        var varIds = new int[n];
        for (int i = 0; i < n; i++)
        {
            var a = rootAns[i];
            int srcId = (int)a.id;
            string html = (string)a.html;
            long isCorrect = (long)a.is_corrected, isFixed = (long)a.is_fixed;
            double score = (double?)a.score ?? 0;
            string note = (string)a.note;
            if (bySource.TryGetValue(srcId, out var existing))
            {
                varIds[i] = existing.id;
                await c.ExecuteAsync("UPDATE answer SET html=@h, is_corrected=@c, is_fixed=@f, score=@sc, note=@note WHERE id=@id;", new { id = existing.id, h = html, c = isCorrect, f = isFixed, sc = score, note }, tx);
            }
            else
            {
                varIds[i] = nextAid();
                // New answers get display_index 0 as a placeholder, which the display-order loop
                // below overwrites.
                await c.ExecuteAsync("INSERT INTO answer(id,question_id,html,display_index,is_corrected,is_fixed,score,note,source_answer_id) VALUES(@id,@q,@h,0,@c,@f,@sc,@note,@src);", new { id = varIds[i], q = varQid, h = html, c = isCorrect, f = isFixed, sc = score, note = note, src = srcId }, tx);
            }
        }

        // 显示顺序：有共享顺序且长度一致时沿用，否则按固定项与原有位置重新排列
        var target = (sharedOrder != null && sharedOrder.Length == n) ? sharedOrder : PlaceAnswers(rootAns.Select(a => (long)a.is_fixed != 0L).ToList(), rootAns.Select(a => bySource.TryGetValue((int)a.id, out var b) ? (int?)b.idx : null).ToList(), answersShuffled, rnd);
        // target[i] is the new display index for root answer i. A shared order of a different
        // length is ignored, and PlaceAnswers then receives each answer's fixed flag and its
        // previous variant index, which is null for newly inserted answers.
        for (int i = 0; i < n; i++) await c.ExecuteAsync("UPDATE answer SET display_index=@d WHERE id=@id;", new { id = varIds[i], d = target[i] }, tx);

        // 子题：共享选项时各子题沿用第一个子题的答案顺序
        bool sharedOpts = SharesOptions((long)rq.type, (long?)rq.display_type ?? 0L);
        var rootKids = (await c.QueryAsync<long>("SELECT id FROM question WHERE parent_id=@p ORDER BY id;", new { p = rootQid }, tx)).Select(x => (int)x).ToList();
        // 按源子题 id 对齐变异子题
        var varKids = (await c.QueryAsync("SELECT id, source_question_id FROM question WHERE parent_id=@p;", new { p = varQid }, tx)).ToList();
        var kidBySource = new Dictionary<int, int>();
        foreach (var v in varKids) if (v.source_question_id != null) kidBySource.TryAdd((int)v.source_question_id, (int)v.id);
        var rootKidSet = rootKids.ToHashSet();
        int[]? kidOrder = null;
        // With shared options, only the first synced child computes its own order. For example,
        // with children 5, 7 and 9, child 5 gets null, and its returned order is passed to 7 and
        // 9, which use it only if their answer counts match.
        foreach (var rk in rootKids.Where(kidBySource.ContainsKey))
        {
            var o = await SyncQuestionRecursiveAsync(c, tx, rk, kidBySource[rk], answersShuffled, questionsShuffled, rnd, nextQid, nextAid, sharedOpts ? kidOrder : null);
            if (sharedOpts && kidOrder == null) kidOrder = o;
        }
        // Unmatched root children are cloned under the variant. With shared options, shuffling is
        // turned off and the first synced child's order is passed, or null if no child was synced.
        foreach (var rk in rootKids.Where(rk => !kidBySource.ContainsKey(rk))) await CloneQuestionAsync(c, tx, rk, varQid, answersShuffled && !sharedOpts, rnd, nextQid, nextAid, sharedOpts ? kidOrder : null);
        var dropKids = varKids.Where(k => k.source_question_id == null || !rootKidSet.Contains((int)k.source_question_id)).Select(k => (int)k.id).ToList();
        // Answers of dropped children are deleted before the child questions themselves.
        if (dropKids.Count > 0) { await c.ExecuteAsync("DELETE FROM answer WHERE question_id IN @ids;", new { ids = dropKids }, tx); await c.ExecuteAsync("DELETE FROM question WHERE id IN @ids;", new { ids = dropKids }, tx); }
        // The root's display order is returned so that a parent with shared options can pass it to
        // the remaining siblings.
        return target;
    }
}
