using PelbeTec.Client.Core;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;
using PelbeTec.Shared.Prefetch;

namespace PelbeTec.Client.Core.Prefetch;

/// <summary>
/// Owns the sitting's resource pipeline: the local service, the downloader, the per-subject gates and the
/// prefetch ticket.
/// </summary>
public sealed class PrefetchCoordinator : IDisposable
{
    private readonly PrefetchStore _store;
    private readonly Action<string>? _log;
    private readonly Random _rng = new();

    private LocalAssetServer? _local;
    private string? _serverBaseUrl;
    private string? _ticket;
    private HubConnectionManager? _hub;
    private CancellationTokenSource? _cts;

    /// <summary>Last manifest seen per subject — an event only matters when it changes it.</summary>
    private readonly Dictionary<int, SubjectAssetManifest> _manifests = new();

    /// <summary>Per-subject gate, held while a subject is downloaded and its manifest recorded, so two runs
    /// for the same subject never overlap.</summary>
    private readonly Dictionary<int, SemaphoreSlim> _gates = new();

    /// <summary>Jitter handed to the downloader for downloads triggered by a manifest change.</summary>
    public TimeSpan PushJitter { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>Jitter handed to the downloader for the download started by <see cref="BeginAsync"/>.</summary>
    public TimeSpan InitialJitter { get; set; } = TimeSpan.FromSeconds(5);

    public PrefetchCoordinator(PrefetchStore store, Action<string>? log = null)
    {
        _store = store;
        _log = log;
        // No sitting can be running in a fresh process — anything still on disk predates a crash.
        _store.Reset();
    }

    /// <summary>Base URL to navigate answer-sheet WebView2s to: the local service when it runs, otherwise the server.</summary>
    public string? WebBaseUrl => _local?.BaseUrl ?? _serverBaseUrl;

    /// <summary>
    /// Both are zero while no local server runs.
    /// </summary>
    public (int cache, int server) Served =>
        _local == null ? (0, 0) : (_local.ServedFromCache, _local.ServedFromServer);

    /// <summary>Distinct paths the local server has been asked for, with hit counts. See
    /// <see cref="LocalAssetServer.RequestCounts"/> for what this is and isn't.</summary>
    public IReadOnlyDictionary<string, int> RequestCounts => _local?.RequestCounts
        ?? new Dictionary<string, int>();

    /// <summary>Requests served from the proxy's own buffered cache.</summary>
    public int ServedFromProxyCache => _local?.ServedFromProxyCache ?? 0;

    /// <summary>Idempotent for the same server.</summary>
    public void Start(string serverBaseUrl)
    {
        // The same URL with a running server is a no-op. A new URL, or a failed earlier start,
        // restarts everything and wipes the store.
        if (_local != null && _serverBaseUrl == serverBaseUrl) return;

        Stop();
        _serverBaseUrl = serverBaseUrl;
        // Wiped before the new server starts, so nothing fetched for a previous server is served.
        _store.Reset();

        try
        {
            var server = new LocalAssetServer(_store, serverBaseUrl, _log);
            if (server.TryStart())
            {
                _local = server;
                return;
            }
            server.Dispose();
        }
        catch (Exception ex)
        {
            _log?.Invoke(Loc.F("cli.pre_download_cannot_start_the_local", ex.Message));
        }

        // Also reached after a failed start, so WebBaseUrl falls back to the server URL.
        _local = null; // answer sheets degrade to server-only delivery
    }

    /// <summary>
    /// Fetches the prefetch ticket and starts downloading the given subjects' resources in the background.
    /// </summary>
    public async Task BeginAsync(HubConnectionManager hub, IReadOnlyList<int> subjectIds)
    {
        if (_local == null || _serverBaseUrl == null || subjectIds.Count == 0) return;

        try
        {
            _hub = hub;
            var ticket = await hub.GetPrefetchTicketAsync();
            // An empty reply keeps the previous ticket; the method returns only if no ticket was
            // ever obtained.
            if (!string.IsNullOrEmpty(ticket)) _ticket = ticket;
            if (string.IsNullOrEmpty(_ticket)) return;

            // A second BeginAsync cancels the earlier run. Later manifest-change runs use the new
            // token.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            var runTicket = _ticket;
            _ = Task.Run(() => RunAllAsync(runTicket!, subjectIds, InitialJitter, ct), ct);
        }
        catch (Exception ex)
        {
            _log?.Invoke(Loc.F("cli.pre_download_failed_to_start", ex.Message));
        }
    }

    /// <summary>
    /// A subject's manifest changed on the server: download its resources again unless that version is
    /// already recorded.
    /// </summary>
    public void OnManifestChanged(int subjectId, string version)
    {
        // Change events are ignored until BeginAsync has obtained a ticket.
        if (_local == null || string.IsNullOrEmpty(_ticket)) return;

        // Already recorded at this version: nothing to do. The downloader checks again under the gate.
        if (IsRecorded(subjectId, version)) return;

        var ticket = _ticket!;
        // With no run started, this is CancellationToken.None, and Stop cannot cancel the run.
        var ct = _cts?.Token ?? CancellationToken.None;
        _log?.Invoke(Loc.F("cli.pre_download_resources_for_subject_chang", subjectId, version));

        // expectedVersion lets the run skip the subject if another run has recorded that version
        // while this one waited on the gate.
        _ = Task.Run(() => RunAllAsync(ticket, [subjectId], PushJitter, ct, expectedVersion: version), ct);
    }

    private async Task RunAllAsync(string ticket, IReadOnlyList<int> subjectIds, TimeSpan jitter,
        CancellationToken ct, string? expectedVersion = null)
    {
        try
        {
            // One downloader per run, disposed when the run ends.
            using var dl = new PrefetchDownloader(_serverBaseUrl!, ticket, _store, _log, _rng);

            foreach (var subjectId in subjectIds)
            {
                if (ct.IsCancellationRequested) return;

                // One run per subject at a time.
                var gate = GateFor(subjectId);
                // Throws OperationCanceledException on cancellation; the catch below treats that
                // as a normal end.
                await gate.WaitAsync(ct);
                try
                {
                    if (expectedVersion != null
                        && IsRecorded(subjectId, expectedVersion))
                        continue; // another run already downloaded this exact version

                    var progress = await dl.RunAsync(subjectId, jitter, ct);
                    // For example, with three subjects and 5 s of jitter, only the first subject
                    // waits.
                    jitter = TimeSpan.Zero; // jitter applies to the first subject only
                    var final = await dl.FetchManifestAsync(subjectId, ct);
                    // With no manifest, nothing is recorded or reported, so a later change event
                    // for this subject runs again.
                    if (final == null) continue;

                    lock (_manifests) _manifests[subjectId] = final;
                    _local?.SetManifest(final);

                    // Subjects without files aren't reported.
                    if (_hub != null && final.Files.Count > 0)
                        await _hub.ReportPrefetchAsync(subjectId, (int)Math.Round(progress.Percent), ct);
                }
                finally
                {
                    // Released in finally so a failed download never leaves the subject locked.
                    gate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // sitting ended mid-download — not an error
        }
        catch (Exception ex)
        {
            _log?.Invoke(Loc.F("cli.pre_download_stopped_midway", ex.Message));
        }
    }

    private SemaphoreSlim GateFor(int subjectId)
    {
        // Locked because runs call this from pool threads.
        lock (_gates)
        {
            if (!_gates.TryGetValue(subjectId, out var gate))
                _gates[subjectId] = gate = new SemaphoreSlim(1, 1);
            return gate;
        }
    }

    private bool IsRecorded(int subjectId, string version)
    {
        lock (_manifests)
            return _manifests.TryGetValue(subjectId, out var m) && m.Version == version;
    }

    /// <summary>Hands the paper's resource keys to the local server so cached ciphertext can be decrypted.</summary>
    public void UseKeys(ExamPaperDto? paper)
    {
        // Keys arriving while no local server runs are dropped, not held for later.
        if (paper?.AssetKeys == null || _local == null) return;
        _local.SetKeys(paper.AssetKeys);
        _log?.Invoke(Loc.F("cli.pre_download_received_resource_keys_on", paper.AssetKeys.Count));
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        _local?.Dispose();
        _local = null;
        // Clearing this lets the next sitting download every subject again.
        lock (_manifests) _manifests.Clear();
        _ticket = null;
        _store.Reset();
    }

    public void Dispose() => Stop();
}
