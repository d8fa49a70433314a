/*
 * Supplies a per-install ID that is read once from machine.id and cached. When that file is absent
 * or blank, the ID is made by hashing a random GUID with the machine name and then saved.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelbeTec.Server.Core;

public static class MachineIdentity
{
    private static string? _cached;
    private static string Dir => LicensePaths.Dir;
    private static string FilePath => Path.Combine(Dir, "machine.id");
    public static string Current => _cached ??= GetOrCreate();

    private static string GetOrCreate()
    {
        // If reading or writing fails, it falls back to a hash of the machine name alone, which
        // stays stable but is not saved.
        try
        {
            if (File.Exists(FilePath))
            {
                var v = File.ReadAllText(FilePath).Trim();
                if (v.Length > 0) return v;
            }
            Directory.CreateDirectory(Dir);
            var id = Sha256Hex(Guid.NewGuid().ToString("N") + "|" + Environment.MachineName);
            File.WriteAllText(FilePath, id);
            return id;
        }
        catch { return Sha256Hex(Environment.MachineName); }
    }

    private static string Sha256Hex(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}
