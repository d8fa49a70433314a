/*
 * Enumerates running processes on Windows on a timer and kills the process tree of any whose name
 * is in a case-insensitive blacklist, reporting each kill through an optional callback. The first
 * scan runs one second after construction; this process's own name is skipped, and Dispose stops
 * the timer.
 */
using System.Diagnostics;

namespace PelbeTec.Client.Core;

/// <summary>
/// Polls running processes every <paramref name="intervalMs"/>; kills any whose
/// ProcessName matches the blacklist.
/// </summary>
public sealed class ProcessGuard : IDisposable
{
    private readonly HashSet<string> _blacklist;
    private readonly Action<string>? _onViolation;
    private readonly Timer _timer;
    private readonly string _selfName;
    private volatile bool _disposed;

    public ProcessGuard(IEnumerable<string> blacklist, Action<string>? onViolation = null, int intervalMs = 3000)
    {
        // Entries are trimmed and a trailing .exe is dropped, since ProcessName has no extension:
        // " Notepad.EXE " becomes "Notepad", and blank entries are discarded.
        _blacklist = new HashSet<string>(
            blacklist.Select(b => StripExt(b.Trim())).Where(b => b.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        _onViolation = onViolation;
        try { _selfName = Process.GetCurrentProcess().ProcessName; } catch { _selfName = ""; }
        _timer = new Timer(_ => Scan(), null, 1000, intervalMs);
    }

    private void Scan()
    {
        if (_disposed || _blacklist.Count == 0) return;
        if (!OperatingSystem.IsWindows()) return;

        Process[] procs;
        try { procs = Process.GetProcesses(); } catch { return; }

        foreach (var p in procs)
        {
            try
            {
                var name = p.ProcessName;
                if (name.Equals(_selfName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!_blacklist.Contains(name)) continue;
                // Reading or killing a process that has exited or is protected throws; the catch
                // moves on, so the callback fires only after a successful kill.
                p.Kill(entireProcessTree: true);
                _onViolation?.Invoke(name);
            }
            catch { }
            finally { try { p.Dispose(); } catch { } }
        }
    }

    private static string StripExt(string s) => s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s[..^4] : s;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
    }
}
