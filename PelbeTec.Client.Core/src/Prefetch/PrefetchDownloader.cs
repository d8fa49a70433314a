using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PelbeTec.Shared;
using PelbeTec.Shared.Prefetch;

namespace PelbeTec.Client.Core.Prefetch;

/// <summary>Bytes of a subject's manifest held in the store after a run.</summary>
public sealed record PrefetchProgress(long BytesDone, long TotalBytes)
{
    public double Percent => TotalBytes <= 0 ? 100 : 100.0 * BytesDone / TotalBytes;
}

/// <summary>
/// Fetches a subject's manifest and its encrypted assets from the server's /prefetch endpoints with
/// the Bearer prefetch ticket, into the store. An interrupted file resumes with a Range request.
/// </summary>
public sealed class PrefetchDownloader : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly PrefetchStore _store;
    private readonly Action<string>? _log;
    private readonly Random _rng;

    public PrefetchDownloader(string serverBaseUrl, string ticket, PrefetchStore store, Action<string>? log, Random rng)
    {
        _store = store;
        _log = log;
        _rng = rng;
        _http = new HttpClient { BaseAddress = new Uri(serverBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(5) };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ticket);
    }

    /// <summary>Null when the server refuses or cannot be reached.</summary>
    public async Task<SubjectAssetManifest?> FetchManifestAsync(int subjectId, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync($"prefetch/manifest?subject={subjectId}", ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log?.Invoke(Loc.F("cli.pre_download_manifest_refused", subjectId, (int)resp.StatusCode));
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<SubjectAssetManifest>(Json, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            _log?.Invoke(Loc.F("cli.pre_download_manifest_refused", subjectId, ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Waits a random part of <paramref name="jitter"/> (so a room of clients doesn't start at once),
    /// then downloads every file of the subject not yet in the store. A failed file is skipped.
    /// </summary>
    public async Task<PrefetchProgress> RunAsync(int subjectId, TimeSpan jitter, CancellationToken ct)
    {
        if (jitter > TimeSpan.Zero)
            await Task.Delay(TimeSpan.FromMilliseconds(_rng.NextDouble() * jitter.TotalMilliseconds), ct);

        var manifest = await FetchManifestAsync(subjectId, ct);
        if (manifest == null) return new PrefetchProgress(0, 0);

        long done = 0;
        foreach (var f in manifest.Files)
        {
            try
            {
                if (_store.HasCipher(f.Sha256, f.Size) || _store.PlainPath(f.Sha256) != null
                    || await DownloadAsync(subjectId, f, ct))
                    done += f.Size;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                _log?.Invoke(Loc.F("cli.pre_download_file_failed", f.Name, ex.Message));
            }
        }
        return new PrefetchProgress(done, manifest.TotalBytes);
    }

    private async Task<bool> DownloadAsync(int subjectId, AssetEntry f, CancellationToken ct)
    {
        var part = _store.PartPath(f.Sha256);
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have >= f.Size) { File.Delete(part); have = 0; }

        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"prefetch/asset?subject={subjectId}&name={Uri.EscapeDataString(f.Name)}");
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            _log?.Invoke(Loc.F("cli.pre_download_file_failed", f.Name, (int)resp.StatusCode));
            return false;
        }

        // A 200 is the whole file again: start over.
        var append = resp.StatusCode == HttpStatusCode.PartialContent;
        await using (var output = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write))
        await using (var body = await resp.Content.ReadAsStreamAsync(ct))
            await body.CopyToAsync(output, ct);

        if (new FileInfo(part).Length != f.Size) return false;
        File.Move(part, _store.CipherPath(f.Sha256), overwrite: true);
        return true;
    }

    public void Dispose() => _http.Dispose();
}
