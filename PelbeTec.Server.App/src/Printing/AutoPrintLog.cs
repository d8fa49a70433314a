using System.Text.Json;

namespace PelbeTec.Server.App.Printing;

/// <summary>
/// Journal of answer sheets waiting to be printed, kept in the exam folder so that sheets still
/// pending when the app stops can be printed in the next session.
/// </summary>
public sealed class AutoPrintLog
{
    private readonly string _path;
    private readonly HashSet<long> _pending;
    private bool _dirty;

    public AutoPrintLog(string examDir)
    {
        _path = Path.Combine(examDir, "auto-print.json");
        try { _pending = File.Exists(_path) ? JsonSerializer.Deserialize<HashSet<long>>(File.ReadAllText(_path)) ?? [] : []; }
        catch { _pending = []; }
    }

    public IReadOnlyList<long> PendingIds() { lock (_pending) return _pending.Order().ToList(); }

    public bool IsPending(long id) { lock (_pending) return _pending.Contains(id); }

    public void MarkPending(long id) { lock (_pending) _dirty |= _pending.Add(id); }

    public void MarkPrinted(List<long> ids) => Forget(ids);

    public void Forget(IEnumerable<long> ids) { lock (_pending) foreach (var id in ids) _dirty |= _pending.Remove(id); }

    public void ForgetFromPreviousSession(IReadOnlyList<long> ids) => Forget(ids);

    public void SaveIfDirty()
    {
        lock (_pending)
        {
            if (!_dirty) return;
            File.WriteAllText(_path, JsonSerializer.Serialize(_pending));
            _dirty = false;
        }
    }
}
