using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Discovery;
using PelbeTec.Server.Core.Dashboard;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared.Exam;
using Microsoft.AspNetCore.Builder;
using PelbeTec.Shared;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using System.Drawing.Imaging;
using AngleSharp;
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.FileProviders;
using SkiaSharp;


namespace PelbeTec.Server.Core;

/// <summary>
/// Embedded Kestrel host: lobby page, admin page, SignalR ExamHub, REST endpoints.
/// </summary>
public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// Gain alpha-if-deleted must clear over the current Cronbach's alpha before an item is flagged.
    /// It keeps the warning from firing on sampling noise.
    /// </summary>
    private const double AlphaGainEpsilon = 0.001;

    private WebApplication? _app;
    private DiscoveryResponder? _discovery;
    private ExamRepository? _repo;
    private IHubContext<ExamHub>? _hubContext;
    private PersistenceQueue? _queue = null;
    private ExportKeyProvider? _exportKeys;
    private bool _allowMobile;

    // Which question types are analysed per option — true-false, choice taking exactly one
    // option, choice taking several, and image choice. Fill-in, essay, matching and passage
    // questions have no options to count.
    private static bool IsChoice(QuestionType t)
        => t is QuestionType.DUNGSAI or QuestionType.PHANTUAN_OR
            or QuestionType.PHANTUAN_MANY or QuestionType.IMAGE;

    private static bool IsGraded(QuestionType t) => IsChoice(t) || t == QuestionType.FILL;

    /// <summary>
    /// Each finished candidate's answers as the sheets stored them — the server's memory first, the
    /// repository for anyone whose answers are not held any more. One lookup per candidate would be a query
    /// each, so this brings back exactly the candidates that are missing.
    /// </summary>
    private async Task<IReadOnlyDictionary<long, IReadOnlyDictionary<int, string>>> AnswersForReportAsync(
        IReadOnlyList<CandidateRecord> cands)
    {
        var result = new Dictionary<long, IReadOnlyDictionary<int, string>>(cands.Count);
        var missing = new List<long>();

        foreach (var c in cands)
        {
            var held = State.GetAnswers(c.Id);
            // An empty in-memory set counts as not held and falls through to the repository. So a
            // candidate who really answered nothing costs one database lookup.
            if (held.Count > 0) result[c.Id] = held;
            else missing.Add(c.Id);
        }

        // Without a repository, candidates with no answers in memory are left out of the result.
        // The caller then treats them as having empty answers.
        if (missing.Count > 0 && _repo != null)
        {
            var fromDb = await _repo.GetAnswersForCandidatesAsync(missing);
            foreach (var id in missing)
                result[id] = fromDb.TryGetValue(id, out var d) ? d : EmptyAnswers;
        }

        return result;
    }

    private static string TypeText(QuestionType t) => t switch
    {
        QuestionType.DUNGSAI => PelbeTec.Shared.Loc.T("common.true_false"),
        QuestionType.PHANTUAN_OR or QuestionType.IMAGE => PelbeTec.Shared.Loc.T("core.single_choice"),
        QuestionType.PHANTUAN_MANY => PelbeTec.Shared.Loc.T("core.multiple_answers"),
        QuestionType.FILL => PelbeTec.Shared.Loc.T("core.fill_in"),
        QuestionType.TUDUAN => PelbeTec.Shared.Loc.T("common.essay"),
        QuestionType.GHEPCAU => PelbeTec.Shared.Loc.T("core.matching"),
        QuestionType.DOANVAN => PelbeTec.Shared.Loc.T("core.passage"),
        _ => "?"
    };

    /// <summary>
    /// Item analysis of one subject's finished candidates: per question how often it was answered
    /// right, its discrimination, how each option was chosen, and the reliability of the whole test.
    /// </summary>
    public async Task<ExamAnalysisDto?> BuildExamAnalysisAsync(int subjectId)
    {
        if (_catalog == null) return null;
        var cat = _catalog;

        var subj = cat.Subjects.GetValueOrDefault(subjectId);
        // "Finished" rather than everyone tagged here: someone still in the room hasn't
        // answered all of it yet.
        var finished = cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId && c.Status == "Finished").ToList();

        // Every question of the tests the finished candidates sat, each once. A test version holds
        // copies of its source's questions, so a row is keyed by the original question.
        var order = new List<int>();              // original qid per row
        var agg = new Dictionary<int, ItemAgg>(); // original qid → numbers gathered across the cohort
        foreach (var testId in finished.Select(c => c.TestId).Distinct().OrderBy(id => id))
        foreach (var q in cat.QuestionsOf(testId))
        {
            // Tests of one subject can share questions, so a question is listed only once, under
            // the first test by id that holds it. This keeps the row order stable from one run to
            // the next.
            var rid = RowId(q);
            if (agg.ContainsKey(rid)) continue;
            order.Add(rid);
            agg[rid] = new ItemAgg { Q = cat.Questions.GetValueOrDefault(rid) ?? q, Scored = IsGraded(q.Type) };
        }
        // Rows are numbered as the original test numbers its questions: by the first test by id that holds
        // the original question, then its place there.
        var place = new Dictionary<int, (int, int)>();
        foreach (var (id, t) in cat.Tests.OrderBy(t => t.Key))
            for (int i = 0; i < t.QuestionIds.Count; i++) place.TryAdd(t.QuestionIds[i], (id, i));
        order = order.OrderBy(rid => place.GetValueOrDefault(rid, (int.MaxValue, 0))).ToList();

        // Each finished sheet scored question by question with its test's part scores.
        var answersById = await AnswersForReportAsync(finished);
        var perCand = new Dictionary<long, Dictionary<int, CandItem>>(finished.Count);
        var totals = new Dictionary<long, double>(finished.Count);
        foreach (var c in finished)
        {
            var answers = answersById.TryGetValue(c.Id, out var d) ? d : EmptyAnswers;
            var perQ = new Dictionary<int, CandItem>();
            foreach (var q in cat.QuestionsFor(c))
                AddCandidateItem(q, answers, perQ, cat.PartScoreFor(c.TestId, q.Group));
            perCand[c.Id] = perQ;
            totals[c.Id] = perQ.Values.Sum(it => it.Score);
        }

        // Upper and lower 27% of the finished cohort by score.
        var ranked = finished.OrderByDescending(c => c.Score ?? 0).ToList();
        // Groups hold 27% of the ranked cohort, rounded and never below one. With 10 finished
        // candidates, 10 × 0.27 = 2.7, which rounds to 3, so the top and bottom groups have 3
        // each. With 2 candidates the result is 1, so each group has a single sheet.
        var groupSize = Math.Max(1, (int)Math.Round(ranked.Count * 0.27));
        var top = ranked.Take(groupSize).ToList();
        // The bottom group is taken from the same ranking read backwards, so with fewer candidates
        // than two groups' worth the same sheets can sit in both groups.
        var bottom = ranked.AsEnumerable().Reverse().Take(groupSize).ToList();

        // Reliability runs over graded items only, in row order:
        // Cronbach's alpha and KR-20.
        var relItems = order.Where(qid => IsGraded(agg[qid].Q.Type)).ToList();
        var relIndex = new Dictionary<int, int>(relItems.Count);
        for (int i = 0; i < relItems.Count; i++) relIndex[relItems[i]] = i;

        // Alpha and KR-20 are computed over the same rows in the same item order. The kr20 flag
        // only changes how each row is built by ItemRow.
        var rel = CttStatistics.Reliability(finished.Select(c => ItemRow(relItems, perCand[c.Id])).ToList(), relItems.Count);
        // Only Alpha is kept from the KR-20 run. Its per-item values are not used.
        var kr20 = CttStatistics.Reliability(finished.Select(c => ItemRow(relItems, perCand[c.Id], kr20: true)).ToList(), relItems.Count).Alpha;
        // The standard error of measurement is the total's SD times √(1 − alpha). With SD 2.0 and
        // alpha 0.84 it is 2.0 × √0.16 = 0.8. A negative alpha is clamped so the root gets 1, and
        // it is blank when alpha could not be computed.
        var sem = rel.Alpha is { } a ? rel.TotalSd * Math.Sqrt(Math.Max(0, 1 - a)) : (double?)null;

        // How many times each answer was changed, per candidate and question.
        var changeMap = new Dictionary<(long, int), int>();
        if (_repo != null)
            foreach (var (cid, qid, swaps) in await _repo.LoadAnswerChangeCountsAsync(
                         finished.Select(c => c.Id).ToList()))
                changeMap[(cid, qid)] = swaps;

        var rows = new List<ItemAnalysisDto>(order.Count);
        int idx = 1;
        foreach (var rid in order)
        {
            var g = agg[rid];
            var q = g.Q;
            var examinees = finished.Where(c => perCand[c.Id].ContainsKey(rid)).ToList();
            var totalScores = examinees.Select(c => totals[c.Id]).ToList();

            double difficulty = g.Examinees > 0 ? (double)g.Correct / g.Examinees : 0;
            // Discrimination is the share of the upper group who got the item right minus the
            // share of the lower group who did. With 3 of 3 in the upper group and 1 of 3 in the
            // lower group, it is 1.0 − 0.33 = 0.67.
            double disc = Share(top, rid, it => it.Correct) - Share(bottom, rid, it => it.Correct);

            // Discrimination: correlation between the score on this item and the total score.
            double? pointBiserial = g.Scored ? CttStatistics.Pearson(examinees.Select(c => perCand[c.Id][rid].Score).ToList(), totalScores) : null;

            // Reliability once this one item is taken out ("alpha if item deleted");
            // blank for items outside the reliability set.
            double? alphaIfDeleted = relIndex.TryGetValue(rid, out var ii) ? rel.AlphaIfDeleted[ii] : null;

            // How many times candidates changed their answer on this question.
            double overwriteTotal = 0;
            int overwriteCands = 0;
            foreach (var c in examinees)
                if (changeMap.TryGetValue((c.Id, perCand[c.Id][rid].Qid), out var swaps))
                {
                    // A first answer counts as one change, so only the changes after it are added
                    // up. A count of 3 adds 2, and a count of 0 or 1 adds nothing. The average is
                    // taken over the candidates that have any count recorded, not over all
                    // examinees.
                    overwriteTotal += Math.Max(0, swaps - 1);
                    overwriteCands++;
                }
            double overwriteAvg = overwriteCands > 0 ? overwriteTotal / overwriteCands : 0;

            // Distractor analysis: how often each option was chosen, in the upper and lower groups,
            // and how choosing it correlates with the total score.
            var options = new List<ItemOptionDto>();
            if (IsChoice(q.Type))
            {
                int k = 0;
                foreach (var o in q.Answers.OrderBy(x => x.DisplayIndex))
                {
                    int chosen = g.OptionCounts.GetValueOrDefault(o.Id);
                    double chosenPct = g.Examinees > 0 ? chosen * 100.0 / g.Examinees : 0;
                    double upper = Share(top, rid, it => it.Selected.Contains(o.Id)) * 100;
                    double lower = Share(bottom, rid, it => it.Selected.Contains(o.Id)) * 100;
                    double? corr = g.Scored ? CttStatistics.Pearson(examinees.Select(c => perCand[c.Id][rid].Selected.Contains(o.Id) ? 1.0 : 0.0).ToList(), totalScores) : null;
                    // True-false options are never given an option issue, though they are still
                    // counted.
                    string? issue = g.Scored && q.Type != QuestionType.DUNGSAI ? CttStatistics.OptionIssue(o.IsCorrected, chosenPct, corr, g.Examinees) : null;
                    // Option labels follow display order, starting at 'A'. The upper-minus-lower
                    // gap is divided by 100 so it sits on the same 0–1 scale as disc.
                    options.Add(new ItemOptionDto(((char)('A' + k++)).ToString(), Strip(o.Html), chosen, chosenPct, o.IsCorrected, upper, lower, (upper - lower) / 100, corr, issue));
                }
            }

            DifficultyBand? difficultyBand = null;
            DiscriminationBand? discriminationBand = null;
            ItemQuality? quality = null;
            var warnings = new List<string>();
            string recommendation = "";

            // Bands, quality and warnings are left empty for ungraded items and for items nobody
            // sat, so those rows carry no recommendation.
            if (g.Scored && g.Examinees > 0)
            {
                // A discrimination that could not be computed is banded as 0.
                double correlation = pointBiserial ?? 0;
                difficultyBand = CttStatistics.Difficulty(difficulty);
                discriminationBand = CttStatistics.Discrimination(correlation);
                quality = CttStatistics.Quality(difficulty, correlation);
                warnings.AddRange(CttStatistics.ItemIssues(difficulty, correlation));
                // Alpha-if-deleted has to beat the current alpha by more than AlphaGainEpsilon.
                // With alpha 0.800, a value of 0.8015 is flagged but 0.8008 is not.
                if (alphaIfDeleted is { } loo && rel.Alpha is { } alpha && loo > alpha + AlphaGainEpsilon)
                    warnings.Add(CttStatistics.AlphaGainIssue(alpha, loo));
                foreach (var o in options) if (o.Issue != null) warnings.Add(PelbeTec.Shared.Loc.F("core.option", new object[]{o.Label, o.Issue}));
                recommendation = CttStatistics.Recommendation(quality.Value, options.Any(o => o.Issue != null));
            }

            rows.Add(new ItemAnalysisDto(
                idx++, q.Code, q.Html, TypeText(q.Type), q.Score,
                g.Examinees, g.Answered, g.Correct, difficulty, disc,
                overwriteAvg, g.Scored, pointBiserial, alphaIfDeleted, difficultyBand, discriminationBand, quality, recommendation,
                warnings, warnings.Count > 0, options));
        }

        // Only sheets that carry a score go into the mean and the score list. With none at all,
        // the mean is 0.
        var sheetScores = finished.Where(c => c.Score.HasValue).Select(c => c.Score!.Value).ToList();
        var mean = sheetScores.DefaultIfEmpty(0).Average();

        // The maximum score falls back through several sources in order: the subject's maximum,
        // then the largest raw maximum among the sheets, then the best sheet score rounded up, and
        // finally 10. The result is always positive.
        var total = subj?.MaxScore ?? 0;
        if (total <= 0) total = finished.Select(c => c.RawMax ?? 0).DefaultIfEmpty(0).Max();
        if (total <= 0 && sheetScores.Count > 0) total = Math.Ceiling(sheetScores.Max());
        if (total <= 0) total = 10;

        return new ExamAnalysisDto(subj?.Title ?? "", finished.Count, rows.Count, mean, rows,
            relItems.Count, rel.Alpha, kr20, sem, rel.TotalMean, rel.TotalSd,
            total, sheetScores);

        // The question a version's copy was made from; the question itself when it is no copy.
        static int RowId(QuestionRecord q) => q.SourceQuestionId ?? q.Id;

        // Scores one top-level question of a candidate's sheet and adds it to the cohort's numbers,
        // under the original question and with the options chosen on a copy counted as the originals.
        void AddCandidateItem(QuestionRecord q, IReadOnlyDictionary<int, string> answers, Dictionary<int, CandItem> perQ, string? partScore)
        {
            var item = ScoreItem(q, answers, partScore);
            item = item with { Selected = item.Selected.Select(id => q.Answers.FirstOrDefault(a => a.Id == id)?.SourceAnswerId ?? id).ToHashSet() };
            perQ[RowId(q)] = item;
            if (!agg.TryGetValue(RowId(q), out var g)) return;
            g.Examinees++;
            if (Answered(q, answers, cat)) g.Answered++;
            if (item.Correct) g.Correct++;
            foreach (var id in item.Selected) g.OptionCounts[id] = g.OptionCounts.GetValueOrDefault(id) + 1;
        }

        // The share of a group whose item satisfies the test; 0 for an empty group.
        double Share(List<CandidateRecord> group, int qid, Func<CandItem, bool> test)
            => group.Count == 0 ? 0 : group.Count(c => perCand[c.Id].TryGetValue(qid, out var it) && test(it)) / (double)group.Count;
    }

    private ExamCatalog? _catalog
    {
        get => _catalogHolder.Current;
        // Setting the catalog always rebuilds the asset manifests, so replacing the catalog and
        // rebuilding them cannot get out of step.
        set
        {
            _catalogHolder.Current = value;
            RebuildAssetManifests();
        }
    }

    public static string SubjectGroup(int subjectId) => $"subject:{subjectId}";
    public static string CandidateGroup(long candidateId) => $"candidate:{candidateId}";
    public static string StudentGroup(int studentId) => $"student:{studentId}";

    /// <summary>Tell every session of <paramref name="candidateId"/> — its personal group and, when the
    /// candidate belongs to a student, that student's group — that its subjects changed.</summary>
    private async Task NotifyMySubjectsChangedAsync(long candidateId)
    {
        // Nothing is sent while no exam is open or when the candidate is unknown.
        if (_hubContext is null || _catalog is null) return;
        if (!_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        await _hubContext.Clients.Group(CandidateGroup(candidateId))
            .SendAsync("MySubjectsChanged", c.SubjectId);
        if (c.StudentId is { } studentId)
            await _hubContext.Clients.Group(StudentGroup(studentId))
                .SendAsync("MySubjectsChanged", c.SubjectId);
    }

    /// <summary>
    /// The dashboard snapshot for the exam-list page; empty when no exam is open.
    /// </summary>
    public PelbeTec.Server.Core.Dashboard.DashboardSnapshot BuildDashboard()
        => _catalog != null
            ? PelbeTec.Server.Core.Dashboard.DashboardBuilder.Build(_catalog, State)
            : new PelbeTec.Server.Core.Dashboard.DashboardSnapshot(Array.Empty<PelbeTec.Server.Core.Dashboard.DashboardSubject>(), Array.Empty<PelbeTec.Server.Core.Dashboard.DashboardCandidate>());

    /// <summary>The subjects page's view: the subjects plus the totals
    /// its stats cards need.</summary>
    public PelbeTec.Server.Core.Dashboard.SubjectsOverview BuildSubjects()
        => _catalog != null
            ? PelbeTec.Server.Core.Dashboard.DashboardBuilder.BuildSubjects(_catalog, State)
            : new PelbeTec.Server.Core.Dashboard.SubjectsOverview(Array.Empty<PelbeTec.Server.Core.Dashboard.DashboardSubject>(), 0, 0, 0, 0);

    /// <summary>
    /// Make sure this candidate's answers are in memory, restoring them from the repository once.
    /// Without this, the first save after a server restart would rewrite every answer from an empty
    /// memory over what is still in the database.
    /// </summary>
    public static void HydrateAnswers(ServerState state, ExamRepository? repo, long candidateId)
    {
        if (repo == null) return;
        // Hydration is attempted at most once per candidate. A second call returns early even if
        // the first call found no rows.
        if (!state.TryBeginHydration(candidateId)) return;
        // Answers already in memory are newer than the stored rows, so they are never overwritten.
        if (state.HasAnswers(candidateId)) return;

        foreach (var row in repo.GetAnswerRowsForCandidate(candidateId))
            state.RestoreAnswer(row.CandidateId, row.QuestionId, row.AnswersText, row.ClientSeq);
    }

    /// <summary>The candidate's answers for display: memory if held, otherwise the stored rows.</summary>
    public static IReadOnlyDictionary<int, string> AnswersForView(ServerState state, ExamRepository? repo, long candidateId)
    {
        // The view never writes anything to memory. Stored rows are read fresh on each call when
        // memory is empty.
        if (state.HasAnswers(candidateId)) return state.GetAnswers(candidateId);
        if (repo == null) return EmptyAnswers;

        var answers = new Dictionary<int, string>();
        foreach (var row in repo.GetAnswerRowsForCandidate(candidateId))
            answers[row.QuestionId] = row.AnswersText;
        return answers;
    }

    /// <summary>
    /// A candidate's remaining time is the subject's time plus the subject's and the candidate's
    /// extra seconds added together. For example, 300 for the subject plus 120 for the candidate
    /// gives 420.
    /// </summary>
    internal static PelbeTec.Shared.Time.SubjectTimeInfo CombinedTime(SubjectRecord s, CandidateRecord c)
        => s.Time with { ExtraSeconds = s.Time.ExtraSeconds + c.ExtraSeconds };

    public async Task AddTimeToSubjectAsync(int subjectId, int seconds)
    {
        if (_catalog == null || !_catalog.Subjects.TryGetValue(subjectId, out var s)) return;

        // Seconds are added and never replaced, so a negative value takes time back. The new total
        // is persisted before clients are told.
        s.Time = s.Time with { ExtraSeconds = s.Time.ExtraSeconds + seconds };
        _queue?.TryEnqueue(new SubjectUpdated(subjectId, s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc));
        if (_hubContext != null)
            await _hubContext.Clients.Group(SubjectGroup(subjectId)).SendAsync("TimeAdjusted", s.Time);
        State.Log(PelbeTec.Shared.Loc.F("core.added_minutes_for_subject_extra_s", new object[]{seconds / 60d, s.Title, s.Time.ExtraSeconds}));
    }

    public async Task AddTimeToCandidateAsync(long candidateId, int seconds)
    {
        if (_catalog == null
            || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)
            || !_catalog.Subjects.TryGetValue(c.SubjectId, out var s)) return;

        c.ExtraSeconds += seconds;
        _queue?.TryEnqueue(new CandidateExtraUpdated(candidateId, c.ExtraSeconds));
        if (_hubContext != null)
            await _hubContext.Clients.Group(CandidateGroup(candidateId)).SendAsync("TimeAdjusted", CombinedTime(s, c));
        State.Log(PelbeTec.Shared.Loc.F("core.added_minutes_individually_for_individua", new object[]{seconds / 60d, c.Sbd, c.ExtraSeconds}));
    }

    public (bool, string) CanStartSubject(int subjectId)
        => _catalog != null
            ? SubjectStartGate.Evaluate(_catalog, subjectId)
            : (false, PelbeTec.Shared.Loc.T("core.no_exam_is_open"));

    public void StartSubject(int subjectId)
    {
        if (_catalog == null || !_catalog.Subjects.TryGetValue(subjectId, out var s)) return;

        // The gate is checked again here even if the caller already asked CanStartSubject, because
        // the catalog may have changed in between.
        var (ok, reason) = SubjectStartGate.Evaluate(_catalog, subjectId);
        if (!ok)
        {
            State.Log(PelbeTec.Shared.Loc.F("core.refused_to_open_subject", new object[]{s.Title, reason}));
            return;
        }

        // Starting a subject that is already testing still persists the status and broadcasts it
        // again. Only the telemetry is skipped, so it counts each start once.
        bool wasTesting = s.Status == "Testing";
        s.Status = "Testing";
        _queue?.TryEnqueue(new SubjectUpdated(subjectId, s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc));
        if (_hubContext != null)
            _ = _hubContext.Clients.All.SendAsync("SubjectStateChanged", subjectId, s.Status);
        State.Log(PelbeTec.Shared.Loc.F("core.started_subject", new object[]{s.Title}));

        if (!wasTesting)
        {
            // Telemetry must never keep a subject from starting.
            try
            {
                PelbeTec.Telemetry.Track.ExamStarted(CandidatesOf(subjectId).Count, 1);
            }
            catch
            {
            }
        }
    }
}
