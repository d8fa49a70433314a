using System.Collections.Concurrent;
using System.Net.Http.Headers;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Client.Core;

/// <summary>
/// Client-side of the practical (subjective) task: creates per-question folders in a work
/// directory, watches them, and pushes file create/update/delete to the server in real time
/// (debounced + periodic flush + on-demand flush before final submit). Files matching the
/// ignore patterns are skipped.
/// </summary>
public sealed class PracticalSessionManager : IDisposable
{
    private readonly HttpClient _http;
    private readonly long _candidateId;
    private readonly string _baseUrl;                       // trailing slash
    private readonly string[] _ignore;
    private readonly long _maxBytes;
    private readonly Action<string>? _status;
    private readonly Action<int, bool>? _onFolderState;     // (questionId, hasFiles)
    private readonly Action<string>? _log;

    private readonly Dictionary<int, string> _folderByQid = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Key "qid|rel" maps to the last-write ticks uploaded, or handed out by the server (a template or
    /// the candidate's own copy); equal ticks on the next scan mean the file is skipped.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _uploaded = new();   // "qid|rel" -> writeTicks
    /// <summary>Templates as handed out, "qid|rel" -> write ticks: unchanged, one is no work of the candidate's.</summary>
    private readonly ConcurrentDictionary<string, long> _handedOut = new();
    private readonly Timer _debounce;
    private readonly Timer _periodic;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set when a sync request arrives while one is running, so the running loop makes another pass
    /// instead of losing it.
    /// </summary>
    private volatile bool _dirty;
    private volatile bool _disposed;
    /// <summary>Fills the folders with their templates once; a flush waits for it.</summary>
    private readonly Task _templates;

    public string WorkRoot { get; }

    public PracticalSessionManager(PracticalSessionDto session, string serverBaseUrl, long candidateId,
                                   Action<string>? onStatus = null, Action<int, bool>? onFolderState = null,
                                   Action<string>? log = null)
    {
        _candidateId = candidateId;
        _baseUrl = serverBaseUrl.EndsWith('/') ? serverBaseUrl : serverBaseUrl + "/";
        _ignore = session.IgnorePatterns?.ToArray() ?? Array.Empty<string>();
        // MaxFileMb below 1 is raised to 1, e.g. 0 gives a 1 MiB limit; the long arithmetic avoids
        // int overflow.
        _maxBytes = Math.Max(1, session.MaxFileMb) * 1024L * 1024L;
        _status = onStatus;
        _onFolderState = onFolderState;
        _log = log;

        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };   // long timeout for big uploads
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        WorkRoot = Path.Combine(System.Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "PelbeTecExam", "work", candidateId.ToString());
        foreach (var f in session.Folders)
        {
            // Folder names are sanitised so a server-provided name cannot hold path-invalid
            // characters.
            var dir = Path.Combine(WorkRoot, SafeFolder(f.FolderName));
            Directory.CreateDirectory(dir);
            _folderByQid[f.QuestionId] = dir;
            StartWatch(dir);
        }
        // Periodic sync never runs more often than every 15 s, e.g. AutosaveSec 5 gives 15000 ms.
        var interval = Math.Max(15, session.AutosaveSec) * 1000;
        // Debounce timer starts disarmed; Schedule arms it as a one-shot.
        _debounce = new Timer(_ => _ = RunSyncAsync(), null, Timeout.Infinite, Timeout.Infinite);
        _periodic = new Timer(_ => _ = RunSyncAsync(), null, interval, interval);
        _log?.Invoke(Loc.F("cli.practical_task_ready_folders_at", _folderByQid.Count, WorkRoot));
        _templates = FetchTemplatesAsync(session.Folders);
    }

    /// <summary>
    /// Puts each question's templates (or the candidate's own copy the server holds, after a machine switch)
    /// into its folder where no file of that name is yet, then syncs; a file already there as the server holds
    /// it (the paper opened again) is known again as handed out or handed in. The sync gate is held meanwhile,
    /// so no pass sees a half-filled folder.
    /// </summary>
    private async Task FetchTemplatesAsync(IReadOnlyList<PracticalFolderDto> folders)
    {
        await _gate.WaitAsync();
        try
        {
            foreach (var f in folders)
                foreach (var t in f.Templates)
                {
                    var file = Path.Combine(_folderByQid[f.QuestionId], t.Name);
                    if (_disposed) continue;
                    try
                    {
                        var bytes = await _http.GetByteArrayAsync(_baseUrl + t.Url);
                        if (File.Exists(file))
                        {
                            var there = await File.ReadAllBytesAsync(file);
                            if (!bytes.SequenceEqual(there)) continue;
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                            await File.WriteAllBytesAsync(file, bytes);
                        }
                        // As the server holds it: the file goes back only once the candidate changes it.
                        var key = f.QuestionId + "|" + t.Name;
                        _uploaded[key] = File.GetLastWriteTimeUtc(file).Ticks;
                        if (!t.Own) _handedOut[key] = _uploaded[key];
                    }
                    catch (Exception ex) { _log?.Invoke(Loc.F("cli.network_error_syncing", t.Name, ex.Message)); }
                }
        }
        finally { _gate.Release(); }
        await RunSyncAsync();
    }

    private void StartWatch(string dir)
    {
        var w = new FileSystemWatcher(dir)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        FileSystemEventHandler h = (_, _) => Schedule();
        w.Changed += h; w.Created += h; w.Deleted += h;
        w.Renamed += (_, _) => Schedule();
        _watchers.Add(w);
    }

    private void Schedule()
    {
        if (_disposed) return;
        // Each event pushes the one-shot back to 2.5 s, so a burst of saves triggers a single sync
        // after it settles.
        _debounce.Change(2500, Timeout.Infinite);
    }

    /// <summary>Open a question's folder in Windows Explorer (for paste & save / compose file).</summary>
    public void OpenFolder(int questionId)
    {
        if (!_folderByQid.TryGetValue(questionId, out var dir)) return;
        try
        {
            Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = dir,
                UseShellExecute = true,
            });
        }
        catch (Exception ex) { _log?.Invoke(Loc.F("cli.cannot_open_the_folder", ex.Message)); }
    }

    /// <summary>Save the in-app recording into the question's folder, replacing any older recording,
    /// and push it to the server right away (the watcher also catches it).</summary>
    public async Task SaveRecordingAsync(int questionId, byte[] wav, string fileName = "GhiAm.wav")
    {
        if (!_folderByQid.TryGetValue(questionId, out var dir)) return;
        Directory.CreateDirectory(dir);
        // remove any previous recording so one clear answer remains per question
        try
        {
            // Only top-level .wav files other than the target name are removed; failures are
            // ignored so the new recording is still written.
            foreach (var old in Directory.EnumerateFiles(dir, "*.wav", SearchOption.TopDirectoryOnly))
                if (!string.Equals(Path.GetFileName(old), fileName, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(old); } catch { }
        }
        catch { }
        await File.WriteAllBytesAsync(Path.Combine(dir, fileName), wav);
        await RunSyncAsync();
    }

    public string? GetRecordingPath(int questionId, string fileName = "GhiAm.wav")
    {
        if (!_folderByQid.TryGetValue(questionId, out var dir)) return null;
        var p = Path.Combine(dir, fileName);
        return File.Exists(p) ? p : null;
    }

    /// <summary>Force a final sync (e.g. right before submitting). Awaits no debounce.</summary>
    public async Task FlushAsync()
    {
        await _templates;
        await RunSyncAsync();
    }

    private async Task RunSyncAsync()
    {
        if (_disposed) return;
        // Non-blocking: a caller finding a sync in progress only flags it dirty and returns at
        // once, so FlushAsync may finish before its changes are sent.
        if (!await _gate.WaitAsync(0)) { _dirty = true; return; }
        try
        {
            // Loop repeats while changes arrived during the pass, so the last change is always
            // picked up before the gate is released.
            do { _dirty = false; await SyncOnceAsync(); } while (_dirty && !_disposed);
        }
        finally { _gate.Release(); }
    }

    private async Task SyncOnceAsync()
    {
        var uploadedAny = false;
        var hadError = false;
        foreach (var (qid, dir) in _folderByQid)
        {
            // A folder deleted by the user reports no files; its uploaded keys are left until the
            // folder reappears.
            if (!Directory.Exists(dir))
            {
                _onFolderState?.Invoke(qid, false);
                continue;
            }

            var present = new HashSet<string>();
            var fileCount = 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Keys use forward slashes so they match the server path and the ignore patterns
                // on any OS.
                var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
                // Partial files still being written under this suffix are not uploaded.
                if (rel.EndsWith(".uploading", StringComparison.OrdinalIgnoreCase)) continue;
                if (IsIgnored(rel)) continue;
                var key = qid + "|" + rel;
                present.Add(key);
                long ticks;
                try { ticks = File.GetLastWriteTimeUtc(f).Ticks; }
                catch { continue; }                 // file vanished mid-scan
                // A template as it was handed out does not answer the question.
                if (!(_handedOut.TryGetValue(key, out var given) && given == ticks)) fileCount++;
                // Unchanged write time means already uploaded; a failed upload leaves the old
                // ticks so the file is retried next pass.
                if (_uploaded.TryGetValue(key, out var prev) && prev == ticks) continue;
                if (!uploadedAny) _status?.Invoke(Loc.T("cli.syncing_files"));
                if (await UploadAsync(qid, rel, f)) { _uploaded[key] = ticks; uploadedAny = true; }
                else hadError = true;
            }
            _onFolderState?.Invoke(qid, fileCount > 0);

            // (watcher-driven) remove server items that disappeared locally
            foreach (var key in _uploaded.Keys.Where(k => k.StartsWith(qid + "|", StringComparison.Ordinal)).ToList())
            {
                if (present.Contains(key)) continue;
                // qid has no '|', so the first '|' splits off the relative path even if the path
                // contains '|'.
                var rel = key.Substring(key.IndexOf('|') + 1);
                if (await DeleteAsync(qid, rel)) _uploaded.TryRemove(key, out _);
                else hadError = true;
            }
        }
        if (hadError) _status?.Invoke(Loc.T("cli.network_lost_will_resend_automatically"));
        else if (uploadedAny) _status?.Invoke(Loc.T("cli.synced"));
    }

    private async Task<bool> UploadAsync(int qid, string rel, string file)
    {
        var bytes = ReadAllBytesRetry(file);
        if (bytes == null) return false;                    // temporarily locked; next pass
        if (bytes.Length > _maxBytes)
        {
            _log?.Invoke(Loc.F("cli.skipped_mb_exceeds_the_limit", rel, bytes.Length / 1024 / 1024));
            // Oversized files are recorded as uploaded at this write time, so they are skipped
            // until modified again.
            _uploaded[qid + "|" + rel] = File.GetLastWriteTimeUtc(file).Ticks;   // don't retry
            return true;
        }
        try
        {
            var url = $"{_baseUrl}practical/file?qid={qid}&path={Uri.EscapeDataString(rel)}";
            using var content = new ByteArrayContent(bytes);
            using var resp = await _http.PostAsync(url, content);
            if (resp.IsSuccessStatusCode) { _log?.Invoke(Loc.F("cli.syncing_kb", rel, bytes.Length / 1024)); return true; }
            _log?.Invoke(Loc.F("cli.sync_error_for", rel, (int)resp.StatusCode));
            return false;
        }
        catch (Exception ex) { _log?.Invoke(Loc.F("cli.network_error_syncing", rel, ex.Message)); return false; }
    }

    private async Task<bool> DeleteAsync(int qid, string rel)
    {
        try
        {
            var url = $"{_baseUrl}practical/file?qid={qid}&path={Uri.EscapeDataString(rel)}";
            using var resp = await _http.DeleteAsync(url);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Up to 5 tries 250 ms apart (about 1 s) for files held by an editor; other errors give up at
    /// once.
    /// </summary>
    private static byte[]? ReadAllBytesRetry(string path)
    {
        for (var i = 0; i < 5; i++)
        {
            try
            {
                // FileShare.ReadWrite allows reading a file another program still has open for
                // writing.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var ms = new MemoryStream();
                fs.CopyTo(ms);
                return ms.ToArray();
            }
            catch (IOException) { Thread.Sleep(250); }
            catch { return null; }
        }
        return null;
    }

    private bool IsIgnored(string rel)
    {
        var r = rel.Replace('\\', '/');
        var name = Path.GetFileName(r);
        foreach (var raw in _ignore)
        {
            var p = raw.Trim();
            if (p.Length == 0) continue;
            if (p.EndsWith("/*"))                           // folder pattern e.g. node_modules/*  /  build/*
            {
                var folder = p[..^2];
                if (r.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase) ||
                    r.Contains("/" + folder + "/", StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (Glob(name, p) || Glob(r, p)) return true;
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive wildcard match with backtracking to the last '*': "*.log" matches "a.LOG";
    /// "?" matches one character.
    /// </summary>
    private static bool Glob(string text, string pattern)
    {
        int i = 0, j = 0, star = -1, match = 0;
        while (i < text.Length)
        {
            if (j < pattern.Length && (pattern[j] == '?' || char.ToLowerInvariant(pattern[j]) == char.ToLowerInvariant(text[i])))
            { i++; j++; continue; }
            if (j < pattern.Length && pattern[j] == '*') { star = j++; match = i; continue; }
            if (star != -1) { j = star + 1; i = ++match; continue; }
            return false;
        }
        while (j < pattern.Length && pattern[j] == '*') j++;
        return j == pattern.Length;
    }

    private static string SafeFolder(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string((name ?? "Cau").Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? "Cau" : clean;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var w in _watchers) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
        _watchers.Clear();
        _debounce.Dispose();
        _periodic.Dispose();
        _http.Dispose();
        _gate.Dispose();
    }
}
