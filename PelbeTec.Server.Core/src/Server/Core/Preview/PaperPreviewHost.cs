using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeTec.Server.Core.Preview;

/// <summary>
/// Máy chủ HTTP cục bộ chỉ dành riêng cho xem trước đề.
/// <para>
/// Đề được phục vụ qua một origin HTTP thật thay vì mở thẳng từ <c>file://</c>.
/// </para>
/// <para>
/// Chỉ đọc từ thư mục gốc web cố định và thư mục tài nguyên của lần xem (đường dẫn <c>assets/</c>);
/// đường dẫn đầy đủ vẫn được kiểm ranh giới để chặn path-traversal. Cổng lắng nghe là ngẫu nhiên,
/// chỉ gắn loopback.
/// </para>
/// </summary>
public sealed class PaperPreviewHost : IDisposable
{
    private readonly string _webRoot;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;

    /// <summary>Thư mục phục vụ cho các đường dẫn <c>assets/*</c>; đặt trước mỗi lần mở một đề.</summary>
    public string? AssetRootDir { get; set; }

    public string? BaseUrl { get; private set; }

    public PaperPreviewHost(string webRoot)
    {
        _webRoot = webRoot;
    }

    public void Start()
    {
        if (_listener is not null) return;
        // The port is found by binding a throwaway loopback socket and closing it, so another
        // process could take it before listener.Start, which would then throw.
        var port = FreeLoopbackPort();
        var prefix = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _listener = listener;
        _cts = new CancellationTokenSource();
        BaseUrl = prefix;
        // The loop gets the listener as an argument, so Dispose nulling the field does not change
        // the instance the loop is reading from.
        _ = Task.Run(() => LoopAsync(listener, _cts.Token));
    }

    private static int FreeLoopbackPort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    private async Task LoopAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                // When Dispose stops the listener, GetContextAsync throws, and the catch ends the
                // loop.
                ctx = await listener.GetContextAsync();
            }
            catch
            {
                break;
            }

            try
            {
                Serve(ctx);
            }
            catch
            {
                // Một request lỗi không được làm dừng cả máy chủ.
            }
            finally
            {
                // The response is always closed, including after a 404 or a failed Serve, so the
                // client is never left waiting.
                try { ctx.Response.Close(); } catch { }
            }
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        // The path is unescaped before the boundary check, so encoded "../" is resolved by
        // GetFullPath and caught by the StartsWith test below.
        var rel = Uri.UnescapeDataString(ctx.Request.Url?.AbsolutePath ?? "/").TrimStart('/');
        var root = rel.StartsWith("assets/", StringComparison.OrdinalIgnoreCase) ? AssetRootDir : _webRoot;
        // If AssetRootDir has not been set, assets/ requests return 404.
        if (root is null)
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The separator is appended to the root so a sibling folder whose name starts with the
        // root's name does not pass the prefix test.
        if (!full.StartsWith(Path.GetFullPath(root + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            || !File.Exists(full))
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        ctx.Response.ContentType = ContentTypeOf(Path.GetExtension(full));
        using var stream = File.OpenRead(full);
        // Setting the length before copying sends a fixed-length body rather than a chunked one.
        ctx.Response.ContentLength64 = stream.Length;
        stream.CopyTo(ctx.Response.OutputStream);
    }

    private static string ContentTypeOf(string ext) => ext.ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".mjs" or ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".wav" => "audio/wav",
        ".mp4" => "video/mp4",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        _ => "application/octet-stream",
    };

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        _listener = null;
        BaseUrl = null;
    }
}
