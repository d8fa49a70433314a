namespace PelbeTec.Server.Core;

/// <summary>Keeps SQLite files where they can be written.</summary>
public static class SqlitePath
{
    /// <summary>
    /// The path itself when its folder can be written; otherwise the same file name under the user's
    /// local application data in <paramref name="appFolder"/>, with an existing file copied there once.
    /// </summary>
    public static string EnsureWritable(string path, string appFolder)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full)!;
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, $".write-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            ClearReadOnly(full);
            return full;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            var alt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolder, Path.GetFileName(full));
            Directory.CreateDirectory(Path.GetDirectoryName(alt)!);
            if (!File.Exists(alt) && File.Exists(full)) File.Copy(full, alt);
            ClearReadOnly(alt);
            return alt;
        }
    }

    /// <summary>Drops the read-only attribute a copied database may carry.</summary>
    public static void ClearReadOnly(string path)
    {
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly))
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
    }
}
