/*
 * Produces one identifier string per machine and caches it for the process. On Windows it reads
 * MachineGuid from the 64-bit LocalMachine registry view. Otherwise, or when that value is
 * missing, it uses a GUID kept in a text file under local application data, creating the file on
 * first use.
 */
namespace PelbeTec.Client.Core;

public static class ClientIdentity
{
    private static string? _cached;

    public static string Get()
    {
        if (_cached != null) return _cached;
        var id = ReadMachineGuid() ?? ReadOrCreateFileId();
        _cached = id;
        return id;
    }

    static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var k = Microsoft.Win32.RegistryKey
                .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                             Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var v = k?.GetValue("MachineGuid") as string;
            // Blank or whitespace values count as missing, so the file fallback takes over.
            return string.IsNullOrWhiteSpace(v) ? null : v!.Trim();
        }
        catch { return null; }
    }

    static string ReadOrCreateFileId()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTecExam");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "client_id.txt");
            if (File.Exists(file))
            {
                var v = File.ReadAllText(file).Trim();
                if (!string.IsNullOrEmpty(v)) return v;
            }
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllText(file, id);
            return id;
        }
        catch { return Guid.NewGuid().ToString("N"); }
    }
}
