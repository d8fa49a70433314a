/*
 * Checks the subject reports and the practical export, each test on a fresh server started from
 * the seeded exam. Candidates are driven through server calls rather than hub connections.
 * SitAsync assigns a test, marks every option of every question true or false, and stops the
 * candidate without penalty, so the reports see finished papers. The item-analysis test depends on
 * two versions of one imported QTI test mapping back to its original questions. The
 * candidate-analysis test applies a penalty before the stop, and the zip test places an essay
 * answer and an uploaded file where the export looks.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using PelbeTec.Server.App;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Library;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;
using Xunit;
using static PelbeTec.Tests.ServerMembers.ServerMembersTests;

namespace PelbeTec.Tests.ExamServerTests;

/// <summary>The subject reports over the seeded exam (subject 1 sat by SV0001, SV0003, …, none signed in).</summary>
[Collection("Discovery port")]
public class ReportTests
{
    /// <summary>The candidate sits the test, marks true the statement holding <paramref name="pick"/> (and the other
    /// false) in every question of the QTI sample, and hands in.</summary>
    private static async Task SitAsync(ExamServer server, long candidateId, int testId, string pick)
    {
        // The test is assigned first so that PreviewQuestions lists the questions this candidate
        // answers.
        await server.SetCandidatesTestAsync([candidateId], testId);
        // Builds a map of option id to "1" or "0", with "1" where the option's HTML contains pick;
        // for options reading yes and no with pick "yes", the first gets "1" and the second "0".
        foreach (var q in server.PreviewQuestions(testId))
            server.State.UpsertAnswer(candidateId, q.Id, "{" + string.Join(",", q.Options.Select(o => $"\"{o.Id}\":\"{(o.Html.Contains(pick) ? 1 : 0)}\"")) + "}", 1);
        // Stopping finishes the paper, and only finished papers are counted by the analyses.
        await server.StopCandidateNoPenaltyAsync(candidateId);
    }

    [Fact]
    public async Task Item_analysis_over_two_versions_gives_one_row_per_original_question_in_its_order()
    {
        await using var server = await StartAsync(r => r.SeedLoadAsync());
        // Imports a four-question QTI zip into subject 1 as the original test.
        var (tid, _) = await server.SaveImportedTestAsync(1, (await server.ParseQtiAsync(QtiZip(4))).Test, "Đề 1");
        var original = server.PreviewQuestions(tid).Select(q => q.Html).ToList();
        int shuffled;                                    // the first version sat holds the questions in another order
        // Versions are generated until one shows the questions in another order, so the check
        // below proves the reordering is undone.
        do shuffled = (await server.GenerateVariantsAsync(tid, 1))[0].Id;
        while (server.PreviewQuestions(shuffled).Select(q => q.Html).SequenceEqual(original));
        await SitAsync(server, 1, shuffled, "yes");
        // A second version is answered the opposite way, so each original question has one
        // candidate marking each statement.
        await SitAsync(server, 3, (await server.GenerateVariantsAsync(tid, 1))[0].Id, "no");

        // Subject 1 was sat by candidates 1 and 3, so the analysis covers two examinees.
        var a = (await server.BuildExamAnalysisAsync(1))!;
        Assert.Equal(original, a.Items.Select(i => i.Html));
        // Each original option was chosen once, whichever version showed it and where.
        Assert.All(a.Items, i => Assert.Equal((2, 1, 1, 1), (i.Examinees, i.Correct, i.Options[0].Count, i.Options[1].Count)));
    }

    [Fact]
    public async Task Candidate_analysis_counts_only_finished_papers_with_the_score_after_the_deduction()
    {
        await using var server = await StartAsync(r => r.SeedLoadAsync());
        // Candidate 1 answers question 2 with option 3, then takes a 25 penalty, then is stopped.
        server.State.UpsertAnswer(1, 2, "3", 1);
        await server.ApplyPenaltyAsync(1, 25);
        await server.StopCandidateNoPenaltyAsync(1);

        // Only candidate 1 finished, so FinishedCount is 1 and the single row is SV0001.
        var s = (await server.BuildStudentAnalysisAsync(1))!;
        Assert.Equal((1, "SV0001"), (s.FinishedCount, s.Students.Single().Sbd));
        // One right answer of five questions gives 20 percent.
        Assert.Equal(20, s.CohortPercent.Values.Single());   // 1 of 5 right
        var sheet = server.AnswerSheet(1)!;
        // The analysis uses the score after the deduction, the same value the answer sheet shows
        // as final.
        Assert.Equal(sheet.FinalScore, s.Students.Single().Score);
        Assert.NotEqual(sheet.Score, sheet.FinalScore);
    }

    [AvaloniaFact]
    public async Task The_practical_zip_holds_uploaded_files_and_essays_and_is_not_written_empty()
    {
        await using var server = await StartAsync(r => r.SeedLoadAsync());
        var test = new ImportTest { Name = "Essay", AssetScope = "" };
        // Question type 4 takes a written answer.
        test.Questions.Add(new ImportQuestion { QuestionType = 4, HtmlContent = "Write", Score = 1 });
        var (tid, _) = await server.SaveImportedTestAsync(1, test, "Essay");
        await server.SetCandidatesTestAsync([1], tid);
        server.State.UpsertAnswer(1, server.PreviewQuestions(tid).Single().Id, "My essay", 1);
        // Path pattern practical / subject 1 / candidate 3 / question 9, which the export is
        // expected to read.
        var upload = Path.Combine(server.ExamDirectory, "practical", "1", "3", "9", "work.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(upload)!);
        File.WriteAllText(upload, "my file");
        var app = Path.Combine(Directory.CreateTempSubdirectory("pt-zip").FullName, "app.db");
        // AppState needs the library repository and test store; both sit on a throwaway app
        // database.
        var state = new AppState(server, "Exam", new LibraryRepository(app), new LibraryTestStore(app));
        using var operate = new SubjectOperateViewModel(state, 1);

        var zipPath = Path.Combine(Path.GetDirectoryName(app)!, "work.zip");
        // The expected counts for subject 1, with one essay answer and one uploaded file, and the
        // zip written to zipPath.
        Assert.Equal((2, 1, 1), await operate.ExportPracticalAsync(zipPath));
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            // The essay is stored as text in a file named with the localized practical-folder
            // label for question 1, under the candidate's code.
            using var essay = new StreamReader(zip.GetEntry($"SV0001/{Loc.F("core.practical_folder", 1)}.txt")!.Open());
            Assert.Equal("My essay", essay.ReadToEnd());
            // The upload keeps its question folder under the candidate code.
            Assert.NotNull(zip.GetEntry("SV0003/9/work.txt"));
        }

        var none = Path.Combine(Path.GetDirectoryName(app)!, "none.zip");
        using var empty = new SubjectOperateViewModel(state, 2);
        // Subject 2 has nothing to export, so all counts are zero and no file is created.
        Assert.Equal((0, 0, 0), await empty.ExportPracticalAsync(none));
        Assert.False(File.Exists(none));
    }
}
