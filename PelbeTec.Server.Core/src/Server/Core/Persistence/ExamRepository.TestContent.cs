using System.Data;
using System.Security.Cryptography;
using Dapper;
using Microsoft.Data.Sqlite;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core.Persistence;


public sealed partial class ExamRepository:IDisposable {

    /// <summary>
    /// Gán các đáp án vào các divider. <paramref name="isFixed"/>[d] = true nghĩa là
    /// divider d là vị trí cố định và giữ nguyên đáp án của chính nó; các divider tự do
    /// nhận lại các đáp án tự do còn lại (theo thứ tự ngẫu nhiên khi
    /// <paramref name="shuffled"/>). Trả về mảng key theo thứ tự divider.
    /// </summary>
    public static int[] PlaceAnswers(IReadOnlyList<bool> isFixed, IReadOnlyList<int?> currentPos, bool shuffled, Random rnd) {
        // Fixed divider d keeps answer d. Free answers are spread over the free dividers in
        // ascending index order, so slot k goes to order[k].
        int n = isFixed.Count;
        // Example: isFixed = [F,T,F,F], not shuffled gives freeIdx = [0,2,3], slots = [0,2,3] and
        // result = [0,1,2,3].
        var freeIdx = Enumerable.Range(0, n).Where(i => !isFixed[i]).ToList();
        List<int> order;
        if (!shuffled)
            order = freeIdx;
        else {
            order = freeIdx.Where(i => currentPos[i] is not null).OrderBy(i => currentPos[i]).ToList();
            // Each remaining free answer goes in at a random spot from 0 to order.Count inclusive,
            // so it can land anywhere, including the end.
            foreach (int i in freeIdx.Where(i => currentPos[i] is null)) order.Insert(rnd.Next(order.Count + 1), i);
        }
        var result = new int[n];
        // Holds the same indices as freeIdx. Order and slots have equal length, so every free
        // divider is filled exactly once.
        var slots = Enumerable.Range(0, n).Where(i => !isFixed[i]).ToList();
        for (int d = 0; d < n; d++)
            if (isFixed[d]) result[d] = d;
        
        // result is indexed by answer position and holds a divider number. Answer order[k] takes
        // the k-th free divider.
        for (int k = 0; k < order.Count; k++)
            result[order[k]] = slots[k];
        return result;
    }

    // ================= GHI ĐÈ TOÀN BỘ NỘI DUNG ĐỀ THI VỚI MÃ CŨ =================
    /// <summary>
    /// Ghi đè toàn bộ nội dung/cấu hình của đề <paramref name="testId"/> bằng nội dung
    /// <paramref name="model"/>, <b>giữ nguyên mã đề và mã môn</b>. Câu/đáp án có Id cũ
    /// được sửa tại chỗ, câu/đáp án mới được chèn với Id mới, câu không còn bị xóa (kèm
    /// câu con và đáp án). Danh sách câu và phần của đề được ghi lại theo thứ tự mới.
    /// Bọc trong một transaction.
    /// </summary>
    public async Task SaveTestContentAsync(int testId, ImportTest model, CancellationToken ct=default) {
        // The write lock and the transaction wrap every read and write below. That way the MAX(id)
        // values read here stay valid while new ids are handed out.
        using(await WriteLockAsync(ct)) {
            await using var c=await OpenAsync(ct);
            await using var tx=(SqliteTransaction)await c.BeginTransactionAsync(ct);

            // Only questions already linked to this test may be updated in place. Any other
            // positive Id in the model is treated as new and inserted.
            var oldTopRows=(await c.QueryAsync<long>(
                "SELECT question_id FROM test_question WHERE test_id=@t ORDER BY display_index;",
                new {t=testId},tx)).ToList();
            var oldTopIds=oldTopRows.Select(x=>(int)x).ToList();
            var oldTopSet=oldTopIds.ToHashSet();

            // New question and answer ids come from incrementing these maxima through closures.
            // The closures are shared by every helper, so ids stay unique across the whole tree
            // within this transaction.
            int qidMax=await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM question;",null,tx);
            int aidMax=await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM answer;",null,tx);

            var newTopOrder=new List<int>(model.Questions.Count);
            var keptTopIds=new HashSet<int>();

            foreach(var q in model.Questions) {
                int qid;
                // Id 0 or negative means a new question.
                if(q.Id>0&&oldTopSet.Contains(q.Id)) {
                    qid=q.Id;
                    await UpdateQuestionAsync(c,tx,qid,q);
                    await ReconcileAnswersAsync(c,tx,qid,q.Answers,()=>++aidMax);
                    await ReconcileChildrenAsync(c,tx,qid,q.InverseParent,()=>++qidMax,()=>++aidMax);
                    keptTopIds.Add(qid);
                }
                else {
                    qid=await InsertQuestionTreeAsync(c,tx,q,null,()=>++qidMax,()=>++aidMax);
                }
                newTopOrder.Add(qid);
            }

            // Computed after the loop, so questions kept by the model are never deleted. Dropped
            // ones lose their direct children and answers too.
            var toRemove=oldTopIds.Where(id=>!keptTopIds.Contains(id)).ToList();
            if(toRemove.Count>0)
                await DeleteQuestionsCascadeAsync(c,tx,toRemove);

            // The link rows are rebuilt in full, and display_index becomes the model's list
            // position starting at 0. This runs after the deletes, so no row points at a removed
            // question.
            await c.ExecuteAsync("DELETE FROM test_question WHERE test_id=@t;",new {t=testId},tx);
            for(int i=0;i<newTopOrder.Count;i++)
                await c.ExecuteAsync(
                    "INSERT INTO test_question(test_id,question_id,display_index) VALUES(@t,@q,@d);",
                    new {t=testId,q=newTopOrder[i],d=i},tx);

            // Parts are replaced wholesale. Their display_index comes from the model, not from
            // list position.
            await c.ExecuteAsync("DELETE FROM test_part WHERE test_id=@t;",new {t=testId},tx);
            for(int p=0;p<model.Parts.Count;p++) {
                var pt=model.Parts[p];
                await c.ExecuteAsync(
                    "INSERT INTO test_part(test_id,display_index,group_key,html,score,duration,question_type,layout_cols,fixed_order) VALUES(@t,@di,@gk,@h,@sc,@du,@qt,@lc,@fo);",
                    new {t=testId,di=pt.DisplayIndex,gk=pt.GroupKey,h=pt.Html,sc=pt.Score,du=pt.Duration,qt=pt.QuestionType,lc=pt.LayoutCols,fo=pt.FixedOrder?1:0},tx);
            }
            // Nothing is written unless every step succeeds. An exception before this disposes the
            // transaction without committing.
            await tx.CommitAsync(ct);
        }
    }

    static async Task UpdateQuestionAsync(SqliteConnection c,SqliteTransaction tx,int qid,ImportQuestion q) {
        await c.ExecuteAsync(
            "UPDATE question SET type=@t, html=@h, score=@s, allowed_choices=@ac, code=@code, display_type=@dt, child_cols=@cc, question_group=@grp, note=@note, child_count=@kids, mix_children=@mix WHERE id=@id;",
            new {id=qid,t=q.QuestionType,h=q.HtmlContent,s=q.Score,ac=q.AllowedChoices,code=q.Code,
                 dt=q.DisplayType,cc=q.ChildCols,grp=q.QuestionGroup,note=q.Note,kids=q.InverseParent.Count,mix=q.MixChildren?1:0},tx);
    }

    /// <summary>
    /// Đồng bộ tập đáp án của câu <paramref name="qid"/> theo <paramref name="answers"/>
    /// hiện có (theo Id, sửa tại chỗ); đáp án mới được chèn với Id mới, đáp án không
    /// còn bị xóa (DELETE).
    /// </summary>
    static async Task ReconcileAnswersAsync(SqliteConnection c,SqliteTransaction tx,int qid,List<ImportAnswer> answers,Func<int> nextAid) {
        // Existing ids are read before any insert. Answers inserted in this call are therefore not
        // in old and cannot be deleted as leftovers.
        var old=(await c.QueryAsync<long>("SELECT id FROM answer WHERE question_id=@q;",new {q=qid},tx)).Select(x=>(int)x).ToHashSet();
        var keep=new HashSet<int>();
        // display_index is rewritten from list position, so the model's order becomes the stored
        // order.
        for(int i=0;i<answers.Count;i++) {
            var a=answers[i];
            if(a.Id>0&&old.Contains(a.Id)) {
                await c.ExecuteAsync(
                    "UPDATE answer SET html=@h, display_index=@d, is_corrected=@c, is_fixed=@f, score=@sc, note=@note WHERE id=@id;",
                    new {id=a.Id,h=a.HtmlContent,d=i,c=a.IsCorrected?1:0,f=a.IsFixed?1:0,sc=a.Score,note=a.Note},tx);
                keep.Add(a.Id);
            }
            else
                await c.ExecuteAsync(
                    "INSERT INTO answer(id,question_id,html,display_index,is_corrected,is_fixed,score,note) VALUES(@id,@q,@h,@d,@c,@f,@sc,@note);",
                    new {id=nextAid(),q=qid,h=a.HtmlContent,d=i,c=a.IsCorrected?1:0,f=a.IsFixed?1:0,sc=a.Score,note=a.Note},tx);
        }
        var leftover=old.Where(id=>!keep.Contains(id)).ToList();
        if(leftover.Count>0)
            await c.ExecuteAsync("DELETE FROM answer WHERE id IN @ids;",new {ids=leftover},tx);
    }

    /// <summary>
    /// Đồng bộ danh sách câu con trực tiếp của <paramref name="parentId"/> theo
    /// <paramref name="children"/> hiện có (theo Id, sửa tại chỗ cùng đáp án); câu con mới
    /// được chèn cả cây, phần còn lại bị xóa (kèm đáp án).
    /// </summary>
    static async Task ReconcileChildrenAsync(SqliteConnection c,SqliteTransaction tx,int parentId,List<ImportQuestion> children,
                                              Func<int> nextQid,Func<int> nextAid) {
        // Matching is against direct children of this parent only. A child Id that belongs
        // elsewhere is inserted as a new tree.
        var oldChildIds=(await c.QueryAsync<long>("SELECT id FROM question WHERE parent_id=@p;",new {p=parentId},tx))
                       .Select(x=>(int)x).ToHashSet();
        var keep=new HashSet<int>();
        foreach(var ch in children) {
            if(ch.Id>0&&oldChildIds.Contains(ch.Id)) {
                // A kept child has its fields and answers synced here. Its own sub-questions are
                // not reconciled.
                await UpdateQuestionAsync(c,tx,ch.Id,ch);
                await ReconcileAnswersAsync(c,tx,ch.Id,ch.Answers,nextAid);
                keep.Add(ch.Id);
            }
            else
                await InsertQuestionTreeAsync(c,tx,ch,parentId,nextQid,nextAid);
        }
        var leftover=oldChildIds.Where(id=>!keep.Contains(id)).ToList();
        if(leftover.Count>0)
            await DeleteQuestionsCascadeAsync(c,tx,leftover);
    }

    /// <summary>Chèn toàn bộ cây (cha + con + đáp án) cho một câu mới tinh, gán Id mới.</summary>
    static async Task<int> InsertQuestionTreeAsync(SqliteConnection c,SqliteTransaction tx,ImportQuestion q,int? parentId,Func<int> nextQid,Func<int> nextAid) {
        // The parent id is taken before the children's ids, so a parent always has a smaller id
        // than its descendants inserted here.
        int id=nextQid();
        await c.ExecuteAsync(
            "INSERT INTO question(id,type,html,score,allowed_choices,parent_id,code,display_type,child_cols,question_group,note,child_count,mix_children) VALUES(@id,@t,@h,@s,@ac,@p,@code,@dt,@cc,@grp,@note,@kids,@mix);",
            new {id,t=q.QuestionType,h=q.HtmlContent,s=q.Score,ac=q.AllowedChoices,p=parentId,code=q.Code,
                 dt=q.DisplayType,cc=q.ChildCols,grp=q.QuestionGroup,note=q.Note,kids=q.InverseParent.Count,mix=q.MixChildren?1:0},tx);
        await InsertAnswersAsync(c,tx,id,q.Answers,nextAid);
        foreach(var ch in q.InverseParent)
            await InsertQuestionTreeAsync(c,tx,ch,id,nextQid,nextAid);
        return id;
    }

    /// <summary>
    /// Xóa danh sách câu cùng các câu con trực tiếp của chúng và đáp án của tất cả
    /// các câu đó.
    /// </summary>
    static async Task DeleteQuestionsCascadeAsync(SqliteConnection c,SqliteTransaction tx,IReadOnlyList<int> topIds) {
        // Nothing to delete. This also avoids running IN with an empty list.
        if(topIds.Count==0) return;
        var all=new List<int>(topIds);
        // Only one level of children is collected.
        var kids=await c.QueryAsync<long>("SELECT id FROM question WHERE parent_id IN @ids;",new {ids=topIds},tx);
        all.AddRange(kids.Select(x=>(int)x));
        // Answers go before their questions, so no answer row is left pointing at a deleted
        // question.
        await c.ExecuteAsync("DELETE FROM answer WHERE question_id IN @ids;",new {ids=all},tx);
        await c.ExecuteAsync("DELETE FROM question WHERE id IN @ids;",new {ids=all},tx);
    }

    // ================= SAO LƯU / NHÂN BẢN HÀNG LOẠT =================
    /// <summary>
    /// Tập <c>group_key</c> (đã trim, bỏ rỗng) của các phần trong đề <paramref name="testId"/>
    /// được đánh dấu giữ nguyên thứ tự (<c>fixed_order</c>).
    /// </summary>
    static async Task<HashSet<string>> FixedPartGroupsAsync(SqliteConnection c,SqliteTransaction tx,int testId)
        => (await c.QueryAsync<string>("SELECT group_key FROM test_part WHERE test_id=@t AND fixed_order<>0;",new {t=testId},tx))
           .Where(g=>!string.IsNullOrWhiteSpace(g)).Select(g=>g.Trim()).ToHashSet();

    /// <summary>
    /// Câu dùng chung bộ lựa chọn: loại 5, hoặc loại 6 với kiểu hiển thị 9.
    /// </summary>
    static bool SharesOptions(long type,long displayType) => type==(long)QuestionType.Matching||(type==(long)QuestionType.Paragraph&&displayType==QDisplay.ParagraphGrid);

    /// <summary>
    /// Sinh <paramref name="count"/> phiên bản của đề <paramref name="sourceTestId"/>, mỗi bản
    /// là một đề mới (<c>parent_id=sourceTestId</c>) cùng môn với bản gốc, mang mã mới không
    /// trùng mã đã có trong môn. Các câu gốc được chia thành các phân đoạn liên tiếp theo
    /// <c>question_group</c>; khi bật xáo câu, mỗi phân đoạn được xáo trong phạm vi của nó,
    /// trừ các phân đoạn có <c>fixed_order</c>. Trả về danh sách (id mới, mã). Toàn bộ
    /// trong một transaction.
    /// </summary>
    public async Task<IReadOnlyList<(int Id,string Code)>> PermuteTestAsync(int sourceTestId,int count,bool shuffleQuestions=true,bool shuffleAnswers=true,CancellationToken ct=default) {
        // Returns before taking the lock, and nothing is written.
        if(count<=0) return Array.Empty<(int,string)>();

        using(await WriteLockAsync(ct)) {
            await using var c=await OpenAsync(ct);
            await using var tx=(SqliteTransaction)await c.BeginTransactionAsync(ct);

            var subjId=await c.ExecuteScalarAsync<int?>("SELECT subject_id FROM test WHERE id=@id;",new {id=sourceTestId},tx);

            var rows=(await c.QueryAsync("SELECT tq.question_id, q.question_group FROM test_question tq JOIN question q ON q.id = tq.question_id WHERE tq.test_id=@t ORDER BY tq.display_index;",new {t=sourceTestId},tx)).ToList();
            // The early return leaves the transaction uncommitted, so nothing is written for a
            // test with no questions.
            if(rows.Count==0) return Array.Empty<(int,string)>();

            var parentQids=rows.Select(r=>(int)(long)r.question_id).ToList();
            var partRanges=new List<List<int>>();
            var rangeGroups=new List<string>();
            string? previousGroup=null;
            for(int i=0;i<rows.Count;i++) {
                // Null, empty and whitespace groups all normalise to "". Keys are trimmed so they
                // compare equal to FixedPartGroupsAsync results.
                string group=(string)rows[i].question_group;
                group=string.IsNullOrWhiteSpace(group)?"":group.Trim();
                // A new segment starts whenever the group changes, so a group appearing again
                // later forms its own segment. Example: groups A,A,B,A give [0,1],[2],[3].
                if(partRanges.Count==0||previousGroup!=group) {
                    partRanges.Add(new List<int>());
                    rangeGroups.Add(group);
                    previousGroup=group;
                }
                partRanges[^1].Add(i);
            }
            var fixedGroups=await FixedPartGroupsAsync(c,tx,sourceTestId);

            // Only codes in the same subject count as taken. Null and empty codes are ignored.
            var usedCodes=(await c.QueryAsync<string>("SELECT code FROM test WHERE subject_id=@sid AND code IS NOT NULL;",new {sid=subjId},tx))
                         .Where(s=>!string.IsNullOrEmpty(s)).Select(s=>s).ToHashSet();

            // Id counters are read once and shared by all versions in this call.
            int qidMax=await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM question;",null,tx);
            int aidMax=await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM answer;",null,tx);
            int tidMax=await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM test;",null,tx);

            var rnd=new Random();
            var results=new List<(int,string)>();
            for(int k=0;k<count;k++) {
                // Each version gets a new test row named after its code, with parent_id pointing
                // at the source.
                int newTestId=++tidMax;
                string code=NextCode(usedCodes,rnd);

                await c.ExecuteAsync(
                    "INSERT INTO test(id, code, subject_id, name, parent_id) VALUES(@id,@code,@sid,@name,@pid);",
                    new{id=newTestId,code=code,sid=subjId,name=code,pid=sourceTestId},tx);

                var order=new List<int>(parentQids.Count);
                for(int r=0;r<partRanges.Count;r++) {
                    // Copied so shuffling never reorders partRanges. Every version starts from the
                    // source order.
                    var part=new List<int>(partRanges[r]);
                    // Shuffling stays within a segment, so segments keep their relative order.
                    if(shuffleQuestions&&!fixedGroups.Contains(rangeGroups[r])) Shuffle(part,rnd);
                    order.AddRange(part);
                }
                int di=0;
                foreach(int srcIdx in order) {
                    // Each version gets its own copies of the questions, so versions never share
                    // question or answer rows.
                    int newQid=await CloneTopQuestionAsync(c,tx,parentQids[srcIdx],shuffleQuestions,shuffleAnswers,rnd,()=>++qidMax,()=>++aidMax);
                    // display_index runs from 0 in the new order.
                    await c.ExecuteAsync(
                        "INSERT INTO test_question(test_id,question_id,display_index) VALUES(@t,@q,@d);",
                        new{t=newTestId,q=newQid,d=di++},tx);
                }
                results.Add(((newTestId,code)));
            }

            await tx.CommitAsync(ct);
            return results;
        }
    }
}
