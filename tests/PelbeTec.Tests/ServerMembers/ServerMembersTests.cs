/*
 * Drives ExamServer operations the way the server app's view models call them, with each test over
 * its own temporary exam.db. StartAsync can seed that file through ExamRepository first. It then
 * sets PELBETEC_PORT to a port that was just freed and starts the server on the file. QtiZip and
 * the inline QTI item supply import input. The port travels through a process-wide environment
 * variable, and xUnit does not run classes of the same "Discovery port" collection in parallel.
 */
using System.IO.Compression;
using ClosedXML.Excel;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;
using Xunit;

namespace PelbeTec.Tests.ServerMembers;

/// <summary>The ExamServer operations of the server app's pages, over a temporary exam.db, called as the view models call them.</summary>
[Collection("Discovery port")]
public class ServerMembersTests
{
    /// <summary>An exam server on a free port over a new exam.db, seeded first when asked.</summary>
    internal static async Task<ExamServer> StartAsync(Func<ExamRepository, Task>? seed = null)
    {
        // Each call gets a fresh temporary folder, so no two servers share a database file.
        var db = Path.Combine(Directory.CreateTempSubdirectory("pt-members").FullName, "exam.db");
        if (seed is not null)
        {
            // The repository's using scope ends with this block, so it is disposed before the
            // server opens the same file.
            using var repo = new ExamRepository(db);
            await repo.InitializeAsync();
            await seed(repo);
        }
        // NetworkDefaults.ServerPort reads this variable. The port was free only at the moment
        // TestPorts.Free released it, so another process could still take it before the server
        // binds.
        Environment.SetEnvironmentVariable("PELBETEC_PORT", TestPorts.Free().ToString());
        var server = new ExamServer();
        await server.StartAsync(db);
        return server;
    }

    /// <summary>A QTI zip of <paramref name="n"/> single-choice items Q1…Qn, B right in each.</summary>
    internal static string QtiZip(int n)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pt-qti").FullName, "test.zip");
        // In Create mode a ZipArchive allows one open entry at a time. The writer's using scope
        // ends with each loop pass, which closes the entry before the next CreateEntry.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        for (int i = 1; i <= n; i++)
        {
            using var w = new StreamWriter(zip.CreateEntry($"q{i}.xml").Open());
            // Every item is single choice with options A and B, and B is the correct response, so
            // a zip of n files gives n questions.
            w.Write($"""
<assessmentItem xmlns="http://www.imsglobal.org/xsd/imsqti_v2p1" identifier="Q{i}" title="Q{i}">
  <responseDeclaration identifier="RESPONSE" cardinality="single" baseType="identifier"><correctResponse><value>B</value></correctResponse></responseDeclaration>
  <itemBody><p>Question {i}</p><choiceInteraction responseIdentifier="RESPONSE" maxChoices="1">
    <simpleChoice identifier="A">no</simpleChoice><simpleChoice identifier="B">yes</simpleChoice></choiceInteraction></itemBody>
</assessmentItem>
""");
        }
        return path;
    }

    [Fact]
    public void A_QTI_inline_choice_blank_takes_the_text_of_its_right_choice()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pt-qti").FullName, "inline.xml");
        File.WriteAllText(path, """
<assessmentItem xmlns="http://www.imsglobal.org/xsd/imsqti_v2p1" identifier="IC1" title="Capital">
  <responseDeclaration identifier="RESPONSE" cardinality="single" baseType="identifier"><correctResponse><value>C2</value></correctResponse></responseDeclaration>
  <itemBody><p>The capital of France is <inlineChoiceInteraction responseIdentifier="RESPONSE">
    <inlineChoice identifier="C1">Lyon</inlineChoice><inlineChoice identifier="C2">Paris</inlineChoice></inlineChoiceInteraction>.</p></itemBody>
</assessmentItem>
""");
        // The correct response names C2, and the single answer carries that choice's text "Paris"
        // rather than its identifier.
        var q = Assert.Single(Server.Core.FormatImport.QtiConverter.Convert(path, Path.GetDirectoryName(path)!).Test.Questions);
        Assert.Equal("Paris", Assert.Single(q.Answers).HtmlContent);
    }

    [Fact]
    public async Task A_subject_is_added_and_configured()
    {
        await using var server = await StartAsync();
        // The later calls override these values. The config sets the title, mode 1 and 3600
        // seconds, then SetSubjectDurationAsync replaces the duration, so 1800 is expected.
        var id = await server.AddSubjectAsync("Toán", 0, 2700);
        await server.UpdateSubjectConfigAsync(id, "Toán 10", 1, 3600, null, false);
        await server.UpdateSubjectLayoutAsync(id, 2);
        await server.SetSubjectDurationAsync(id, 1800);

        var s = server.Subject(id)!;
        Assert.Equal(("Toán 10", 1, 1800, false, 2), (s.Title, (int)s.Time.Mode, s.Time.DurationSec, s.KioskMode, s.DisplayLayout));
        Assert.Equal([id], server.SubjectList().Select(x => x.Id));
    }

    [Fact]
    public async Task A_room_is_added_and_gets_its_grid()
    {
        await using var server = await StartAsync();
        var id = await server.AddRoomAsync("P101", 30, null, 0, 0, null);
        await server.SetRoomGridAsync(id, 5, 6);

        var r = Assert.Single(server.Rooms());
        Assert.Equal((id, "P101", 30, 5, 6), (r.Id, r.Name, r.Capacity, r.Rows, r.Cols));
    }

    [Fact]
    public async Task A_qti_test_links_to_a_slot_and_gets_variants_in_other_orders()
    {
        // The seeded data supplies subject 1, which the import, slot and variant calls below use.
        await using var server = await StartAsync(r => r.SeedLoadAsync());
        var parsed = await server.ParseQtiAsync(QtiZip(8));
        var (tid, count) = await server.SaveImportedTestAsync(1, parsed.Test, "Đề 1");
        Assert.Equal(8, count);

        // This links the test to slot 1 of subject 1, and the link reads back unchanged.
        await server.SaveTestSlotsAsync(1, [(tid, 1)]);
        Assert.Equal([(tid, 1)], server.TestSlotLinksOf(1));

        // Two generated variants plus the root make three entries, with the root listed first.
        // VariantCount counts only the two generated ones.
        var made = await server.GenerateVariantsAsync(tid, 2);
        Assert.Equal([true, false, false], server.TestVariants(tid).Select(v => v.IsRoot));
        Assert.Equal(2, server.SubjectTests(1).Single().VariantCount);
        var orders = made.Select(v => server.PreviewQuestions(v.Id).Select(q => q.Code).ToList()).ToList();
        var codes = server.PreviewQuestions(tid).Select(q => q.Code).ToList();
        // Once sorted, each variant holds the same question codes as the root, while the two
        // variants differ in order.
        Assert.All(orders, o => Assert.Equal(codes.Order(), o.Order()));
        Assert.NotEqual(orders[0], orders[1]);
    }

    [Fact]
    public async Task Timing_is_set_by_part()
    {
        await using var server = await StartAsync(r => r.SeedLoadAsync());
        var test = new ImportTest { Name = "Đề", AssetScope = "" };
        test.Parts.Add(new ImportPart { DisplayIndex = 0, GroupKey = "I", Html = "<p>Part I</p>" });
        test.Parts.Add(new ImportPart { DisplayIndex = 1, GroupKey = "II", Html = "<p>Part II</p>" });
        foreach (var g in new[] { "I", "I", "II" })
            test.Questions.Add(new ImportQuestion { QuestionType = 4, HtmlContent = "Q", Score = 1, QuestionGroup = g });
        var (tid, _) = await server.SaveImportedTestAsync(1, test, "Đề");

        Assert.Equal([("I", 2), ("II", 1)], server.TestParts(tid));
        // Mode 1 with the string "90,120" and 0 comes back as an equal TestTimingInfo record.
        await server.UpdateTestTimingAsync(tid, 1, "90,120", 0);
        Assert.Equal(new TestTimingInfo(1, "90,120", 0), server.TestTiming(tid));
        Assert.Equal(["<p>Part I</p>", "<p>Part II</p>"], server.PreviewGroupHtml(tid).Values);
    }

    [Fact]
    public async Task Seating_is_arranged_and_read_back()
    {
        await using var server = await StartAsync(async r =>
        {
            await r.SeedLoadAsync();
            // These are two schedules for subject 1; the seating below lists rooms 1 and 2, in
            // that order.
            await r.SaveSchedulesAsync(1, [(1, null, ""), (2, null, "")]);
        });
        var (tid, _) = await server.SaveImportedTestAsync(1, (await server.ParseQtiAsync(QtiZip(3))).Test, "Đề 1");
        var codes = (await server.GenerateVariantsAsync(tid, 2)).Select(v => v.Code).ToList();
        // A 4 by 5 grid gives room 1 twenty seats. All twenty placed candidates land there, and
        // room 2 stays empty.
        await server.SetRoomGridAsync(1, 4, 5);

        var a = await server.ArrangeSubjectAsync(1);
        Assert.Equal(20, a.Placed);
        var rooms = server.SubjectSeating(1);
        Assert.Equal([1, 2], rooms.Select(r => r.RoomId));
        Assert.Equal((4, 5, 20), (rooms[0].Rows, rooms[0].Cols, rooms[0].Cells.Count(c => c.Sbd != null)));
        // Every cell of room 1 carries the code of one of the two generated variants, never the
        // root's.
        Assert.All(rooms[0].Cells, c => Assert.Contains(c.Code, codes));
        Assert.DoesNotContain(rooms[1].Cells, c => c.Sbd != null);

        var xlsx = Path.Combine(Directory.CreateTempSubdirectory("pt-seat").FullName, "seating.xlsx");
        server.ExportSeating(1, xlsx);
        using var wb = new XLWorkbook(xlsx);
        // Row 3, column 1 of the first sheet holds the first seat: the candidate number and the
        // variant code on two lines.
        Assert.Equal("SV0001\n" + rooms[0].Cells[0].Code, wb.Worksheet(1).Cell(3, 1).GetString());
    }

    [Fact]
    public async Task An_answer_sheet_of_a_finished_candidate_scores_as_the_grading_does()
    {
        await using var server = await StartAsync(r => r.SeedLoadAsync());
        // These are answers by candidate 1 to questions 1, 2 and 3; stopping without penalty then
        // marks the candidate finished.
        server.State.UpsertAnswer(1, 1, """{"1":"1","2":"0"}""", 1);
        server.State.UpsertAnswer(1, 2, "3", 1);
        server.State.UpsertAnswer(1, 3, "6,8", 1);
        await server.StopCandidateNoPenaltyAsync(1);

        var sheet = server.AnswerSheet(1)!;
        Assert.Equal(("Finished", "SV0001", "A01", 3, 5), (sheet.Status, sheet.Sbd, sheet.TestCode, sheet.Answered, sheet.Total));
        // The per-question scores 1, 1, 2, 0, 0 sum to 4 out of a maximum of 6. FinalScore is also
        // 4, and the dashboard reports the same score as the sheet.
        Assert.Equal([1d, 1, 2, 0, 0], sheet.Rows.Select(r => r.Score));
        Assert.Equal((4d, 4d, 6d), (sheet.Score, sheet.FinalScore, sheet.MaxScore));
        Assert.Equal(sheet.Score, server.BuildDashboard().Candidates.Single(c => c.Id == 1).Score);
    }
}
