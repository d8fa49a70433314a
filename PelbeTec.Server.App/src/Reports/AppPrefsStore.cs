/*
 * Stores application preferences as indented JSON in app-prefs.json under ReportStore.Dir. Load
 * falls back to a fresh default AppPrefs when the file is missing, unreadable, malformed or
 * deserializes to null. Save overwrites the whole file.
 */
using System.Text.Json;

namespace PelbeTec.Server.App.Reports;

public sealed class AppPrefs
{
    public string Language { get; set; } = null!;
    public bool TelemetryEnabled { get; set; } = true;
    public string LastVersion { get; set; } = "";
    public SubjectDefaults SubjectDefaults { get; set; } = new();
}

public sealed class SubjectDefaults
{
    public int TimeMode { get; set; }
    /// <summary>
    /// The default duration is one hour, expressed in seconds.
    /// </summary>
    public int DurationSec { get; set; } = 60 * 60;
    public int DisplayLayout { get; set; }
    public bool KioskMode { get; set; } = true;
    public double MaxScore { get; set; } = 10;
    public int RoundDigit { get; set; } = 2;
    public int RoundRule { get; set; }
    public int ViewScore { get; set; } = 1;
    public double PassScore { get; set; } = 5;
}

public static class AppPrefsStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(ReportStore.Dir, "app-prefs.json");

    public static AppPrefs Load()
    {
        if (File.Exists(FilePath))
        {
            try
            {
                // Reading or parsing errors are swallowed by the empty catch, so callers never see
                // them and get defaults instead.
                return JsonSerializer.Deserialize<AppPrefs>(File.ReadAllText(FilePath)) ?? new AppPrefs();
            }
            catch
            {
            }
        }

        return new AppPrefs();
    }

    public static void Save(AppPrefs prefs)
    {
        // Unlike Load, any I/O exception here propagates to the caller.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs, JsonOpts));
    }
}
