/*
 * Grades a candidate's answers by walking the catalog's question tree recursively, and stores
 * uploaded files for practical questions. GradeNode, SheetNode and NumberLeaves all work the same
 * way. A node with children recurses into them in catalog order, while a leaf takes the next
 * number from a counter held in a by-ref walk struct, so numbering stays consecutive across the
 * whole tree. The two grading walks also total earned and maximum score through
 * ScoringService.Grade and count non-blank answers. PracticalUploadFileAsync checks auth, question
 * ownership and the path, streams the body to a temporary file under a size cap, then moves it
 * into place and persists the manifest.
 */
using System.IO;
using Microsoft.AspNetCore.Http;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Practical;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core;

/// <summary>Persistent exam server: on-disk content, per-subject live state, locally
/// authoritative scoring.</summary>
public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>gradeNode: walks the question tree, accumulating leaf/answered/total/max and appending
    /// the candidate's detail items (parents become section headers).</summary>
    private void GradeNode(PelbeTec.Server.Core.Content.QuestionRecord q, string partScore, ref DetailWalk walk)
    {
        // A node with children is only a part header and is never scored itself; only leaves reach
        // ScoringService.Grade.
        var children = _catalog.ChildrenOf(q.Id);
        if (children.Count > 0)
        {
            // parent = part section header (prefixNumber = first leaf # of this part).
            int startN = walk.leafCount + 1;
            // Example: with 3 leaves already counted and 4 leaves under this part, startN is 4 and
            // endN is 7, giving the label "4-7".
            int endN = startN + _catalog.LeafCountOf(q) - 1;
            var inner = q.Html ?? string.Empty;
            int cn = startN;
            foreach (var ch in children)
            {
                // Each child's code in the parent HTML becomes that child's first leaf number, and
                // cn then advances by the child's leaf count. From 4, children with 2 and 3 leaves
                // get 4 and 6.
                inner = PelbeTec.Shared.Exam.HtmlTokens.ReplaceCodeWithNumber(inner, ch.Code, cn);
                cn += _catalog.LeafCountOf(ch);
            }
            // The header is added before the recursion so it comes ahead of its children's rows in
            // walk.items.
            walk.items.Add(new CandidateDetailItem(startN, inner, null, null, 0, 0, false
                , false, $"{startN}-{endN}", false, false, 0, null));
            foreach (var child in children) GradeNode(child, partScore, ref walk);
            return;
        }

        // Pre-increment: the first leaf is numbered 1, and leafCount ends as the number of leaves
        // visited.
        int n = ++walk.leafCount;

        // A missing answer leaves ans null; the question is still graded and its Score still adds
        // to max.
        walk.answers.TryGetValue(q.Id, out string? ans);
        if (!string.IsNullOrWhiteSpace(ans)) walk.answered++;
        bool autoScored = q.Type is QuestionType.SingleChoice or QuestionType.MultipleChoice or QuestionType.Judgement
            or QuestionType.Ordering or QuestionType.GraphicChoice;
        double earned = ScoringService.Grade(q, ans, partScore);
        walk.total += earned; walk.max += q.Score;

        // File-review item (uploaded folder / attach file): the candidate's file is reviewed
        // by the manager — expose the tree so the admin modal shows it under this row.
        if (PelbeTec.Shared.Exam.QDisplay.IsPracticalFile(q.Type, q.DisplayType))
        {
            // The essay-audio display type marks the file item as limited.
            bool limit = q.DisplayType == QDisplay.EssayAudio;
            // The candidate's stored files for this question are attached to the item so they can
            // be listed under its row.
            var files = PracticalFilesFor(walk.c.SubjectId, walk.c.Id, q.Id);
            walk.items.Add(new CandidateDetailItem(n, q.Html, null, null, earned, q.Score, false, autoScored,
                null, true, limit, q.Id, files));
            // File items return here and skip the answer, correct-answer and option descriptions.
            return;
        }

        // Matrix types show the raw answer string; every other type goes through DescribeAns.
        string? view = q.Type is QuestionType.MatrixChoice or QuestionType.MatrixWithChildren
            ? ans : DescribeAns(q, ans);
        // The correct flag needs an auto-scored type, a positive Score and full marks, so a
        // question worth 0 is never flagged correct.
        walk.items.Add(new CandidateDetailItem(n, q.Html, view, DescribeCorrect(q), earned, q.Score, autoScored && q.Score > 0 && earned >= q.Score, autoScored
            , null, false, false, 0, null, q.Type, BuildDetailOptions(q, ans), q.ChildCols));
    }


    /// <summary>Answer-sheet walk: one row per leaf question (number, short answer, earned/max, flags).</summary>
    private void SheetNode(PelbeTec.Server.Core.Content.QuestionRecord q, string partScore, ref SheetWalk walk)
    {
        var children = _catalog.ChildrenOf(q.Id);
        if (children.Count > 0)
        {
            // Parts add no row of their own; only their leaves appear on the sheet.
            foreach (var child in children) SheetNode(child, partScore, ref walk);
            return;
        }

        // The traversal and numbering match GradeNode, so from the same root a leaf gets the same
        // number in both walks.
        string number = (++walk.leafCount).ToString();
        walk.answers.TryGetValue(q.Id, out string? ans);
        bool hasAnswer = !string.IsNullOrWhiteSpace(ans);
        if (hasAnswer) walk.answered++;
        bool autoScored = q.Type is QuestionType.SingleChoice or QuestionType.MultipleChoice or QuestionType.Judgement
            or QuestionType.Ordering or QuestionType.GraphicChoice;
        double earned = ScoringService.Grade(q, ans, partScore);
        walk.total += earned; walk.max += q.Score;
        // A null short description is stored as an empty string.
        walk.rows.Add(new AnswerSheetRowDto(number, DescribeAnsShort(q, ans) ?? "", earned, q.Score,
            autoScored && q.Score > 0 && earned >= q.Score, autoScored, hasAnswer));
    }

    /// <summary>Trimmed value, or "_" when blank.</summary>
    internal static string OrPlaceholder(string? v)
    {
        // Whitespace-only or null input yields "_"; otherwise surrounding whitespace is trimmed.
        if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        return "_";
    }

    /// <summary>Assigns consecutive numbers to the leaf questions of the tree.</summary>
    private void NumberLeaves(PelbeTec.Server.Core.Content.QuestionRecord q, ref LeafNumbering numbering)
    {
        var children = _catalog.ChildrenOf(q.Id);
        if (children.Count > 0)
        {
            foreach (var child in children) NumberLeaves(child, ref numbering);
            return;
        }
        // Post-increment: the leaf takes the current counter, so numbering starts from whatever n
        // was initialised to.
        numbering.numberOf[q.Id] = numbering.n++;
    }

    /// <summary>
    /// Mutable per-question tally; the counters and OptionCounts start at zero or empty and are
    /// filled by the code that uses it.
    /// </summary>
    private sealed class ItemAgg
    {
        public required PelbeTec.Server.Core.Content.QuestionRecord Q { get; init; }   // child question (or the part itself)
        public required bool Scored { get; init; }                  // live, non-group question feeding the score
        public int Examinees, Answered, Correct;
        public readonly Dictionary<int, int> OptionCounts = new();
    }

    private sealed record CandItem(int Qid, double Score, bool Correct, IReadOnlySet<int> Selected);

    public sealed record PracticalEntry(long CandidateId, string Sbd, string FullName, int QuestionId,
                                        string FolderName, int FileCount, long TotalBytes);

    /// <summary>Stores one uploaded file of a practical question under the candidate's question folder
    /// (streamed through a ".uploading" temp file, capped at the subject's max file size).</summary>
    private async Task<IResult> PracticalUploadFileAsync(HttpContext ctx)
    {
        // Candidate and subject both come from authentication, not from the query.
        if (!TryAuth(ctx, out long candidateId, out int subjectId))
            return Results.Unauthorized();
        if (!int.TryParse((string?)ctx.Request.Query["qid"], out int questionId))
            return Results.BadRequest("Missing qid.");
        string? path = (string?)ctx.Request.Query["path"];
        if (string.IsNullOrWhiteSpace(path))
            return Results.BadRequest("Missing path.");
        // Question ownership is checked before any filesystem work.
        if (!IsFileQuestionOf(candidateId, questionId))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        string? rel = ExamServer.SanitizeRelPath(path);
        if (rel == null)
            return Results.BadRequest("Invalid path.");

        var subject = _catalogHolder.Current?.Subjects.GetValueOrDefault(subjectId);
        string[] ignore = PracticalDefaults.ParseIgnore(subject?.IgnorePatterns);
        // Ignored paths report success without writing anything.
        if (PracticalDefaults.IsIgnored(rel, ignore))
            return Results.Ok(new { ok = true });

        // A missing subject or a non-positive MaxFileMb falls back to 50 MB, which gives
        // 52,428,800 bytes; the 1024L factors keep the multiplication in long.
        int maxMb = subject == null || subject.MaxFileMb <= 0 ? 50 : subject.MaxFileMb;
        long limitBytes = maxMb * 1024L * 1024L;
        string dir = QuestionDir(subjectId, candidateId, questionId);
        Directory.CreateDirectory(dir);
        string dest = Path.Combine(dir, rel);
        // The trailing separator stops a sibling folder that shares the prefix from matching, and
        // any dest resolving outside dir is refused.
        string root = Path.GetFullPath(dir + Path.DirectorySeparatorChar);
        if (!Path.GetFullPath(dest).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // Writing to a temporary name keeps a partial upload from replacing an existing file.
        string tmp = dest + ".uploading";
        long total = 0;
        try
        {
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[81920];
                int read;
                while ((read = await ctx.Request.Body.ReadAsync(buf)) > 0)
                {
                    total += read;
                    // The limit is checked before the chunk that crosses it is written; the temp
                    // file is then deleted and 413 returned.
                    if (total > limitBytes)
                    {
                        fs.Close();
                        File.Delete(tmp);
                        return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                    }
                    await fs.WriteAsync(buf.AsMemory(0, read));
                }
            }
            // Any earlier upload at the same path is replaced.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }
        catch
        {
            // Cleanup failures are swallowed so the original exception is the one rethrown.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }

        // The manifest is persisted only after the file has been moved into place.
        PersistManifest(candidateId, subjectId, questionId);
        State.Log(Loc.F("core.practical_task_received_file_kb_candidat", rel, total / 1024d, candidateId, questionId));
        return Results.Ok(new { ok = true, size = total });
    }
}
