/*
 * Entry point of the server app. It hooks crash logging for unhandled and unobserved task
 * exceptions and runs Velopack. Then it loads preferences to set the language and telemetry, and
 * starts the Avalonia desktop lifetime, flushing telemetry once that returns. LogCrash is the
 * shared sink. It skips aborted web view starts, appends a timestamped entry to crash.log and
 * forwards non-null exceptions to telemetry.
 */
using System.Reflection;
using System.Text;
using Avalonia;
using PelbeTec.Server.App.Reports;
using PelbeTec.Shared;

namespace PelbeTec.Server.App;

public sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash("AppDomain", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => { LogCrash("Task", e.Exception); e.SetObserved(); };

        // Velopack first: right after an install or update its hooks exit before the UI starts.
        Velopack.VelopackApp.Build().Run();

        var prefs = AppPrefsStore.Load();
        Loc.SetLanguage(Loc.ResolveStartup(prefs.Language));
        InitTelemetry(prefs.TelemetryEnabled);
        PelbeTec.Hosting.WebHost.InitializationFailed += (_, ex) => LogCrash("WebView", ex);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        PelbeTec.Telemetry.Track.Flush();
    }

    /// <summary>Local telemetry queue (telemetry.db beside app.db); opt-in from Settings. Sent to the
    /// product's telemetry service; <c>PELBETEC_TELEMETRY_URL</c> points it elsewhere.</summary>
    public static void InitTelemetry(bool enabled)
    {
        try
        {
            // The version falls back to "0.0.0" when the assembly carries none; any failure here
            // leaves telemetry uninitialised without stopping start-up.
            var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            // The endpoint is a delegate, so the environment variable is read each time it is
            // evaluated, and an empty value counts as unset.
            PelbeTec.Telemetry.Track.Init(new PelbeTec.Telemetry.TelemetryContext
            {
                App = "server", Version = ver,
                Endpoint = () => Environment.GetEnvironmentVariable("PELBETEC_TELEMETRY_URL") is { Length: > 0 } url ? url : SiteUrls.TelemetryBatch,
            }, Path.Combine(AppDataPaths.Root, "telemetry.db"), enabled);
        }
        catch { }
    }

    /// <summary>Appends to crash.log beside app.db and reports the error to telemetry.</summary>
    public static void LogCrash(string source, Exception? ex)
    {
        if (PelbeTec.Paper.WebViewNoise.IsWebView2InitAborted(ex)) return;
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}: {ex}");
            sb.AppendLine();
            File.AppendAllText(Path.Combine(AppDataPaths.Root, "crash.log"), sb.ToString());
        }
        catch { }
        // Telemetry still receives the error when writing crash.log fails, since that failure is
        // swallowed above.
        if (ex != null) PelbeTec.Telemetry.Track.Error(source, ex);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new X11PlatformOptions { WmClass = "pelbetec-server", UseDBusMenu = false })
            .LogToTrace();
}
