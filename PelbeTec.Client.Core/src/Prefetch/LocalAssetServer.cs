using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using PelbeTec.Client.Core;
using PelbeTec.Shared.Prefetch;
using PelbeTec.Shared;

namespace PelbeTec.Client.Core.Prefetch;

/// <summary>
/// The local resource service handed to the answer sheet's WebView2.
///
/// /assets/{name} is served straight from the plaintext cache when the file is known to the current
/// manifest and available locally (decrypting it on first use if its key has arrived). Everything
/// else is reverse-proxied to the server.
/// </summary>
public sealed class LocalAssetServer : IDisposable
{
    /// <summary>Only these prefixes go through the proxy cache — /api/* and /assets/* must always see
    /// the upstream.</summary>
    private static readonly string[] CacheablePrefixes = ["/editor/", "/lib/"];

    /// <summary>
    /// Port tried first; TryStart walks up to four more ports above it, e.g. 5899 to 5903.
    /// </summary>
    public const int DefaultPort = 5899;

    /// <summary>Per-entry and total limits of the proxy cache: larger responses are streamed instead, and
    /// the cache's memory stays bounded to about 64 MB.</summary>
    private const long MaxCacheEntryBytes = 8 * 1024 * 1024;
    /// <summary>
    /// 8 MB is 8,388,608 bytes and 64 MB is 67,108,864. The total is checked before a body is read,
    /// so requests passing the check together can push the cache past this cap by one entry each.
    /// </summary>
    private const long MaxCacheTotalBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Sum of the body lengths held in _proxyCache, changed only through Interlocked. Nothing here
    /// removes entries, so it only grows.
    /// </summary>
    private long _proxyCacheBytes;

    private readonly PrefetchStore _store;
    private readonly HttpClient _upstream;
    private readonly Action<string>? _log;

    /// <summary>file name → sha256, from the current manifest.</summary>
    private readonly ConcurrentDictionary<string, string> _shaByName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>sha256 → key, delivered with the answer-sheet payload.</summary>
    private readonly ConcurrentDictionary<string, byte[]> _keyBySha = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every distinct path this instance has been asked for, with counts. Diagnostic only.</summary>
    private readonly ConcurrentDictionary<string, int> _requestCounts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Buffered bodies for cacheable paths, keyed by path+query (the query is part of identity).
    /// See <see cref="CacheablePrefixes"/> for which paths are cached.</summary>
    private readonly ConcurrentDictionary<string, (byte[] Body, string? ContentType)> _proxyCache = new(StringComparer.OrdinalIgnoreCase);

    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Counters are bumped with Interlocked from request tasks and read with Volatile.Read.
    /// </summary>
    private int _servedFromCache;
    private int _servedFromServer;
    private int _servedFromProxyCache;

    public LocalAssetServer(PrefetchStore store, string upstreamBaseUrl, Action<string>? log = null)
    {
        _store = store;
        _log = log;
        _upstream = new HttpClient { BaseAddress = new Uri(upstreamBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(2) };
    }

    /// <summary>Base URL to navigate the WebView2 to, e.g. http://127.0.0.1:5899/. Null until TryStart succeeds.</summary>
    public string? BaseUrl { get; private set; }

    public int ServedFromCache => Volatile.Read(ref _servedFromCache);
    public int ServedFromServer => Volatile.Read(ref _servedFromServer);
    public IReadOnlyDictionary<string, int> RequestCounts => _requestCounts;
    public int ServedFromProxyCache => Volatile.Read(ref _servedFromProxyCache);

    private static bool IsCacheable(string path) =>
        CacheablePrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Merges and never removes: names from earlier manifests stay mapped, and a repeated name
    /// takes the newer sha. Null does nothing.
    /// </summary>
    public void SetManifest(SubjectAssetManifest? manifest)
    {
        if (manifest == null) return;
        foreach (var f in manifest.Files) _shaByName[f.Name] = f.Sha256;
    }

    /// <summary>
    /// Keys merge into what is already held. A value that isn't valid base64 is skipped, and the
    /// other keys are still taken.
    /// </summary>
    public void SetKeys(IReadOnlyDictionary<string, string>? keysBase64)
    {
        if (keysBase64 == null) return;
        foreach (var (sha, b64) in keysBase64)
        {
            try { _keyBySha[sha] = Convert.FromBase64String(b64); } catch { /* malformed key ignored */ }
        }
    }

    /// <summary>
    /// Binds the first of port..port+4 that's free on the loopback. Returns false if all are taken
    /// — the caller falls back to server-only delivery rather than blocking the paper.
    /// </summary>
    public bool TryStart(int port = DefaultPort)
    {
        // Five attempts at most; each failed listener is closed before the next port.
        for (var p = port; p < port + 5; p++)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            // Start throws when the port is already bound, which moves the loop on to the next
            // port.
            try { listener.Start(); }
            catch
            {
                listener.Close();
                continue;
            }

            _listener = listener;
            _cts = new CancellationTokenSource();
            BaseUrl = $"http://127.0.0.1:{p}/";
            // The accept loop runs detached; its only exit is cancellation or the listener
            // closing.
            _ = Task.Run(() => LoopAsync(_cts.Token));
            _log?.Invoke(Loc.F("cli.pre_download_cache_served_at", BaseUrl!));
            return true;
        }

        _log?.Invoke(Loc.T("cli.cannot_start_the_local_pre_download"));
        return false;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // Ends once Dispose cancels the token or stops the listener.
        while (!ct.IsCancellationRequested && _listener is { IsListening: true })
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; } // listener closed

            // Each request runs on its own task, so a slow upstream response doesn't hold up
            // accepting the next one.
            _ = Task.Run(() => HandleAsync(ctx, ct), ct);
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var path = ctx.Request.Url?.AbsolutePath ?? "/";
        // Counted by path without the query, so ?v=1 and ?v=2 share one entry.
        _requestCounts.AddOrUpdate(path, 1, (_, n) => n + 1);
        try
        {
            if (path.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase))
            {
                // Unescaped so that a request for "a%20b.png" matches a manifest name "a b.png".
                var name = Uri.UnescapeDataString(path["/assets/".Length..]);

                // Null means the same request goes to the upstream through ProxyAsync.
                var plain = ResolveFromStore(name);
                if (plain != null)
                {
                    Interlocked.Increment(ref _servedFromCache);
                    ServeFile(ctx, name, plain);
                    return;
                }
            }

            await ProxyAsync(ctx, ct);
        }
        catch (Exception ex)
        {
            _log?.Invoke(Loc.F("cli.pre_download_cache_serving_error", path, ex.Message));
            // If the response has already started, setting the status throws; that is swallowed
            // and the connection is left to close.
            try { ctx.Response.StatusCode = 502; ctx.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// name → verified plaintext path, transparently decrypting ciphertext into plaintext/ on first use
    /// (offline sittings). Null when the name isn't in the manifest, the file is missing, or the key never
    /// arrived — all of which fall through to the server.
    /// </summary>
    private string? ResolveFromStore(string name)
    {
        if (!_shaByName.TryGetValue(name, out var sha)) return null;

        // An existing plaintext file is served without needing a key.
        var plain = _store.PlainPath(sha);
        if (plain != null) return plain;

        if (!_keyBySha.TryGetValue(sha, out var key)) return null;
        return _store.Decrypt(sha, key) ? _store.PlainPath(sha) : null;
    }

    private static void ServeFile(HttpListenerContext ctx, string name, string path)
    {
        // The whole file is read into memory before it is written.
        var data = File.ReadAllBytes(path);
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = ContentTypeOf(name);
        ctx.Response.ContentLength64 = data.Length;
        ctx.Response.OutputStream.Write(data, 0, data.Length);
        ctx.Response.Close();
    }

    private async Task ProxyAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        // pathAndQuery (not AbsolutePath) so the query survives into the upstream URL and into the
        // cache key.
        var pathAndQuery = ctx.Request.Url?.PathAndQuery ?? "/";
        var path = ctx.Request.Url?.AbsolutePath ?? "/";

        // The CORS header is set for both the buffered copy and the upstream reply of cacheable
        // paths.
        if (IsCacheable(path))
            ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";

        // Cacheable paths are answered from the buffered copy when one exists for this exact path and query.
        if (IsCacheable(path) && _proxyCache.TryGetValue(pathAndQuery, out var cached))
        {
            Interlocked.Increment(ref _servedFromProxyCache);
            ctx.Response.StatusCode = 200;
            if (cached.ContentType != null) ctx.Response.ContentType = cached.ContentType;
            ctx.Response.ContentLength64 = cached.Body.Length;
            ctx.Response.OutputStream.Write(cached.Body, 0, cached.Body.Length);
            ctx.Response.Close();
            return;
        }

        // Counts every request that reaches the upstream, including misses on cacheable paths.
        Interlocked.Increment(ref _servedFromServer);

        var method = new HttpMethod(ctx.Request.HttpMethod);
        // The leading slash is trimmed so the URI stays relative to BaseAddress and keeps its
        // path.
        using var req = new HttpRequestMessage(method, pathAndQuery.TrimStart('/'));

        var range = ctx.Request.Headers["Range"];
        // Ranged requests are forwarded as-is and are never buffered, so a partial body is never
        // stored as the full one.
        var ranged = !string.IsNullOrEmpty(range);
        if (ranged) req.Headers.TryAddWithoutValidation("Range", range);

        // A body is forwarded only for methods other than GET and HEAD, and it is buffered whole
        // first.
        if (ctx.Request.HasEntityBody && method != HttpMethod.Get && method != HttpMethod.Head)
        {
            var buffer = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(buffer, ct);
            buffer.Position = 0;
            req.Content = new StreamContent(buffer);
            if (!string.IsNullOrEmpty(ctx.Request.ContentType))
                req.Content.Headers.TryAddWithoutValidation("Content-Type", ctx.Request.ContentType);
        }

        // ResponseHeadersRead lets uncached bodies stream through instead of being buffered by
        // HttpClient.
        using var resp = await _upstream.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

        ctx.Response.StatusCode = (int)resp.StatusCode;
        var contentType = resp.Content.Headers.ContentType?.ToString();
        if (contentType != null) ctx.Response.ContentType = contentType;

        var cr = resp.Content.Headers.ContentRange;
        // Content-Range and Accept-Ranges are copied so 206 replies for media seeking reach the
        // WebView intact.
        if (cr != null) ctx.Response.Headers["Content-Range"] = cr.ToString();
        if (resp.Headers.AcceptRanges.Count > 0)
            ctx.Response.Headers["Accept-Ranges"] = string.Join(", ", resp.Headers.AcceptRanges);

        // Full 200s of cacheable paths with a known, small enough length are buffered and kept while the
        // cache is under its total cap. Everything else, ranged responses included, is streamed.
        if (IsCacheable(path) && !ranged && resp.StatusCode == HttpStatusCode.OK
            && resp.Content.Headers.ContentLength is <= MaxCacheEntryBytes
            && Interlocked.Read(ref _proxyCacheBytes) < MaxCacheTotalBytes)
        {
            var body = await resp.Content.ReadAsByteArrayAsync(ct);
            // If two requests fetched the same key at once, only the first body is stored and
            // counted; the second is still served.
            if (_proxyCache.TryAdd(pathAndQuery, (body, contentType)))
                Interlocked.Add(ref _proxyCacheBytes, body.Length);
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body, ct);
        }
        else
        {
            // With no upstream length, ContentLength64 stays unset.
            if (resp.Content.Headers.ContentLength is { } len) ctx.Response.ContentLength64 = len;
            using var body = await resp.Content.ReadAsStreamAsync(ct);
            await body.CopyToAsync(ctx.Response.OutputStream, ct);
        }
        ctx.Response.Close();
    }

    /// <summary>
    /// Unknown or missing extensions are served as application/octet-stream.
    /// </summary>
    private static string ContentTypeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".svg" => "image/svg+xml",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".m4a" or ".aac" => "audio/mp4",
        ".ogg" or ".opus" => "audio/ogg",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        _ => "application/octet-stream",
    };

    public void Dispose()
    {
        // Cancelling ends the loop and in-flight handlers; stopping the listener makes a pending
        // GetContextAsync throw.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); _listener?.Close(); } catch { }
        _upstream.Dispose();
        BaseUrl = null;
    }
}
