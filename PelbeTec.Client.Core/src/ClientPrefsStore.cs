/*
 * Stores ClientPrefs as JSON in client-prefs.json under local application data. Load returns
 * defaults when the file is absent or unreadable, or when it deserializes to null. Save ignores
 * write errors.
 */
using System.Text.Json;

namespace PelbeTec.Client.Core;

/// <summary>User preferences saved on the client (per Windows user).</summary>
public sealed class ClientPrefs
{
    public string? Language { get; set; }
    public bool ShowVietnameseTyping { get; set; }
}

public static class ClientPrefsStore
{
    static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "PelbeTecExam", "client-prefs.json");

    public static ClientPrefs Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ClientPrefs>(File.ReadAllText(FilePath)) ?? new ClientPrefs();
        }
        catch { }
        return new ClientPrefs();
    }

    public static void Save(ClientPrefs prefs)
    {
        try
        {
            // The folder may not exist yet on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
        }
        catch { }
    }
}
