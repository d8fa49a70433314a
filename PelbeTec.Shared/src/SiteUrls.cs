namespace PelbeTec.Shared;

/// <summary>Public site base URLs for the app, marketing and downloads hosts, plus the
/// updater feeds and telemetry endpoints derived from them.</summary>
public static class SiteUrls
{
    /// <summary>The app host.</summary>
    public const string App = "https://app.quizsite.example";
    /// <summary>The marketing/site host.</summary>
    public const string Marketing = "https://quizsite.example";
    /// <summary>The downloads host.</summary>
    public const string Downloads = "https://downloads.quizsite.example";

    // Full URLs for the exam updater feeds + telemetry endpoints, derived once here.
    public const string ServerFeed = Downloads + "/exam/server";
    /// <summary>
    /// Const concatenation is fixed at compile time, so changing a host means rebuilding every
    /// assembly that uses these.
    /// </summary>
    public const string ClientFeed = Downloads + "/exam/client";
    /// <summary>
    /// Telemetry paths hang off the app host, while the feeds use the downloads host.
    /// </summary>
    public const string TelemetryBatch = App + "/api/telemetry/batch";
    public const string TelemetryHello = App + "/api/telemetry/hello";
}
