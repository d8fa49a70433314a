using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(PelbeTec.Tests.Hosting.HeadlessApp))]

namespace PelbeTec.Tests.Hosting;

/// <summary>The Avalonia application that [AvaloniaFact] tests run in (one per test assembly).</summary>
public class HeadlessApp : Application
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
