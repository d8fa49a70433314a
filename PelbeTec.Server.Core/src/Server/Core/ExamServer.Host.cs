/*
 * Hosts one exam: StartAsync opens the database, restores attempt numbers, starts a background
 * writer that drains the persistence queue, then builds the web host with the hub, asset and
 * upload endpoints, loads the catalog and starts discovery. Requests change state in memory and
 * enqueue persist events. WriteLoopAsync writes those events in batches. ReloadAsync waits for the
 * queue to empty, and the write gate keeps a catalog load from overlapping a batch write.
 * DisposeAsync stops things in reverse: discovery, then the host, then the queue and writer, then
 * the repository.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Discovery;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.Core.Prefetch;
using PelbeTec.Shared;
using PelbeTec.Shared.Discovery;

namespace PelbeTec.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// A shared empty answer map, used to grade a paper that has no handed-in answers.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> EmptyAnswers = new Dictionary<int, string>();

    /// <summary>The exam's name, sent with discovery offers.</summary>
    public string ExamName { get; init; } = "";

    public ServerState State { get; } = new();

    public string DbPath { get; private set; } = "";

    /// <summary>The folder of exam.db: assets, practical uploads and the exam's secret live here.</summary>
    string ExamDir => Path.GetDirectoryName(Path.GetFullPath(DbPath))!;

    private sealed class CatalogHolder
    {
        /// <summary>
        /// Volatile, so a catalog swapped on one thread is seen by readers on other threads without
        /// a lock.
        /// </summary>
        private volatile ExamCatalog? _current;
        public ExamCatalog? Current { get => _current; set => _current = value; }
    }

    private readonly CatalogHolder _catalogHolder = new();
    private readonly AssetManifestHolder _manifestHolder = new();
    private readonly AssetHashCache _assetHashes = new();
    private readonly ConcurrentDictionary<(long, int), object> _manifestLocks = new();
    private readonly ConcurrentDictionary<(long, int), long> _manifestSeq = new();
    /// <summary>
    /// Only one holder at a time: a batch write or a catalog load, never both together.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private Task? _writer;

    internal ExamCatalog? Catalog => _catalog;
    internal ExamRepository? Repo => _repo;
    internal PersistenceQueue? Queue => _queue;
    internal ExportKeyProvider? ExportKeys => _exportKeys;

    /// <summary>
    /// Opens the exam database, loads the catalog, starts the writer that makes queued changes durable,
    /// hosts the hub and the HTTP endpoints on all interfaces at <see cref="Port"/> and answers discovery.
    /// </summary>
    public async Task StartAsync(string dbPath)
    {
        DbPath = dbPath;
        _repo = new ExamRepository(dbPath);
        await _repo.InitializeAsync();
        _exportKeys = new ExportKeyProvider(Path.Combine(ExamDir, "export.key"));
        _queue = new PersistenceQueue();
        State.Queue = _queue;
        // Seeds each candidate's attempt number from storage, so attempts continue after a
        // restart.
        foreach (var (candidateId, attempt) in await _repo.LoadMaxAttemptsAsync())
            State.SetAttempt(candidateId, attempt);
        // The writer runs before the host starts, so events queued by the first requests are
        // drained.
        _writer = Task.Run(WriteLoopAsync);

        Port = NetworkDefaults.ServerPort;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Listens on every network interface, so clients on the LAN can connect.
        builder.WebHost.UseKestrel(o => o.ListenAnyIP(Port));
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(this);
        var app = builder.Build();
        _app = app;

        // Created first because PhysicalFileProvider needs its root folder to exist.
        Directory.CreateDirectory(AssetRoot);
        // Registered before the static file handler, so a refused asset request stops here with
        // 403 and never reaches the file provider.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/assets") && !IsAssetRequestAllowed(ctx))
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            await next();
        });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(AssetRoot), RequestPath = "/assets" });
        // The web root is optional; without the folder, only assets and endpoints are served.
        if (Directory.Exists(app.Environment.WebRootPath)) app.UseStaticFiles();
        app.MapHub<ExamHub>(NetworkDefaults.HubPath);
        MapPrefetchEndpoints(app);
        MapTelemetryEndpoint(app);
        app.MapPost("/practical/file", (Delegate)PracticalUploadFileAsync);
        app.MapDelete("/practical/file", PracticalDeleteFile);
        app.MapGet("/practical/template", PracticalTemplate);

        _hubContext = app.Services.GetRequiredService<IHubContext<ExamHub>>();
        // Loaded before the host starts, so the first request already sees a catalog; the loop
        // below also depends on it.
        await ReloadAsync();
        // The live list counts answers in memory: the answers given before a restart come back.
        foreach (var c in _catalog!.CandidatesById.Values) if (c.Status != "NotLogin") HydrateAnswers(State, _repo, c.Id);
        await app.StartAsync();

        _discovery = new DiscoveryResponder(
            () => new ServerOffer(Environment.MachineName, LanAddress.GetLocalIPv4(), Port, ExamName, DiscoveryProtocol.Version),
            State.Log);
        _discovery.Start();
        State.Log(Loc.F("core.exam_server_listening_on_port", Port));
    }

    public async ValueTask DisposeAsync()
    {
        if (_discovery is not null) await _discovery.DisposeAsync();
        if (_app is not null)
        {
            // A connected client's hub connection would hold the stop for the host's 30 s shutdown timeout.
            using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2))) await _app.StopAsync(stop.Token);
            await _app.DisposeAsync();
        }
        // The writer drains what is queued, then ends.
        _queue?.Complete();
        if (_writer is not null) await _writer;
        _repo?.Dispose();
    }

    /// <summary>Drains the persistence queue into the database in batches until the queue is completed.</summary>
    private async Task WriteLoopAsync()
    {
        var batch = new List<PersistEvent>();
        while (true)
        {
            // The batch is always empty here, because it is cleared after each write. A closed
            // queue ends the loop without losing a partial batch.
            try { batch.Add(await _queue!.ReadAsync(CancellationToken.None)); }
            catch (ChannelClosedException) { return; }
            while (batch.Count < 1000 && _queue.TryRead(out var e)) batch.Add(e);
            await _writeGate.WaitAsync();
            try { await _repo!.WriteBatchAsync(batch); }
            catch (Exception ex) { State.Log(Loc.F("core.could_not_save_changes", ex.Message)); }
            finally { _writeGate.Release(); }
            batch.Clear();
        }
    }

    /// <summary>Reloads the catalog from the database once the queued changes are written.</summary>
    private async Task ReloadAsync()
    {
        if (_repo is null) return;
        while (_queue is { Count: > 0 }) await Task.Delay(10);
        await _writeGate.WaitAsync();
        try { _catalog = await _repo.LoadCatalogAsync(); }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Sorted by id. With no exam open, the list is empty.
    /// </summary>
    public IReadOnlyList<SubjectRecord> SubjectList()
        => _catalog?.Subjects.Values.OrderBy(s => s.Id).ToList() ?? [];

    public IReadOnlyList<ScheduleRecord> SchedulesOf(int subjectId)
        => _catalog?.Schedules.Where(s => s.SubjectId == subjectId).ToList() ?? [];

    private List<CandidateRecord> CandidatesOf(int subjectId)
        => _catalog?.CandidatesById.Values.Where(c => c.SubjectId == subjectId).ToList() ?? [];

    private List<int> SubjectTestIds(int subjectId)
        => _catalog?.TestsBySubject.GetValueOrDefault(subjectId) ?? [];

    /// <summary>The test versions dealt to a subject's candidates: its root tests' variants (or the roots), with questions.</summary>
    private List<int> SubjectCodeTests(int subjectId) => CodesForRoots(SubjectTestIds(subjectId).Where(IsRootTest));

    /// <summary>
    /// With no catalog, every test counts as a root. A test is also a root when it has no parent
    /// entry or its parent is null.
    /// </summary>
    private bool IsRootTest(int testId)
        => _catalog is null || !_catalog.TestParent.TryGetValue(testId, out var parent) || parent is null;
}
