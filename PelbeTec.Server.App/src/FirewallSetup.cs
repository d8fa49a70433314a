using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PelbeTec.Server.App;

/// <summary>
/// Opens the exam server's ports (TCP 5000, UDP discovery) in the Windows firewall before the host
/// starts. Other systems leave the firewall to the administrator: nothing to do there.
/// </summary>
public static class FirewallSetup
{
    public static async Task EnsureAsync()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        var exe = Environment.ProcessPath ?? "";
        foreach (var (name, proto) in new[] { ("PelbeTec Exam TCP", "TCP"), ("PelbeTec Exam UDP", "UDP") })
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo("netsh",
                    $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol={proto} program=\"{exe}\" profile=any")
                { CreateNoWindow = true, UseShellExecute = false });
                if (p != null) await p.WaitForExitAsync();
            }
            catch (Exception ex) { Program.LogCrash("firewall", ex); }
        }
    }
}
