using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace PelbeTec.Hosting;

/// <summary>The JSON text a page posted through <c>window.__post</c>.</summary>
public sealed class WebHostMessageEventArgs : EventArgs
{
    public WebHostMessageEventArgs(string? body) => Body = body;

    public string? Body { get; }
}

/// <summary>
/// The HTML surface of both apps: papers, previews, reports and editors. It wraps Avalonia's
/// NativeWebView (WebView2 on Windows, WebKitGTK on Linux) and gives every page it shows one
/// bridge, <c>window.__post(message)</c>, that sends a string or an object (as JSON) to
/// <see cref="WebMessageReceived"/>.
/// </summary>
public class WebHost : Decorator
{
    /// <summary>
    /// Put at the top of each page. invokeCSharpAction is the function NativeWebView defines in
    /// the pages it shows.
    /// </summary>
    const string Bridge = "<script>window.__post=function(m){invokeCSharpAction(typeof m==='string'?m:JSON.stringify(m));};</script>";

    readonly NativeWebView _view = new();
    readonly TaskCompletionSource _firstLoad = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Raised when <see cref="PreWarm"/> finds that the web engine cannot be loaded.</summary>
    public static event EventHandler<Exception>? InitializationFailed;

    public event EventHandler<WebHostMessageEventArgs>? WebMessageReceived;

    public event EventHandler? NavigationCompleted;

    public WebHost()
    {
        _view.WebMessageReceived += (_, e) => WebMessageReceived?.Invoke(this, new WebHostMessageEventArgs(e.Body));
        _view.NavigationCompleted += (_, _) =>
        {
            _firstLoad.TrySetResult();
            NavigationCompleted?.Invoke(this, EventArgs.Empty);
        };
        Child = _view;
    }

    /// <summary>Shows <paramref name="html"/>; relative URLs resolve against <paramref name="baseUri"/>.</summary>
    public void NavigateToString(string html, Uri? baseUri = null)
        => _view.NavigateToString(WithBridge(html), baseUri!);

    /// <summary>
    /// Runs a script in the page; before the first page has loaded it waits for it. Callers do not
    /// await it, so a script error gives null instead of an unobserved exception.
    /// </summary>
    public async Task<string?> InvokeScript(string script)
    {
        await _firstLoad.Task;
        try { return await _view.InvokeScript(script); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Loads the platform's web engine early, so the first page opens quickly, and reports through
    /// <see cref="InitializationFailed"/> when it is missing.
    /// </summary>
    public static void PreWarm()
    {
        if (!OperatingSystem.IsLinux()) return;
        // NativeWebView takes WPE WebKit where it is installed, WebKitGTK otherwise.
        if (!NativeLibrary.TryLoad("libwebkit2gtk-4.1.so.0", out _) && !NativeLibrary.TryLoad("libWPEWebKit-2.0.so.1", out _))
            InitializationFailed?.Invoke(null, new DllNotFoundException("Neither libwebkit2gtk-4.1.so.0 nor libWPEWebKit-2.0.so.1 could be loaded."));
    }

    /// <summary>Puts the bridge script first in the head (or the body), after any doctype.</summary>
    static string WithBridge(string html)
    {
        foreach (var tag in new[] { "<head", "<body", "<html" })
        {
            var at = html.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            var end = at < 0 ? -1 : html.IndexOf('>', at);
            if (end >= 0) return html.Insert(end + 1, Bridge);
        }
        return Bridge + html;
    }
}
