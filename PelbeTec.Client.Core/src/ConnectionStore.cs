/*
 * Keeps the last chosen server as JSON in connection.json. Load gives null when the file is absent
 * or can't be read or parsed, Save overwrites the file, and Clear deletes it. All three swallow
 * I/O errors.
 */
using System.Text.Json;

namespace PelbeTec.Client.Core;

/// <summary>
/// Persists the last chosen server.
/// </summary>
public static class ConnectionStore
{
    static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "PelbeTecExam", "connection.json");

    public static RememberedServer? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // A JSON null literal in the file also yields null here.
            return JsonSerializer.Deserialize<RememberedServer>(File.ReadAllText(FilePath));
        }
        catch { return null; }
    }

    public static void Save(RememberedServer server)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(server));
        }
        catch { }
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }
}
