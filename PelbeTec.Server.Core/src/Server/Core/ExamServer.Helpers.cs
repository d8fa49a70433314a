using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using PelbeTec.Server.Core.Analysis;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;
using PelbeTec.Shared.Offline;

namespace PelbeTec.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    // ---- practical uploads ----

    /// <summary>Where a candidate's files for one practical question are kept.</summary>
    string QuestionDir(int subjectId, long candidateId, int questionId)
        => Path.Combine(ExamDir, "practical", subjectId.ToString(), candidateId.ToString(), questionId.ToString());

    /// <summary>Files a teacher put out for a practical question, handed to candidates as templates.</summary>
    string TemplateDir(int questionId) => Path.Combine(ExamDir, "templates", questionId.ToString());

    /// <summary>The candidate's uploaded files for a question, as paths relative to its folder.</summary>
    IReadOnlyList<string> PracticalFilesFor(int subjectId, long candidateId, int questionId)
    {
        var dir = QuestionDir(subjectId, candidateId, questionId);
        if (!Directory.Exists(dir)) return [];
        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Where(f => !f.EndsWith(".uploading", StringComparison.OrdinalIgnoreCase))
            .Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).Order().ToList();
    }

    /// <summary>Resolves the request's Bearer practical token to its candidate and subject.</summary>
    bool TryAuth(HttpContext ctx, out long candidateId, out int subjectId)
    {
        candidateId = 0; subjectId = 0;
        string auth = ctx.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            || !State.TryResolvePracticalToken(auth["Bearer ".Length..].Trim(), out var owner)) return false;
        (candidateId, subjectId) = owner;
        return true;
    }

    /// <summary>DELETE /practical/file: the candidate removed a file from the question folder.</summary>
    IResult PracticalDeleteFile(HttpContext ctx)
    {
        if (!TryAuth(ctx, out long candidateId, out int subjectId)) return Results.Unauthorized();
        if (!int.TryParse((string?)ctx.Request.Query["qid"], out int questionId)) return Results.BadRequest("Missing qid.");
        if (!IsFileQuestionOf(candidateId, questionId)) return Results.StatusCode(StatusCodes.Status403Forbidden);
        string? rel = SanitizeRelPath(ctx.Request.Query["path"]);
        if (rel == null) return Results.BadRequest("Invalid path.");
        var file = Path.Combine(QuestionDir(subjectId, candidateId, questionId), rel);
        if (File.Exists(file)) File.Delete(file);
        PersistManifest(candidateId, subjectId, questionId);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// GET /practical/template?qid=&amp;name=: a template file of a practical question the candidate sits, or the
    /// candidate's own uploaded copy of that name (so a new machine gets the candidate's work back).
    /// </summary>
    IResult PracticalTemplate(HttpContext ctx)
    {
        if (!TryAuth(ctx, out long candidateId, out int subjectId)) return Results.Unauthorized();
        if (!int.TryParse((string?)ctx.Request.Query["qid"], out int questionId)) return Results.BadRequest("Missing qid.");
        if (!IsFileQuestionOf(candidateId, questionId)) return Results.StatusCode(StatusCodes.Status403Forbidden);
        string? rel = SanitizeRelPath(ctx.Request.Query["name"]);
        var file = rel == null ? null : new[] { QuestionDir(subjectId, candidateId, questionId), TemplateDir(questionId) }
            .Select(d => Path.Combine(d, rel)).FirstOrDefault(File.Exists);
        return file != null ? Results.File(file, "application/octet-stream", Path.GetFileName(file)) : Results.NotFound();
    }

    /// <summary>
    /// The practical session a candidate gets with the paper, or null when the paper has no file question. Each folder
    /// lists its templates and the files the candidate already uploaded, which the client puts in the folder.
    /// </summary>
    internal PracticalSessionDto? PracticalSessionFor(CandidateRecord c, SubjectRecord s)
    {
        var leaves = _catalog!.PracticalLeavesFor(c);
        if (leaves.Count == 0) return null;
        var folders = leaves.Select(l =>
        {
            var dir = TemplateDir(l.Q.Id);
            var own = PracticalFilesFor(s.Id, c.Id, l.Q.Id);
            var templates = (Directory.Exists(dir)
                    ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/'))
                    : []).Union(own)
                .Select(n => new PracticalTemplateDto(n, $"practical/template?qid={l.Q.Id}&name={Uri.EscapeDataString(n)}", own.Contains(n))).ToList();
            return new PracticalFolderDto(l.Q.Id, Loc.F("core.practical_folder", l.No), templates);
        }).ToList();
        return new PracticalSessionDto(State.IssuePracticalToken(c.Id, s.Id), s.AutosaveSec, s.MaxFileMb,
            Practical.PracticalDefaults.ParseIgnore(s.IgnorePatterns), folders, Practical.PracticalDefaults.ProcessBlacklist);
    }

    // ---- answers in words ----

    static string Label(int index) => ((char)('A' + index)).ToString();

    static List<AnswerRecord> Ordered(QuestionRecord q) => q.Answers.OrderBy(a => a.DisplayIndex).ToList();

    static bool HasOptions(QuestionRecord q) => q.Type is QuestionType.YesNo or QuestionType.SingleChoice
        or QuestionType.MultipleChoices or QuestionType.Choices;

    /// <summary>The options the answer picks: the chosen ids, or for true/false the statements marked true.</summary>
    static HashSet<int> Chosen(QuestionRecord q, string? ans) => q.Type == QuestionType.YesNo
        ? ScoringService.TrueFalseMap(ans).Where(kv => kv.Value).Select(kv => kv.Key).ToHashSet()
        : ScoringService.Ids(ans).ToHashSet();

    /// <summary>Labels of the options, in display order, with their true/false mark for a true/false question.</summary>
    static string OptionsText(QuestionRecord q, Func<AnswerRecord, bool?> mark)
    {
        var o = Ordered(q);
        var parts = new List<string>();
        for (int i = 0; i < o.Count; i++)
            if (mark(o[i]) is { } m)
                parts.Add(q.Type == QuestionType.YesNo ? $"{Label(i)}: {(m ? "✓" : "✗")}" : m ? Label(i) : "");
        return string.Join(", ", parts.Where(p => p.Length > 0));
    }

    /// <summary>The candidate's answer in words: option labels, or the text they wrote.</summary>
    string? DescribeAns(QuestionRecord q, string? ans)
    {
        if (string.IsNullOrWhiteSpace(ans)) return null;
        if (QDisplay.IsPracticalFile(q.Type, q.DisplayType)) return HandedIn(q, ans);
        if (!HasOptions(q)) return Strip(ans);
        if (q.Type == QuestionType.YesNo)
        {
            var map = ScoringService.TrueFalseMap(ans);
            return OptionsText(q, a => map.TryGetValue(a.Id, out var v) ? v : null);
        }
        var chosen = ScoringService.Ids(ans);
        if (q.DisplayType == QDisplay.Arrange)
        {
            var o = Ordered(q);
            return string.Join(" → ", chosen.Select(id => o.FindIndex(a => a.Id == id)).Where(i => i >= 0).Select(Label));
        }
        return OptionsText(q, a => chosen.Contains(a.Id));
    }

    /// <summary>A practical or voice answer (the manifest of the uploaded files): the file names, or the recording.</summary>
    static string? HandedIn(QuestionRecord q, string ans)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(ans);
            var names = string.Join(", ", doc.RootElement.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("name").GetString()));
            if (names.Length == 0) return null;
            return q.DisplayType == QDisplay.EssayAudio ? Loc.F("core.voice_recording", names) : names;
        }
        catch { return Strip(ans); }
    }

    /// <summary>As <see cref="DescribeAns"/>, cut short for one cell of the answer sheet.</summary>
    string? DescribeAnsShort(QuestionRecord q, string? ans)
        => DescribeAns(q, ans) is { Length: > 40 } s ? s[..39] + "…" : DescribeAns(q, ans);

    /// <summary>The key in words: the correct options, or the accepted fill-in answers.</summary>
    string? DescribeCorrect(QuestionRecord q)
    {
        if (HasOptions(q)) return OptionsText(q, a => q.Type == QuestionType.YesNo || a.IsCorrected ? a.IsCorrected : null);
        return q.Type == QuestionType.FillText && q.Answers.Count > 0 ? string.Join(" | ", q.Answers.Select(a => Strip(a.Html))) : null;
    }

    /// <summary>Each option with whether it is right and whether the candidate chose it.</summary>
    IReadOnlyList<CandidateDetailOption>? BuildDetailOptions(QuestionRecord q, string? ans)
    {
        if (!HasOptions(q)) return null;
        var chosen = Chosen(q, ans);
        return Ordered(q).Select((a, i) => new CandidateDetailOption(Label(i), a.Html, a.IsCorrected, chosen.Contains(a.Id))).ToList();
    }

    /// <summary>Text of an HTML fragment: tags dropped, entities decoded, whitespace collapsed.</summary>
    static string Strip(string? html)
        => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<.*?>", " ")), @"\s+", " ").Trim();

    static string NormalizeGender(string gender) => GenderText.Normalize(gender);

    // ---- item analysis ----

    /// <summary>One candidate's row for reliability: each item's points, or for KR-20 1/0 for right/wrong.</summary>
    static double[] ItemRow(List<int> items, Dictionary<int, CandItem> perQ, bool kr20 = false)
        => items.Select(qid => perQ.TryGetValue(qid, out var it) ? (kr20 ? (it.Correct ? 1 : 0) : it.Score) : 0).ToArray();

    /// <summary>A top-level question's points, rightness and chosen options; the points of its leaves when it has children.</summary>
    CandItem ScoreItem(QuestionRecord q, IReadOnlyDictionary<int, string> answers, string? partScore)
    {
        var kids = _catalog!.ChildrenOf(q.Id);
        var ans = answers.GetValueOrDefault(q.Id);
        if (kids.Count == 0)
            return new CandItem(q.Id, ScoringService.Grade(q, ans, partScore), CheckerService.Correct(q, ans), Chosen(q, ans));
        var parts = kids.Select(k => ScoreItem(k, answers, partScore)).ToList();
        return new CandItem(q.Id, parts.Sum(p => p.Score), parts.All(p => p.Correct), new HashSet<int>());
    }

    static bool Answered(QuestionRecord q, IReadOnlyDictionary<int, string> answers, ExamCatalog cat)
        => !string.IsNullOrWhiteSpace(answers.GetValueOrDefault(q.Id)) || cat.ChildrenOf(q.Id).Any(k => Answered(k, answers, cat));

    // ---- offline submissions ----

    /// <summary>
    /// Applies a decrypted offline submission (caller holds the finalize gate): answers newer than those held
    /// are kept and logged, then the paper is graded and finalized.
    /// </summary>
    private OfflineImportResult ApplyOfflineLocked(CandidateRecord c, SubjectRecord s, OfflinePayload payload, int attempt)
    {
        HydrateAnswers(State, _repo, c.Id);
        var now = DateTime.UtcNow;
        int applied = 0;
        foreach (var a in payload.Answers)
        {
            if (!State.UpsertAnswer(c.Id, a.QuestionId, a.AnswersText, a.ClientSeq)) continue;
            applied++;
            _queue?.TryEnqueue(new AnswerUpserted(c.Id, a.QuestionId, a.AnswersText, a.ClientSeq, now));
            _queue?.TryEnqueue(new AnswerLogged(c.Id, a.QuestionId, a.AnswersText, a.ClientSeq, attempt, now));
        }
        var (raw, max) = ScoringService.GradeAll(c, State.GetAnswers(c.Id), _catalog!);
        var (converted, _, percent) = ScoreFormula.Evaluate(raw, max, s);
        if (State.TryFinalize(() => c, x =>
            {
                x.Status = "Finished";
                x.FinishedUtc = now;
                x.Result = new PaperStats(raw, max, converted, percent);
            }))
            State.NotifyFinalized(c.Id);
        State.Log(Loc.F("core.offline_submission_imported", c.Sbd, converted));
        int total = _catalog!.QuestionsFor(c).Sum(_catalog.LeafCountOf);
        return new OfflineImportResult(true, Loc.F("core.offline_submission_imported", c.Sbd, converted), c.Sbd, c.FullName,
            $"{converted:0.##}", payload.Answers.Count, applied, payload.Answers.Count - applied, State.AnsweredCount(c.Id), total);
    }

    // ---- the candidate's own result ----

    /// <summary>
    /// A finished candidate's result as the subject lets them see it: nothing (null) when it shows no score,
    /// the totals alone, or each question too, with the answers and the key at the most open setting.
    /// </summary>
    internal ResultDetailDto? ResultDetail(CandidateRecord c)
    {
        var cat = _catalog!;
        if (cat.SubjectFor(c) is not { } s || s.ViewScore <= (int)ViewScoreMode.No) return null;
        var answers = AnswersForView(State, _repo, c.Id);
        var view = (ViewScoreMode)s.ViewScore;
        int n = 0;
        ResultQuestionDto Node(QuestionRecord q, string? partScore)
        {
            var kids = cat.ChildrenOf(q.Id);
            if (kids.Count > 0)
            {
                var children = kids.Select(k => Node(k, partScore)).ToList();
                return new ResultQuestionDto(0, q.Type, q.Html, "", "", children.Sum(x => x.Score), children.Sum(x => x.MaxScore),
                    children.All(x => x.IsCorrect), children.Any(x => x.Graded), children);
            }
            var ans = answers.GetValueOrDefault(q.Id);
            bool graded = ScoringService.Count(q, ans).Of > 0;
            double earned = ScoringService.Grade(q, ans, partScore);
            bool withAnswers = view == ViewScoreMode.DetailWithAnswers;
            return new ResultQuestionDto(++n, q.Type, q.Html, withAnswers ? DescribeAns(q, ans) ?? "" : "",
                withAnswers ? DescribeCorrect(q) ?? "" : "", earned, q.Score, graded && q.Score > 0 && earned >= q.Score, graded);
        }
        var questions = cat.QuestionsFor(c).Select(q => Node(q, cat.PartScoreFor(c.TestId, q.Group))).ToList();
        var score = c.Score ?? 0;
        var final = ScoreFormula.ApplyPenalty(score, c.Penalty, s);
        var scale = s.MaxScore > 0 ? s.MaxScore : c.RawMax ?? 0;
        int duration = c.StartUtc is { } st && c.FinishedUtc is { } fin && fin > st ? (int)(fin - st).TotalSeconds : 0;
        return new ResultDetailDto(c.Id, s.Title, c.FullName, c.StudentCode, c.Sbd, score, scale, c.Percent ?? 0, s.PassScore,
            final >= s.PassScore, answers.Count(a => !string.IsNullOrWhiteSpace(a.Value)), n, c.FinishedUtc, s.ViewScore,
            view >= ViewScoreMode.Detail ? questions : [], c.RawScore ?? 0, c.RawMax ?? 0, c.Penalty,
            final, DurationSec: duration);
    }
}
