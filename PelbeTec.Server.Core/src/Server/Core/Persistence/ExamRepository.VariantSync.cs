/*
 * Brings every variant test (a test whose parent_id is the root) back in line with the root test's
 * question list, inside one write lock and one transaction. For each variant it deletes copies
 * whose source question left the root, re-syncs copies of the changed root questions, clones root
 * questions the variant lacks, then rewrites the variant's slot order through ArrangeVariantOrder.
 * New question and answer ids come from two counters seeded with the current table maxima and
 * shared by all variants through increment closures.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    // ---- Sync derived variants of test_question trees ----

    public async Task SyncVariantQuestionsAsync(int rootTestId, IReadOnlyList<int> changedRootQids, CancellationToken ct = default)
    {
        // The lock and the transaction span every variant, so either all of them are updated or
        // none are.
        using var _ = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct) as SqliteTransaction;

        // Snapshot: variants of this tree and the root-level slot order (+ fixed-part membership).
        var variantTestIds = (await c.QueryAsync<long>(
            "SELECT id FROM test WHERE parent_id=@r;", new { r = rootTestId }, tx)).Select(x => (int)x).ToList();
        // With no variants the empty transaction is committed and nothing changes.
        if (variantTestIds.Count == 0) { await tx!.CommitAsync(ct); return; }
        // A null question_group becomes an empty string after trimming, so ungrouped adjacent
        // questions form one run in ArrangeVariantOrder.
        var rootTop = (await c.QueryAsync($"SELECT tq.question_id, q.question_group FROM test_question tq JOIN question q ON q.id=tq.question_id WHERE tq.test_id=@t ORDER BY tq.display_index;", new { t = rootTestId }, tx))
            .Select(r => ((int)(long)r.question_id, ((string?)r.question_group)?.Trim() ?? "")).ToList();
        var rootIndex = new Dictionary<int, int>();
        for (int i = 0; i < rootTop.Count; i++) rootIndex[rootTop[i].Item1] = i;
        var fixedGroups = await FixedPartGroupsAsync(c, tx, rootTestId);
        // COALESCE gives 0 for an empty table, so the first allocated id is 1; the counters only
        // grow, so ids never collide across variants.
        int qidMax = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM question;", null, tx);
        int aidMax = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM answer;", null, tx);

        var rnd = new Random();
        foreach (var vt in variantTestIds)
        {
            var varTop = (await c.QueryAsync($"SELECT tq.question_id, q.source_question_id FROM test_question tq JOIN question q ON q.id=tq.question_id WHERE tq.test_id=@vt ORDER BY tq.display_index;", new { vt }, tx))
                .Select(r => ((int)(long)r.question_id, r.source_question_id != null ? (int?)(int)(long)r.source_question_id : null)).ToList();

            // Variants that predate source linking cannot be synced reliably -> left as they are.
            if (varTop.Any(v => v.Item2 is null)) continue;

            // True when any variant answer, including answers of child questions reached through
            // parent_id, sits at a display_index different from its source answer, so copies made
            // below follow the same answer shuffling.
            bool answersShuffled = await c.ExecuteScalarAsync<long>("SELECT EXISTS(SELECT 1 FROM answer va JOIN answer ra ON ra.id=va.source_answer_id JOIN question vq ON vq.id=va.question_id JOIN test_question tq ON tq.question_id=COALESCE(vq.parent_id, vq.id) WHERE tq.test_id=@vt AND va.display_index<>ra.display_index);", new { vt }, tx) != 0;

            // Variant copies whose canonical question is gone are removed.
            var ids = varTop.Where(v => !rootIndex.ContainsKey(v.Item2!.Value)).Select(v => v.Item1).ToList();
            // Orphaned copies are removed before ordering, so they never reach the rebuilt slot
            // list.
            if (ids.Count > 0) await DeleteQuestionsCascadeAsync(c, tx, ids);

            // Existing canonical questions changed -> replace their variant copies in place.
            var kept = varTop.Where(v => rootIndex.ContainsKey(v.Item2!.Value)).ToList();
            // If two copies share a source, only the first is kept for syncing and ordering.
            // ArrangeVariantOrder follows the same first-wins rule.
            var varBySrc = kept.GroupBy(v => v.Item2!.Value).ToDictionary(g => g.Key, g => g.First().Item1);
            // Compares neighbouring root positions of the kept copies: positions [0,2,1] contain
            // the pair (2,1) and give true, while [0,1,2] gives false.
            bool shuffled = kept.Select(v => rootIndex[v.Item2!.Value]).Zip(kept.Skip(1).Select(v => rootIndex[v.Item2!.Value])).Any(p => p.First > p.Second);
            // Changed root questions without a kept copy are skipped here and cloned by the loop
            // below.
            foreach (var rid in changedRootQids)
                if (varBySrc.TryGetValue(rid, out var vq))
                    await SyncQuestionRecursiveAsync(c, tx, rid, vq, answersShuffled, shuffled, rnd, () => ++qidMax, () => ++aidMax, null);

            // New canonical questions absent from the variant: add their copies too.
            var added = new Dictionary<int, int>();
            // Every root question missing from varBySrc gets a clone, so each root slot ends up
            // with a variant question.
            foreach (var r in rootTop)
            {
                var rid = r.Item1;
                if (!varBySrc.ContainsKey(rid)) added[rid] = await CloneTopQuestionAsync(c, tx, rid, shuffled, answersShuffled, rnd, () => ++qidMax, () => ++aidMax);
            }

            // Rearrange the variant onto the current slot structure.
            var order = ArrangeVariantOrder(rootTop, kept.Select(v => (v.Item1, v.Item2!.Value)).ToList(), added, shuffled, fixedGroups, rnd);
            // Old rows are deleted and rewritten with display_index running 0 to n-1.
            await c.ExecuteAsync("DELETE FROM test_question WHERE test_id=@vt;", new { vt }, tx);
            for (int i = 0; i < order.Count; i++)
                await c.ExecuteAsync("INSERT INTO test_question(test_id,question_id,display_index) VALUES(@t,@q,@d);", new { t = vt, q = order[i], d = i }, tx);
        }
        await tx!.CommitAsync(ct);
    }

    /// <summary>
    /// Walks rootTop in runs of adjacent equal groups and fills each run in root order, so run
    /// boundaries always follow the root. Inside a run the root order is used when the variant is
    /// unshuffled or the group is fixed; otherwise the variant's existing order is kept and new
    /// copies are inserted at random positions.
    /// </summary>
    private static List<int> ArrangeVariantOrder(IReadOnlyList<(int Qid, string Group)> rootTop,
        IReadOnlyList<(int VarQid, int Src)> kept, IReadOnlyDictionary<int, int> added, bool shuffled, IReadOnlySet<string> fixedGroups, Random rnd)
    {
        var posOfSrc = new Dictionary<int, int>();
        var varOfSrc = new Dictionary<int, int>();
        for (int i = 0; i < kept.Count; i++) if (!posOfSrc.ContainsKey(kept[i].Src)) { posOfSrc[kept[i].Src] = i; varOfSrc[kept[i].Src] = kept[i].VarQid; }
        var order = new List<int>(rootTop.Count);
        int k = 0;
        while (k < rootTop.Count)
        {
            // e ends the run: groups ["A","A","B"] give runs 0..1 and 2..2; equal groups that are
            // not adjacent form separate runs.
            int e = k; while (e + 1 < rootTop.Count && rootTop[e + 1].Group == rootTop[k].Group) e++;
            var ids = rootTop.Skip(k).Take(e - k + 1).Select(r => r.Qid).ToList();
            List<int> arranged;
            if (!shuffled || fixedGroups.Contains(rootTop[k].Group))
                arranged = ids.Select(id => varOfSrc.TryGetValue(id, out var v) ? v : added[id]).ToList();
            else
            {
                arranged = ids.Where(posOfSrc.ContainsKey).OrderBy(id => posOfSrc[id]).Select(id => varOfSrc[id]).ToList();
                // The upper bound count+1 lets a new copy also land at the end of the run.
                foreach (int a in ids.Where(added.ContainsKey)) arranged.Insert(rnd.Next(arranged.Count + 1), added[a]);
            }
            order.AddRange(arranged);
            k = e + 1;
        }
        return order;
    }
}
