/*
 * Runs end-to-end checks against one seeded exam server that ServerFixture starts once for the
 * class. The fixture builds and patches the database, writes an asset file, picks a free port and
 * starts the server. Each test then opens its own hub connections under its own student codes and
 * machine ids. Answers and active sessions are therefore shared server state across the tests, but
 * candidates are not. The session-cap test first waits for earlier hubs to go, and the restart
 * test starts and restarts a server of its own rather than using the fixture's.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using PelbeTec.Client.Core;
using PelbeTec.Client.Core.Prefetch;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;
using PelbeTec.Telemetry;
using Xunit;

namespace PelbeTec.Tests.ExamServerTests;

/// <summary>
/// A seeded exam on a free port of 127.0.0.1: HS001 has a password, question 1 shows an asset,
/// question 5 takes files (practical), HS018 has no test assigned in subject 1.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public ExamServer Server { get; } = new() { ExamName = "Test exam" };
    /// <summary>
    /// One temporary folder holds the exam database, the served assets folder, per-test local
    /// stores and the server's practical uploads, which land under its practical subfolder.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("pt-server").FullName;
    public int Port { get; private set; }
    /// <summary>
    /// Random content, so a byte-for-byte match after the prefetch round trip can only come from
    /// the real file, and its SHA-256 names it in the paper's asset keys.
    /// </summary>
    public byte[] Picture { get; } = RandomNumberGenerator.GetBytes(50_000);

    public async ValueTask InitializeAsync()
    {
        var db = Path.Combine(Dir, "exam.db");
        // The repository block closes before the raw connection below opens, so seeding and
        // HS001's password are in place before the rows are patched.
        using (var repo = new ExamRepository(db))
        {
            await repo.InitializeAsync();
            await repo.SeedLoadAsync();
            await repo.SetStudentPasswordAsync(1, "pw1");
        }
        // Pooling=False makes disposing the connection close the file, so no pooled handle stays
        // open on it when the server opens the same database.
        using (var c = new SqliteConnection($"Data Source={db};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // Moves every test into subject 1, adds the asset image to question 1, makes question
            // 5 a file-taking practical question, and clears the test assigned to candidate
            // SV0035.
            cmd.CommandText = "UPDATE test SET subject_id=1; UPDATE question SET html=html||'<img src=\"assets/pic.png\">' WHERE id=1;" +
                              "UPDATE question SET type=4, display_type=5 WHERE id=5; UPDATE candidate SET test_id=0 WHERE sbd='SV0035';";
            cmd.ExecuteNonQuery();
        }
        // The image is written under the exam folder's assets, matching the relative src added to
        // question 1, so the server can list and serve it for prefetch.
        Directory.CreateDirectory(Path.Combine(Dir, "assets"));
        File.WriteAllBytes(Path.Combine(Dir, "assets", "pic.png"), Picture);

        Port = TestPorts.Free();
        // The port goes through PELBETEC_PORT, so the variable has to be set before StartAsync for
        // the server and Port to agree.
        Environment.SetEnvironmentVariable("PELBETEC_PORT", Port.ToString());
        await Server.StartAsync(db);
    }

    public ValueTask DisposeAsync() => Server.DisposeAsync();

    /// <summary>
    /// The trailing slash matters: the prefetch downloader and the practical manager build their
    /// request URLs from this base.
    /// </summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>
    /// Connects only; the caller still signs in, since some tests try a wrong password first.
    /// </summary>
    public async Task<HubConnectionManager> ConnectAsync(string clientId)
    {
        var hub = new HubConnectionManager { ClientId = clientId };
        await hub.ConnectAsync("127.0.0.1", Port);
        return hub;
    }

    /// <summary>Signs a student in and joins subject 1 on the given machine.</summary>
    public async Task<(HubConnectionManager Hub, ExamPaperDto Paper)> JoinAsync(string code, string clientId)
    {
        var hub = await ConnectAsync(clientId);
        // An empty password is used because, among the seeded students, the fixture sets a
        // password only for HS001.
        Assert.True((await hub.LoginAsync(code, "", clientId))!.Ok);
        var join = await hub.JoinSubjectAsync(1, clientId);
        Assert.True(join!.Ok, join.Message);
        // Paper is taken as non-null because the join was just asserted Ok.
        return (hub, join.Paper!);
    }
}

// Every exam server answers discovery on UDP 45454: the tests that start one share a collection.
[Collection("Discovery port")]
public class ExamServerTests(ServerFixture fx) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A_student_signs_in_answers_submits_and_sees_the_result()
    {
        // Disposing the hub at the end of the test ends its session, which the session-cap test
        // waits on.
        await using var hub = await fx.ConnectAsync("pc-1");
        Assert.False((await hub.LoginAsync("HS001", "wrong", "pc-1"))!.Ok);
        Assert.True((await hub.LoginAsync("HS001", "pw1", "pc-1"))!.Ok);
        var subjects = (await hub.GetMySubjectsAsync())!.Subjects;
        // HS001 is expected in subjects 1 and 2, in that order, with subject 1 open for entry.
        Assert.Equal([1, 2], subjects.Select(s => s.SubjectId));
        Assert.True(subjects[0].CanEnter);

        var join = await hub.JoinSubjectAsync(1, "pc-1");
        Assert.Equal(5, join!.Paper!.Questions.Count);
        using var store = new LocalAnswerStore(Path.Combine(fx.Dir, "answers-1.db"));
        // The session queues answers in the local store and sends them on FlushAsync, with a
        // one-hour time limit.
        using var session = new ExamClientSession(hub, store, TimeSpan.FromHours(1));
        session.Begin(join.Paper.CandidateId, join.Paper.Attempt);
        // A true/false answer is a JSON map of option id to "1" or "0".
        session.SetAnswer(1, "{\"1\":\"1\",\"2\":\"0\"}");
        session.SetAnswer(2, "4");      // wrong, then corrected: the newer sequence wins
        session.SetAnswer(2, "3");
        session.SetAnswer(3, "6,8");
        session.SetAnswer(4, "15");
        await session.FlushAsync();
        // Zero pending means the server acknowledged every queued answer.
        Assert.Equal(0, session.PendingCount);

        var submitted = await hub.SubmitExamAsync();
        // With four of five questions answered, the server is expected to score 5 of a raw maximum
        // of 6.
        Assert.Equal((true, 5.0, 6.0), (submitted!.Ok, submitted.TotalScore, submitted.RawMax));
        session.SetAnswer(4, "16");     // too late: the paper is closed
        await session.FlushAsync();
        // The late answer is refused by the server, and the session keeps the reason as
        // LastRejected.
        Assert.Equal(AnswerReject.Closed, session.LastRejected);

        var result = await hub.GetMyResultAsync(1);
        // Four answered, because question 5, the practical one, was never answered.
        Assert.Equal((5.0, 4), (result!.Detail!.TotalScore, result.Detail.AnsweredCount));
    }

    [Fact]
    public async Task Prefetched_assets_decrypt_to_the_original_bytes()
    {
        // A different student and machine from the first test, so this join gets a fresh paper
        // with its AssetKeys.
        var (hub, paper) = await fx.JoinAsync("HS004", "pc-4");
        await using var _ = hub;
        // Lowercase hex SHA-256 of the file is the name used both in AssetKeys and in the prefetch
        // store.
        var sha = Convert.ToHexString(SHA256.HashData(fx.Picture)).ToLowerInvariant();
        var store = new PrefetchStore(Path.Combine(fx.Dir, "prefetch"));
        // The ticket from the hub authorizes the HTTP downloads; the fixed seed makes the
        // downloader's random choices repeat from run to run.
        using var downloader = new PrefetchDownloader(fx.BaseUrl, (await hub.GetPrefetchTicketAsync())!, store, null, new Random(1));

        // Downloads subject 1's assets with no wait; BytesDone equal to the picture's length shows
        // the one asset came down whole.
        var progress = await downloader.RunAsync(1, TimeSpan.Zero, CancellationToken.None);
        Assert.Equal(fx.Picture.Length, progress.BytesDone);
        // The base64 key sent with the paper decrypts the stored file, and the plain copy must
        // equal the original bytes.
        Assert.True(store.Decrypt(sha, Convert.FromBase64String(paper.AssetKeys![sha])));
        Assert.Equal(fx.Picture, File.ReadAllBytes(store.PlainPath(sha)!));

        // A made-up ticket gets no manifest, so assets reach only signed-in candidates.
        using var stranger = new PrefetchDownloader(fx.BaseUrl, "not-a-ticket", store, null, new Random(1));
        Assert.Null(await stranger.FetchManifestAsync(1, CancellationToken.None));
    }

    [Fact]
    public async Task A_practical_file_is_uploaded_to_the_question_folder_and_deleted_with_it()
    {
        var (hub, paper) = await fx.JoinAsync("HS005", "pc-5");
        await using var _ = hub;
        // The paper has a Practical section because the fixture made question 5 take files.
        using var practical = new PracticalSessionManager(paper.Practical!, fx.BaseUrl, paper.CandidateId);
        // There is one folder, for question 5, inside the manager's local work root.
        var local = Path.Combine(practical.WorkRoot, paper.Practical!.Folders.Single().FolderName, "work.txt");
        File.WriteAllText(local, "my answer");
        await practical.FlushAsync();

        // Server layout: practical, then subject id, candidate id and question id.
        var onServer = Path.Combine(fx.Dir, "practical", "1", paper.CandidateId.ToString(), "5", "work.txt");
        Assert.Equal("my answer", File.ReadAllText(onServer));
        // The answer stored for question 5 names the uploaded file.
        Assert.Contains("work.txt", fx.Server.State.GetAnswers(paper.CandidateId)[5]);
        File.Delete(local);
        // After a local delete, the next flush removes the server copy too.
        await practical.FlushAsync();
        Assert.False(File.Exists(onServer));
    }

    [Fact]
    public async Task Client_telemetry_is_taken_by_the_server()
    {
        // Points the client telemetry endpoint at the fixture's server before the queue is built.
        ClientTelemetryGate.SetConnected(fx.BaseUrl);
        var ctx = new TelemetryContext { App = "client", Version = "1", Endpoint = () => ClientTelemetryGate.Endpoint };
        var queue = new TelemetryQueue(Path.Combine(fx.Dir, "telemetry.db"), ctx);
        queue.EnqueueUnique("exam_joined", TelemetryPriority.Exam, "{}");

        // One event is sent and taken, and the server's acceptance empties the local queue.
        Assert.Equal(1, await new TelemetryFlusher(queue, ctx, () => true).FlushOnceAsync());
        Assert.Equal(0, queue.Count());
    }

    [Fact]
    public async Task The_free_tier_refuses_a_session_past_twenty()
    {
        // Polls up to 250 × 20 ms, about five seconds, so hubs disposed by earlier tests no longer
        // count against the cap.
        for (int i = 0; i < 250 && fx.Server.State.ActiveSessions > 0; i++) await Task.Delay(20);   // earlier tests' hubs
        var hubs = new List<HubConnectionManager>();
        try
        {
            LoginResult? refused = null;
            // At most FreeMaxConcurrent + 1 sign-ins, stopping at the first refusal.
            for (int i = 0; i <= LicenseService.FreeMaxConcurrent && refused is null; i++)
            {
                var hub = await fx.ConnectAsync($"cap-{i}");
                hubs.Add(hub);
                // The same student signs in from each new machine id, and each sign-in opens its
                // own session.
                if (await hub.LoginAsync("HS006", "", $"cap-{i}") is { Ok: false } r) refused = r;
            }
            Assert.NotNull(refused);
            // The refused sign-in is not counted, so the count stays exactly at the cap.
            Assert.Equal(LicenseService.FreeMaxConcurrent, fx.Server.State.ActiveSessions);
        }
        finally
        {
            // Disposing every hub frees the sessions again for later tests.
            foreach (var h in hubs) await h.DisposeAsync();
        }
    }

    [Fact]
    public async Task After_a_restart_the_live_list_counts_the_answers_given_before_it()
    {
        // A server of its own on a fresh seeded database, so the restart leaves the fixture's
        // server alone.
        var server = await ServerMembers.ServerMembersTests.StartAsync(r => r.SeedLoadAsync());
        await using (var hub = new HubConnectionManager { ClientId = "pc" })
        {
            await hub.ConnectAsync("127.0.0.1", server.Port);
            await hub.LoginAsync("HS001", "", "pc");
            Assert.True((await hub.JoinSubjectAsync(1, "pc"))!.Ok);
            // One answer is sent before the shutdown; the hub is disposed when the block ends.
            await hub.SubmitAnswerBatchAsync([new AnswerDto(1, 2, "3", 1)]);
        }
        await server.DisposeAsync();

        await using var again = new ExamServer();
        // The new server opens the same database file.
        await again.StartAsync(server.DbPath);
        // The dashboard's answered count for candidate 1 comes back from what was stored, not from
        // live sessions.
        Assert.Equal(1, again.BuildDashboard().Candidates.Single(c => c.Id == 1).Answered);
    }
}
