/*
 * Drives the client's main view model through whole sessions against the seeded server fixture.
 * The sessions cover connecting by address or by LAN discovery, signing in, answering and
 * flagging, submitting, proctor actions, assets served locally, and practical uploads. Each test
 * signs in with a different student code and ends with ShutdownPrefetch. Until polls a condition,
 * because pushes from the server reach the view model asynchronously. The collection attribute
 * makes these tests run one at a time with the other tests in that collection.
 */
using Avalonia.Headless.XUnit;
using PelbeTec.Client.App.ViewModels;
using PelbeTec.Client.Core;
using PelbeTec.Shared.Exam;
using PelbeTec.Tests.ExamServerTests;
using Xunit;

namespace PelbeTec.Tests.ClientApp;

/// <summary>
/// The client app's jobs through MainWindowViewModel, called as its views call it, against a seeded
/// exam server (ServerFixture: HS001 has password pw1, question 1 shows an asset, question 5 takes files).
/// </summary>
[Collection("Discovery port")]
public class ClientAppTests(ServerFixture fx) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// 600 rounds of 50 ms is about 30 seconds. The final check asserts, so a timeout fails the
    /// test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 600 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>
    /// Follows the views' order, manual connect then login, and requires the subject list screen.
    /// The password defaults to empty, which is how every code here except HS001 signs in.
    /// </summary>
    private async Task<MainWindowViewModel> SignedInAsync(string code, string password = "")
    {
        var vm = new MainWindowViewModel { ManualHost = "127.0.0.1", ManualPort = fx.Port.ToString() };
        await vm.ConnectManualCommand.ExecuteAsync(null);
        (vm.StudentCode, vm.Password) = (code, password);
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal(AppScreen.Subjects, vm.Screen);
        return vm;
    }

    /// <summary>
    /// Opens subject 1, which each code used with this helper is expected to have.
    /// </summary>
    private async Task<MainWindowViewModel> InExamAsync(string code)
    {
        var vm = await SignedInAsync(code);
        await vm.StartExamCommand.ExecuteAsync(vm.SubjectList.Subjects.Single(s => s.SubjectId == 1));
        Assert.Equal(AppScreen.Exam, vm.Screen);
        return vm;
    }

    [AvaloniaFact]
    public async Task C1_a_wrong_address_is_reported_and_a_server_found_on_the_LAN_connects()
    {
        // Set before the view model is created; the test then expects to find the fixture's server
        // among the discovered ones.
        Environment.SetEnvironmentVariable("PELBETEC_DISCOVERY_HOST", "127.0.0.1");
        // Nothing listens on port 1, so the connect fails, the screen stays on Connect, and an
        // error text is set.
        var vm = new MainWindowViewModel { ManualHost = "127.0.0.1", ManualPort = "1" };
        await vm.ConnectManualCommand.ExecuteAsync(null);
        Assert.Equal((AppScreen.Connect, true), (vm.Screen, vm.ConnectError?.Length > 0));

        await Until(() => vm.DiscoveredServers.Any(s => s.Offer.Port == fx.Port));
        await vm.ConnectServerCommand.ExecuteAsync(vm.DiscoveredServers.First(s => s.Offer.Port == fx.Port));
        Assert.Equal(AppScreen.Login, vm.Screen);
        // The client telemetry endpoint follows the server that was connected: its discovered host
        // and port plus /telemetry/client.
        Assert.Equal($"http://{vm.DiscoveredServers.First().Offer.Host}:{fx.Port}/telemetry/client", ClientTelemetryGate.Endpoint);
        vm.ShutdownPrefetch();
    }

    [AvaloniaFact]
    public async Task C2_a_wrong_password_is_refused_and_the_right_one_lists_the_subjects()
    {
        var vm = new MainWindowViewModel { ManualHost = "127.0.0.1", ManualPort = fx.Port.ToString() };
        await vm.ConnectManualCommand.ExecuteAsync(null);
        (vm.StudentCode, vm.Password) = ("HS001", "wrong");
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal(AppScreen.Login, vm.Screen);
        Assert.False(string.IsNullOrEmpty(vm.LoginError));

        vm.Password = "pw1";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal(AppScreen.Subjects, vm.Screen);
        // The list is compared as a sequence, so HS001 must see subjects 1 and 2 in that order.
        Assert.Equal([1, 2], vm.SubjectList.Subjects.Select(s => s.SubjectId));
        vm.ShutdownPrefetch();
    }

    [AvaloniaFact]
    public async Task C3_answers_flags_and_moves_reach_the_paper_and_the_server()
    {
        var vm = await InExamAsync("HS002");
        var cid = vm.SubjectList.Subjects[0].CandidateId;
        Assert.Equal(5, vm.Questions.Count);
        Assert.Matches(@"^00:\d\d:\d\d$", vm.TimeRemainingText);

        // Question ids 2 and 4 are answered here; these are the same values checked later on the
        // server.
        vm.ApplyWebAnswer(2, "3");
        vm.ApplyWebAnswer(4, "15");
        vm.SetFlag(2, true);
        // Navigating to the fourth question (index 3) and then pressing Next must land on the
        // fifth (index 4).
        vm.NavigateToQuestionCommand.Execute(vm.Questions[3]);
        vm.NextCommand.Execute(null);
        Assert.True(vm.HasFlaggedQuestions);
        Assert.True(vm.Questions[4].IsCurrent);
        Assert.True(vm.Questions[1].IsAnswered);

        // The server copy is still polled after the flush, because its state is read from outside
        // the client's call.
        await vm.FlushBeforeCloseAsync();
        await Until(() => fx.Server.State.GetAnswers(cid) is var a && a.GetValueOrDefault(2) == "3" && a.GetValueOrDefault(4) == "15");
        vm.ShutdownPrefetch();
    }

    [AvaloniaFact]
    public async Task C4_submitting_shows_the_result()
    {
        var vm = await InExamAsync("HS003");
        vm.ApplyWebAnswer(2, "3");
        await fx.Server.ApplyPenaltyAsync(vm.SubjectList.Subjects[0].CandidateId, 25);
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(AppScreen.Result, vm.Screen);
        // TotalScore stays 1.0 although a penalty of 25 was applied, so the deduction shows only
        // in the headline score that the ring is checked against.
        Assert.Equal(1.0, vm.ResultDetail?.TotalScore);
        Assert.True(vm.HasReviewQuestions);
        // The ring reads the percent of the score it stands beside, after the deduction.
        Assert.Equal(100 * vm.ResultHeadlineScore / vm.ResultDetail!.MaxScore, vm.ResultRingPercent);
        Assert.NotEqual(vm.ResultDetail.Percent, vm.ResultRingPercent);
        vm.ShutdownPrefetch();
    }

    [AvaloniaFact]
    public async Task C5_proctor_message_added_time_and_collect_reach_the_exam_screen()
    {
        var vm = await InExamAsync("HS004");
        var cid = vm.SubjectList.Subjects[0].CandidateId;
        await fx.Server.MessageCandidateAsync(cid, "eyes on your paper");
        await fx.Server.AddTimeToCandidatesAsync([cid], 120);
        // Both pushes are awaited by polling, because they arrive on the view model's own
        // schedule.
        await Until(() => vm.ProctorMessage == "eyes on your paper" && vm.NoticeText is not null);

        // Collecting from the server side has to take the client to its result with no user
        // action.
        await fx.Server.ForceCollectCandidateAsync(cid, "time");
        await Until(() => vm.Screen == AppScreen.Result && vm.ResultDetail is not null);
        vm.ShutdownPrefetch();
    }

    [AvaloniaFact]
    public async Task C5_a_suspended_candidate_let_back_in_leaves_the_lock_card()
    {
        var vm = await InExamAsync("HS007");
        var cid = vm.SubjectList.Subjects[0].CandidateId;
        // Suspension must lock the machine and leave the exam for the result screen; resetting the
        // candidate must undo both and let subject 1 be entered again.
        await fx.Server.SuspendCandidateAsync(cid, "phone");
        await Until(() => vm.IsMachineLocked && vm.Screen == AppScreen.Result);

        fx.Server.ResetCandidate(cid);
        await Until(() => !vm.IsMachineLocked && vm.Screen == AppScreen.Subjects);
        Assert.True(vm.SubjectList.Subjects.Single(s => s.SubjectId == 1).CanEnter);
        vm.ShutdownPrefetch();
    }

    [AvaloniaFact]
    public async Task C6_the_paper_assets_come_through_the_local_asset_server()
    {
        var vm = await InExamAsync("HS005");
        // The paper loads through a local server, not the exam server, and a picture fetched there
        // must match the fixture's bytes exactly.
        Assert.NotEqual(fx.BaseUrl, vm.WebBaseUrl);
        using var http = new HttpClient();
        Assert.Equal(fx.Picture, await http.GetByteArrayAsync(vm.WebBaseUrl!.TrimEnd('/') + "/assets/pic.png"));
        vm.ShutdownPrefetch();
    }

    [AvaloniaFact]
    public async Task C7_C8_a_practical_file_and_a_voice_recording_are_uploaded()
    {
        var stubs = Path.Combine(FindRoot(), "stubs", "audio");
        // Puts the stub audio tools first on the search path so recording uses them; ":" is the
        // Unix path separator.
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        var vm = await InExamAsync("HS006");
        var cid = vm.SubjectList.Subjects[0].CandidateId;
        // The candidate's work area is LocalApplicationData/PelbeTecExam/work/<candidate id>/<one
        // folder>; Single fails if there are no folders or several.
        var work = Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelbeTecExam", "work", cid.ToString())).Single();
        File.WriteAllText(Path.Combine(work, "work.txt"), "my answer");
        // Where the server keeps handed-in practical files:
        // practical/<subject>/<candidate>/<question 5>.
        var server = Path.Combine(fx.Dir, "practical", "1", cid.ToString(), "5");
        // Writing a file into the work folder is enough for it to be uploaded and for question 5
        // to count as answered.
        await Until(() => File.Exists(Path.Combine(server, "work.txt")) && vm.Questions[4].IsAnswered);

        vm.StartRecording(5);
        await Task.Delay(500);
        await vm.StopRecordingAsync(5);
        // A WAV file starts with the four ASCII bytes "RIFF", which shows the recording reached
        // the server as audio.
        Assert.StartsWith("RIFF", File.ReadAllText(Path.Combine(server, "GhiAm.wav"))[..4]);
        vm.ShutdownPrefetch();
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "PelbeTec.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
