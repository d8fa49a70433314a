using System.Collections.Concurrent;
using System.Security.Cryptography;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;

namespace PelbeTec.Server.Core;

/// <summary>
/// The exam server's live state in memory: who is connected and on which machine, the latest answers,
/// attempts, commands waiting for offline candidates, exit and switch requests, and prefetch tokens.
/// </summary>
public sealed class ServerState
{
    /// <summary>One hub connection: the student who signed in on it and the candidate it sits as.</summary>
    public sealed class Session
    {
        public int? StudentId;
        public long? CandidateId;
        public string Machine = "";
    }

    /// <summary>The machine a candidate is bound to.</summary>
    private sealed record Binding(string ConnectionId, string ClientId, string Machine);

    /// <summary>A pending machine switch; a struct, because callers read it even when none is stored.</summary>
    public readonly record struct SwitchRequest(string FromMachine, string ToMachine, string? ToClientId);

    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<long, Binding> _bindings = new();
    private readonly ConcurrentDictionary<long, ConcurrentDictionary<int, (string Text, long Seq)>> _answers = new();
    private readonly ConcurrentDictionary<long, byte> _hydrated = new();
    private readonly ConcurrentDictionary<long, int> _attempts = new();
    private readonly ConcurrentDictionary<long, ConcurrentQueue<(string Method, string Payload)>> _commands = new();
    private readonly ConcurrentDictionary<long, byte> _exitRequests = new();
    private readonly ConcurrentDictionary<long, SwitchRequest> _switchRequests = new();
    private readonly ConcurrentDictionary<long, string?> _switchDenied = new();
    private readonly ConcurrentDictionary<string, int> _prefetchTokens = new();
    private readonly ConcurrentDictionary<long, int> _prefetchPercent = new();
    private readonly ConcurrentDictionary<string, (long CandidateId, int SubjectId)> _practicalTokens = new();

    /// <summary>Where finalized results are made durable; set when the server starts.</summary>
    internal PersistenceQueue? Queue { get; set; }

    public event Action<string>? Logged;
    public event Action<long>? CandidateFinalized;

    public void Log(string message) => Logged?.Invoke($"{DateTime.Now:HH:mm:ss} {message}");

    // ---- finalize ----
    public object FinalizeGate { get; } = new();

    /// <summary>
    /// Applies a result to a candidate still open (not Finished or Suspension), under the gate, and queues it
    /// for the database. False when the candidate is gone or already locked.
    /// </summary>
    public bool TryFinalize(Func<CandidateRecord?> get, Action<CandidateRecord> apply)
    {
        lock (FinalizeGate)
        {
            var c = get();
            if (c is null || c.Status is "Finished" or "Suspension") return false;
            apply(c);
            Queue?.TryEnqueue(new CandidateFinished(c.Id, c.Score ?? 0, c.RawScore ?? 0, c.RawMax ?? 0, c.Percent ?? 0,
                c.FinishedUtc ?? DateTime.UtcNow));
            return true;
        }
    }

    public void NotifyFinalized(long candidateId) => CandidateFinalized?.Invoke(candidateId);

    // ---- answers ----
    public IReadOnlyDictionary<int, string> GetAnswers(long candidateId)
        => _answers.TryGetValue(candidateId, out var m) ? m.ToDictionary(kv => kv.Key, kv => kv.Value.Text) : ExamServer.EmptyAnswers;

    public bool HasAnswers(long candidateId) => _answers.TryGetValue(candidateId, out var m) && !m.IsEmpty;

    public bool TryBeginHydration(long candidateId) => _hydrated.TryAdd(candidateId, 0);

    public void RestoreAnswer(long candidateId, int questionId, string text, long seq) => UpsertAnswer(candidateId, questionId, text, seq);

    /// <summary>Keeps the answer only when its sequence is newer than the one held; true when it was kept.</summary>
    public bool UpsertAnswer(long candidateId, int questionId, string text, long seq)
    {
        var m = _answers.GetOrAdd(candidateId, _ => new());
        var kept = false;
        m.AddOrUpdate(questionId, _ => { kept = true; return (text, seq); },
            (_, old) => { kept = seq > old.Seq; return kept ? (text, seq) : old; });
        return kept;
    }

    public int AnsweredCount(long candidateId)
        => _answers.TryGetValue(candidateId, out var m) ? m.Values.Count(v => !string.IsNullOrWhiteSpace(v.Text)) : 0;

    public int ClearAnswersFor(long candidateId) => _answers.TryRemove(candidateId, out var m) ? m.Count : 0;

    // ---- attempts ----
    public int BumpAttempt(long candidateId) => _attempts.AddOrUpdate(candidateId, 2, (_, a) => a + 1);

    public int CurrentAttempt(long candidateId) => _attempts.GetValueOrDefault(candidateId, 1);

    internal void SetAttempt(long candidateId, int attempt) => _attempts[candidateId] = attempt;

    // ---- sessions and presence ----
    public Session SessionOf(string connectionId) => _sessions.GetOrAdd(connectionId, _ => new Session());

    /// <summary>Connections on which a student signed in or a candidate joined.</summary>
    public int ActiveSessions => _sessions.Values.Count(s => s.StudentId is not null || s.CandidateId is not null);

    public bool IsActive(string connectionId)
        => _sessions.TryGetValue(connectionId, out var s) && (s.StudentId is not null || s.CandidateId is not null);

    public void Disconnected(string connectionId) => _sessions.TryRemove(connectionId, out _);

    public HashSet<long> GetOnlineCandidates()
        => _sessions.Values.Select(s => s.CandidateId).OfType<long>().ToHashSet();

    public bool IsOnline(long candidateId) => _sessions.Values.Any(s => s.CandidateId == candidateId);

    /// <summary>
    /// Binds the candidate to this client's machine. False when another machine holds it: the caller
    /// then learns that machine's name.
    /// </summary>
    public bool TryBind(long candidateId, string connectionId, string clientId, string machine, out string boundMachine)
    {
        var b = _bindings.AddOrUpdate(candidateId, _ => new Binding(connectionId, clientId, machine),
            (_, old) => old.ClientId == clientId ? new Binding(connectionId, clientId, machine) : old);
        boundMachine = b.Machine;
        return b.ClientId == clientId;
    }

    /// <summary>Releases the candidate's machine binding; the connection id that held it, or null.</summary>
    public string? ForceUnbindActive(long candidateId)
    {
        if (!_bindings.TryRemove(candidateId, out var b)) return null;
        foreach (var s in _sessions.Values)
            if (s.CandidateId == candidateId) s.CandidateId = null;
        return b.ConnectionId;
    }

    // ---- commands for offline candidates ----
    public void EnqueueCommand(long candidateId, string method, string payload)
        => _commands.GetOrAdd(candidateId, _ => new()).Enqueue((method, payload));

    public IReadOnlyList<(string Method, string Payload)> TakeCommands(long candidateId)
    {
        var list = new List<(string, string)>();
        if (_commands.TryGetValue(candidateId, out var q))
            while (q.TryDequeue(out var cmd)) list.Add(cmd);
        return list;
    }

    // ---- exit requests ----
    public IEnumerable<long> ExitRequestIds => _exitRequests.Keys;
    public void AddExitRequest(long candidateId) => _exitRequests[candidateId] = 0;
    public void RemoveExitRequest(long candidateId) => _exitRequests.TryRemove(candidateId, out _);

    // ---- machine switch ----
    public IEnumerable<long> SwitchRequestIds => _switchRequests.Keys;
    public void AddSwitchRequest(long candidateId, SwitchRequest request) => _switchRequests[candidateId] = request;
    public bool TryGetSwitchRequest(long candidateId, out SwitchRequest request) => _switchRequests.TryGetValue(candidateId, out request);
    public void RemoveSwitchRequest(long candidateId) => _switchRequests.TryRemove(candidateId, out _);

    /// <summary>The proctor refused the switch: the request goes, and that client is told so once.</summary>
    public void MarkSwitchDenied(long candidateId, string? clientId)
    {
        _switchRequests.TryRemove(candidateId, out _);
        _switchDenied[candidateId] = clientId;
    }

    public bool TakeSwitchDenied(long candidateId, string clientId)
        => _switchDenied.TryGetValue(candidateId, out var denied) && denied == clientId && _switchDenied.TryRemove(candidateId, out _);

    // ---- prefetch ----
    public string IssuePrefetchToken(int studentId) => Issue(_prefetchTokens, studentId);

    public bool TryResolvePrefetchToken(string token, out int studentId) => _prefetchTokens.TryGetValue(token, out studentId);

    public void ReportPrefetch(long candidateId, int percent) => _prefetchPercent[candidateId] = Math.Clamp(percent, 0, 100);

    public void ResetPrefetchPercent(IEnumerable<long> candidateIds)
    {
        foreach (var id in candidateIds) _prefetchPercent.TryRemove(id, out _);
    }

    public int CountPrefetchReady(IEnumerable<long> candidateIds) => candidateIds.Count(id => _prefetchPercent.GetValueOrDefault(id) >= 100);

    // ---- practical uploads ----
    public string IssuePracticalToken(long candidateId, int subjectId) => Issue(_practicalTokens, (candidateId, subjectId));

    public bool TryResolvePracticalToken(string token, out (long CandidateId, int SubjectId) owner) => _practicalTokens.TryGetValue(token, out owner);

    private static string Issue<T>(ConcurrentDictionary<string, T> tokens, T owner)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        tokens[token] = owner;
        return token;
    }
}
