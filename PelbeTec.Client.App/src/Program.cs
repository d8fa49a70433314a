using System;
using System.IO;
using Avalonia;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using PelbeTec.Shared;
using PelbeTec.Hosting;
using System.Text;
using System.Reflection;

namespace PelbeTec.Client.App;

sealed class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Необработанные исключения (фоновые потоки, async void) — тихий лог
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogCrash("AppDomain", e.ExceptionObject as Exception);
        // Without SetObserved the unobserved exception would count as unhandled; here it is only
        // logged.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogCrash("Task", e.Exception);
            e.SetObserved();
        };
 
        // Velopack перед UI — если пакет только что установлен, обработчик выходит до Avalonia
        Velopack.VelopackApp.Build().Run();

        // Авто-локализация: из конфига, иначе из системы
        Loc.SetLanguage(Loc.ResolveStartup(PelbeTec.Client.Core.ClientPrefsStore.Load().Language));

        InitTelemetry();
        // Subscribed before Avalonia starts so early WebView2 failures are captured.
        PelbeTec.Hosting.WebHost.InitializationFailed += (_, ex) => LogCrash("WebView2", ex);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>Трекинг ошибок (локальная база telemetry.db).</summary>
    private static void InitTelemetry()
    {
        // Any telemetry failure is swallowed so startup is never blocked.
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelbeTecExamClient");
            Directory.CreateDirectory(dir);
            var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            PelbeTec.Telemetry.Track.Init(new PelbeTec.Telemetry.TelemetryContext
            {
                App = "client",
                Version = ver,
                MachineId = () => PelbeTec.Client.Core.ClientIdentity.Get(),
                Token = () => PelbeTec.Client.Core.ClientTelemetryGate.Ticket,
                Endpoint = () => PelbeTec.Client.Core.ClientTelemetryGate.Endpoint,
            }, Path.Combine(dir, "telemetry.db"), echoToConsole: true);
        }
        catch { }
    }

    /// <summary>Прерванную инициализацию WebView2 не считаем крашем.</summary>
    public static void LogCrash(string source, Exception? ex)
    {
        // Aborted WebView2 initialization is written neither to crash.log nor to telemetry.
        if (PelbeTec.Paper.WebViewNoise.IsWebView2InitAborted(ex)) return;
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelbeTecExamClient");
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            // Local time is used, matching the user's clock in crash.log.
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}: {ex}");
            sb.AppendLine();
            File.AppendAllText(Path.Combine(dir, "crash.log"), sb.ToString());
        }
        catch { }
        // Outside the try, so telemetry is still sent when writing the file fails.
        PelbeTec.Telemetry.Track.Error(source, ex);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static Avalonia.AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            // WM_CLASS для среды рабочего стола (GNOME, KDE).
            .With(new X11PlatformOptions
            {
                WmClass = "pelbetec-client",
                UseDBusMenu = false, 
            })
            .LogToTrace();
}
