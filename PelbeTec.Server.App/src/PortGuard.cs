/*
 * Checks whether a TCP port is free by briefly starting and stopping a listener on every IPv4
 * address, and only looks for the owner when that bind fails. The result says whether the holder
 * is this process or names it, with "?" when no owner is found or its process cannot be read. The
 * owner lookup scans /proc, so where that is absent it finds nothing.
 */
using System.Net;
using System.Net.Sockets;

namespace PelbeTec.Server.App;

/// <summary>Whether a TCP port is free, and which process holds it when it isn't.</summary>
public static class PortGuard
{
    public sealed record TcpPortStatus(bool Free, bool OwnerIsSelf, string OwnerName);

    public static TcpPortStatus CheckTcp(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
            return new(true, false, "");
        }
        catch (SocketException) { }
        // A null pid never equals the current process id, so it falls through to the "?" name.
        var pid = OwnerPid(port);
        if (pid == Environment.ProcessId) return new(false, true, "");
        string name = "?";
        try { if (pid is int id) name = System.Diagnostics.Process.GetProcessById(id).ProcessName; } catch { }
        return new(false, false, name);
    }

    /// <summary>Linux: the listening socket's inode from /proc/net/tcp*, then the process whose fd holds it.</summary>
    private static int? OwnerPid(int port)
    {
        try
        {
            // The local address column shows the port as four uppercase hex digits, e.g. 5000
            // gives ":1388"; column 3 "0A" is the listening state and column 9 the socket inode.
            var hex = ":" + port.ToString("X4");
            var inodes = new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists)
                .SelectMany(File.ReadLines)
                .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(c => c.Length > 9 && c[1].EndsWith(hex) && c[3] == "0A")
                .Select(c => $"socket:[{c[9]}]").ToHashSet();
            if (inodes.Count == 0) return null;
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
                try
                {
                    // Each fd entry is a link whose target reads "socket:[inode]", the form built
                    // into the set above; processes whose fd folder cannot be read are skipped.
                    if (Directory.EnumerateFiles(Path.Combine(dir, "fd"))
                        .Any(fd => new FileInfo(fd).LinkTarget is { } t && inodes.Contains(t))) return pid;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }
}
