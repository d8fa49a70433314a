/*
 * Holds the auto-print options, read lazily once from a JSON file in the report template folder. A
 * missing or unreadable file gives the defaults set on the properties. Save writes the file,
 * replaces the cached instance and then raises Changed, so listeners read the new Current.
 */
using System.Text.Json;
using PelbeTec.Server.App.Reports;

namespace PelbeTec.Server.App.Printing;

/// <summary>Auto-print settings, kept as JSON beside the report templates.</summary>
public sealed class AutoPrintSettings
{
    public bool Enabled { get; set; }
    public string? PrinterName { get; set; }
    public int QuietSeconds { get; set; } = 2;
    public int MaxWaitSeconds { get; set; } = 15;
    public int MaxBatch { get; set; } = 30;

    private static string FilePath => Path.Combine(ReportStore.Dir, "auto-print.json");
    private static AutoPrintSettings? _current;

    /// <summary>Raised after <see cref="Save"/>.</summary>
    public static event Action? Changed;

    public static AutoPrintSettings Current => _current ??= Load();

    private static AutoPrintSettings Load()
    {
        // A file holding JSON null also falls back to defaults.
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<AutoPrintSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { }
        return new();
    }

    public static void Save(AutoPrintSettings settings)
    {
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        _current = settings;
        Changed?.Invoke();
    }
}
