/*
 * Copies one question row and its answers into new rows inside the caller's transaction, taking
 * new ids from the caller's nextQid and nextAid counters and storing each copy's source id.
 * Answers keep their content but get new display indexes. An answerOrder whose length matches the
 * answer count is used as given; otherwise fixed answers keep their place and the rest may be
 * shuffled among themselves.
 */
using Dapper;
using PelbeTec.Shared;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    private static async Task<int> CloneQuestionAsync(SqliteConnection c, SqliteTransaction tx,
        int srcQid, int? parentId, bool shuffleAnswers, Random rnd,
        Func<int> nextQid, Func<int> nextAid, int[]? answerOrder = null)
    {
        // QuerySingleAsync throws unless exactly one question has srcQid.
        var src = await c.QuerySingleAsync<dynamic>(
            "SELECT type, html, score, allowed_choices, code, display_type, child_cols, question_group, note, child_count, mix_children FROM question WHERE id=@id;",
            new { id = srcQid }, tx);

        int newQid = nextQid();
        await c.ExecuteAsync(
            "INSERT INTO question(id,type,html,score,allowed_choices,parent_id,code,display_type,child_cols,question_group,note,child_count,mix_children,source_question_id) VALUES(@id,@t,@h,@s,@ac,@p,@code,@dt,@cc,@grp,@note,@kids,@mix,@src);",
            new {
                id = newQid, t = (long)src.type, h = (string)src.html, s = (double)src.score,
                ac = (long)src.allowed_choices, p = parentId,
                code=(string)src.code!, dt=((long?)src.display_type)??0L,
                cc=((long?)src.child_cols)??0L, grp=(string)src.question_group!,
                note=(string)src.note!,
                kids=((long?)src.child_count)??0L, mix=((long?)src.mix_children)??0L,
                src = srcQid
            }, tx);

        var ans = (await c.QueryAsync<dynamic>(
            "SELECT id, html, display_index, is_corrected, is_fixed, score, note FROM answer WHERE question_id=@q ORDER BY display_index;",
            new { q = srcQid }, tx)).ToList();

        int n = ans.Count;
        var target = new int[n];

        // An answerOrder of any other length is silently ignored, and its values are not checked.
        if (answerOrder != null && answerOrder.Length == n)
        {
            for (int k = 0; k < n; k++) target[k] = answerOrder[k];
        }
        else
        {
            // Indexes here are ranks 0..n-1 in display_index order, not the stored display_index
            // values.
            var pool = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // Example: four answers with answer 1 fixed gives target[1]=1 and pool {0,2,3}; a
                // mix of {3,0,2} gives target[0]=3, target[2]=0, target[3]=2.
                if ((long)ans[i].is_fixed != 0) target[i] = i;
                else pool.Add(i);
            }
            var poolMix = new List<int>(pool);
            // When shuffling is off, poolMix equals pool, so every answer keeps its rank.
            if (shuffleAnswers) Shuffle(poolMix, rnd);
            for (int k = 0; k < pool.Count; k++) target[pool[k]] = poolMix[k];
        }

        for (int i = 0; i < n; i++)
        {
            // One answer id is drawn per answer, in source display order.
            int newAid = nextAid();
            await c.ExecuteAsync(
                "INSERT INTO answer(id,question_id,html,display_index,is_corrected,is_fixed,score,note,source_answer_id) VALUES(@id,@q,@h,@d,@c,@f,@sc,@note,@src);",
                new {
                    id = newAid, q = newQid, h = (string)ans[i].html,
                    d = target[i], c = (long)ans[i].is_corrected, f = (long)ans[i].is_fixed,
                    sc = ans[i].score != null ? (double)ans[i].score : 0d,
                    note = (string)ans[i].note,
                    src = (int)(long)ans[i].id
                }, tx);
        }

        return newQid;
    }
}
