/*
 * Integration tests of the exam server, used the way the client core's hub connection and
 * practical session manager use it, on the shared seeded fixture. Each test joins subject 1 with
 * its own student code and machine name. It then checks one server behaviour through both the
 * client's replies and the server's own state: stopping, queued commands, penalties, machine
 * switches, template files, test assignment or the answer sheet. The collection attribute runs
 * these tests one at a time with the others in that collection.
 */
using PelbeTec.Client.Core;
using PelbeTec.Shared;
using Xunit;

namespace PelbeTec.Tests.ExamServerTests;

/// <summary>Running an exam: a stopped paper, waiting commands, penalties and practical work, as the client core meets them.</summary>
[Collection("Discovery port")]
public class ExamRunTests(ServerFixture fx) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Sends all the answers as one batch, with client sequence numbers 1, 2 and so on in the order
    /// given.
    /// </summary>
    private static Task<BatchAck?> AnswerAsync(HubConnectionManager hub, long candidateId, params (int Qid, string Text)[] answers)
        => hub.SubmitAnswerBatchAsync(answers.Select((a, i) => new AnswerDto(candidateId, a.Qid, a.Text, i + 1)).ToList());

    [Fact]
    public async Task A_paper_the_proctor_stopped_is_handed_in_with_the_score_the_server_computed()
    {
        var (hub, paper) = await fx.JoinAsync("HS011", "pc-11");
        await using var _ = hub;
        // The answer "3" to question 2 earns the 1.0 that the submitted score is checked against.
        await AnswerAsync(hub, paper.CandidateId, (2, "3"));
        var collect = new TaskCompletionSource<string>();
        // The handler is attached before the stop, so the push cannot arrive unobserved.
        hub.ForceCollect += r => collect.TrySetResult(r);
        // A stop without a penalty only pushes ForceCollect; handing in is left to the client, as
        // done on the next lines.
        await fx.Server.StopCandidateNoPenaltyAsync(paper.CandidateId, "stop");
        await collect.Task.WaitAsync(TimeSpan.FromSeconds(5));

        var submitted = await hub.SubmitExamAsync();     // what the client does on ForceCollect
        Assert.Equal((true, 1.0), (submitted!.Ok, submitted.TotalScore));
        Assert.True((await hub.GetMyResultAsync(1))!.Ok);
    }

    [Fact]
    public async Task Commands_sent_while_the_candidate_was_away_arrive_once_the_paper_is_on_screen()
    {
        var (first, paper) = await fx.JoinAsync("HS013", "pc-13");
        // Disposing drops the connection. The loop waits until the server sees the candidate
        // offline, so the commands that follow are held rather than delivered.
        await first.DisposeAsync();
        while (fx.Server.State.IsOnline(paper.CandidateId)) await Task.Delay(20);
        await fx.Server.MessageCandidateAsync(paper.CandidateId, "while you were away");
        await fx.Server.ForceCollectCandidateAsync(paper.CandidateId, "time");

        await using var again = await fx.ConnectAsync("pc-13");
        var message = new TaskCompletionSource<string>();
        var collect = new TaskCompletionSource<string>();
        again.Message += m => message.TrySetResult(m);
        again.ForceCollect += r => collect.TrySetResult(r);
        await again.LoginAsync("HS013", "", "pc-13");
        Assert.True((await again.JoinSubjectAsync(1, "pc-13"))!.Ok);
        // Logging in and joining alone must not release the held commands; PaperReadyAsync is what
        // releases them.
        Assert.False(message.Task.IsCompleted || collect.Task.IsCompleted);   // not before the client has its paper

        await again.PaperReadyAsync();
        Assert.Equal("while you were away", await message.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("time", await collect.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task A_penalty_lowers_the_score_alike_in_the_list_the_answer_sheet_and_the_candidates_result()
    {
        var (hub, paper) = await fx.JoinAsync("HS012", "pc-12");
        await using var _ = hub;
        // These answers are worth 3.0 of 6. With a penalty of 25, 3.0 becomes 2.25, which is below
        // the pass score of 2.5, so the paper fails.
        await AnswerAsync(hub, paper.CandidateId, (2, "3"), (3, "6,8"));   // 3 of 6
        fx.Server.Subject(1)!.PassScore = 2.5;
        await fx.Server.ApplyPenaltyAsync(paper.CandidateId, 25);
        Assert.True((await hub.SubmitExamAsync())!.Ok);

        var result = (await hub.GetMyResultAsync(1))!.Detail!;
        Assert.Equal((2.25, false), (result.FinalScore, result.IsPassed));
        // The same 2.25 must appear in the subject list, the answer sheet and the dashboard, not
        // only in the candidate's result.
        Assert.Equal(2.25, (await hub.GetMySubjectsAsync())!.Subjects.Single(s => s.SubjectId == 1).Score);
        Assert.Equal(2.25, fx.Server.AnswerSheet(paper.CandidateId)!.FinalScore);
        Assert.Equal(2.25, fx.Server.BuildDashboard().Candidates.Single(c => c.Id == paper.CandidateId).SumScore);
    }

    [Fact]
    public async Task After_a_machine_switch_the_new_machine_gets_the_practical_files_and_their_tick_back()
    {
        var (first, paper) = await fx.JoinAsync("HS014", "pc-14a");
        await using var _ = first;
        var folder = paper.Practical!.Folders.Single().FolderName;
        string root;
        // The first machine writes and uploads a file, then its work folder is deleted so the
        // second machine starts with nothing.
        using (var a = new PracticalSessionManager(paper.Practical, fx.BaseUrl, paper.CandidateId))
        {
            root = a.WorkRoot;
            File.WriteAllText(Path.Combine(root, folder, "work.txt"), "my answer");
            await a.FlushAsync();
        }
        Directory.Delete(root, true);                    // the new machine has nothing yet

        await using var second = await fx.ConnectAsync("pc-14b");
        await second.LoginAsync("HS014", "", "pc-14b");
        // The first join from another machine only asks for a switch. After approval, a second
        // join returns the paper.
        await second.JoinSubjectAsync(1, "pc-14b");      // asks for the switch
        await fx.Server.ApproveSwitchAsync(paper.CandidateId);
        var moved = (await second.JoinSubjectAsync(1, "pc-14b"))!.Paper!;
        var hasFiles = new Dictionary<int, bool>();
        using var b = new PracticalSessionManager(moved.Practical!, fx.BaseUrl, moved.CandidateId, onFolderState: (q, has) => hasFiles[q] = has);
        await b.FlushAsync();
        Assert.Equal("my answer", File.ReadAllText(Path.Combine(b.WorkRoot, folder, "work.txt")));
        // The downloaded file has to be reported as question 5 having files.
        Assert.True(hasFiles[5]);
    }

    [Fact]
    public async Task A_template_alone_is_neither_answered_nor_handed_in_and_the_candidates_own_file_goes_up_once_across_restarts()
    {
        // Files under templates/5 are copied into question 5's folder but do not count as work.
        var templates = Directory.CreateDirectory(Path.Combine(fx.Dir, "templates", "5")).FullName;
        File.WriteAllText(Path.Combine(templates, "sheet.txt"), "fill me in");
        var (hub, paper) = await fx.JoinAsync("HS015", "pc-15");
        await using var _ = hub;
        var handedIn = Path.Combine(fx.Dir, "practical", "1", paper.CandidateId.ToString(), "5");
        var hasFiles = new Dictionary<int, bool>();
        string folder;
        using (var first = new PracticalSessionManager(paper.Practical!, fx.BaseUrl, paper.CandidateId, onFolderState: (q, has) => hasFiles[q] = has))
        {
            await first.FlushAsync();
            folder = Path.Combine(first.WorkRoot, paper.Practical!.Folders.Single().FolderName);
        }
        Assert.Equal("fill me in", File.ReadAllText(Path.Combine(folder, "sheet.txt")));
        Assert.False(hasFiles[5]);

        // A restart over the same folder must still treat the unchanged template as unanswered and
        // must not upload it.
        hasFiles.Clear();                                 // the client restarts over the same folder
        using var again = new PracticalSessionManager(paper.Practical!, fx.BaseUrl, paper.CandidateId, onFolderState: (q, has) => hasFiles[q] = has);
        await again.FlushAsync();
        Directory.Delete(templates, true);               // the other papers of this class get none
        Assert.False(hasFiles[5]);
        Assert.False(File.Exists(Path.Combine(handedIn, "sheet.txt")));

        // Editing the template makes it the candidate's own, so it is uploaded and ticked.
        File.WriteAllText(Path.Combine(folder, "sheet.txt"), "filled in");
        await again.FlushAsync();
        Assert.True(hasFiles[5]);
        Assert.Equal("filled in", File.ReadAllText(Path.Combine(handedIn, "sheet.txt")));

        // After the paper is reopened, a third session must not upload the file again, so the
        // server copy's write time has to stay the same.
        var sent = File.GetLastWriteTimeUtc(Path.Combine(handedIn, "sheet.txt"));
        var resumed = (await hub.JoinSubjectAsync(1, "pc-15"))!.Paper!;   // the paper opened again: the file is the candidate's own
        using var third = new PracticalSessionManager(resumed.Practical!, fx.BaseUrl, paper.CandidateId);
        await third.FlushAsync();
        Assert.Equal(sent, File.GetLastWriteTimeUtc(Path.Combine(handedIn, "sheet.txt")));
    }

    [Fact]
    public async Task A_candidate_left_without_a_test_holds_and_is_graded_against_the_test_served()
    {
        var (hub, paper) = await fx.JoinAsync("HS018", "pc-18");
        await using var _ = hub;
        await AnswerAsync(hub, paper.CandidateId, (2, "3"), (4, "15"));
        // The dashboard counts 2 answered out of 5 expected questions.
        Assert.Equal((2, 5), fx.Server.BuildDashboard().Candidates.Where(c => c.Id == paper.CandidateId).Select(c => (c.Answered, c.Expected)).Single());
        var submitted = await hub.SubmitExamAsync();
        Assert.Equal((2.0, 6.0), (submitted!.TotalScore, submitted.RawMax));

        using var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(fx.Dir, "exam.db")};Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = $"SELECT test_id FROM candidate WHERE id={paper.CandidateId};";
        // Polls for up to about 5 seconds (250 × 20 ms) for the candidate's test_id in the server
        // database to become 1, since it can still be 0 right after submitting.
        for (int i = 0; i < 250 && Convert.ToInt32(cmd.ExecuteScalar()) == 0; i++) await Task.Delay(20);
        Assert.Equal(1, Convert.ToInt32(cmd.ExecuteScalar()));
    }

    [Fact]
    public async Task The_answer_sheet_and_the_history_show_question_numbers_option_letters_and_uploaded_file_names()
    {
        var (hub, paper) = await fx.JoinAsync("HS016", "pc-16");
        await using var _ = hub;
        await AnswerAsync(hub, paper.CandidateId, (2, "3"));
        using var practical = new PracticalSessionManager(paper.Practical!, fx.BaseUrl, paper.CandidateId);
        File.WriteAllText(Path.Combine(practical.WorkRoot, paper.Practical!.Folders.Single().FolderName, "work.txt"), "my answer");
        await practical.FlushAsync();

        var rows = fx.Server.AnswerSheet(paper.CandidateId)!.Rows;
        // Row index 1 is question 2, whose answer "3" is shown as option letter A; row index 4 is
        // question 5, shown as the uploaded file name.
        Assert.Equal(("A", "work.txt"), (rows[1].Answer, rows[4].Answer));
        IReadOnlyList<PelbeTec.Server.Core.AnswerTimelineEntry> history = [];
        // Polls until the history holds two entries; Distinct then drops any repeated entries
        // before the comparison.
        for (int i = 0; i < 250 && history.Count < 2; i++, await Task.Delay(20))
            history = await fx.Server.AnswerTimelineAsync(paper.CandidateId);
        Assert.Equal([(2, "A"), (5, "work.txt")], history.Select(e => (e.Number, e.Answer)).Distinct());
    }
}
