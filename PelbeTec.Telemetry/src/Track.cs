using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PelbeTec.Telemetry;

/// <summary>
/// Neobligāta telemetrija. Visas metodes ir drošas — nekas nenotiek, ja telemetrija nav
/// inicializēta vai ir izslēgta. Nekad neizmet izņēmumu
/// galvenā posma kodā.
///
/// Klienta pusē (<see cref="Init"/> ar app="client") lietošanas metrika netiek vākta —
/// tiek saglabāti un sūtīti tikai kļūdu ieraksti.
/// </summary>
public static class Track
{
    private static bool _enabled = true;
    private static TelemetryQueue? _queue;
    private static TelemetryFlusher? _flusher;
    private static bool _errorsOnly;

    /// <summary>Iespējo/izslēdz telemetriju. Izslēdzot rinda tiek notīrīta.</summary>
    public static bool Enabled
    {
        get => _enabled;
        // Clearing the queue on disable discards any entries not yet sent; re-enabling does not
        // restore them.
        set { _enabled = value; if (!value) { try { _queue?.Clear(); } catch { /* dzēseklis */ } } }
    }

    /// <summary>Inicializē klientu vienu reizi palaišanas laikā.</summary>
    public static void Init(TelemetryContext ctx, string dbPath, bool enabled = true, bool echoToConsole = false)
    {
        // A second Init is ignored even with a different context, so the app, errors-only mode and
        // database path of the first call stay fixed.
        if (_queue is not null) return;                 // idempotents
        try
        {
            _enabled = enabled;
            // Only an App of "client", in any letter case, turns on errors-only mode.
            _errorsOnly = string.Equals(ctx.App, "client", StringComparison.OrdinalIgnoreCase);
            _queue = new TelemetryQueue(dbPath, ctx) { Echo = echoToConsole };
            // The flusher reads _enabled through this delegate on each use, so later changes to
            // Enabled take effect without restarting it.
            _flusher = new TelemetryFlusher(_queue, ctx, () => _enabled);
            _flusher.Start();
        }
        catch { /* telemetrija nedrīkst traucēt palaišanai */ }
    }

    /// <summary>Pieprasa tūlītēju sūtīšanu (nebloķē). Klusi neko nedara, ja nav inicializēts.</summary>
    public static void Flush()
    {
        try { _flusher?.TryFlushNow(); } catch { /* dzēseklis */ }
    }

    /// <summary>Apkopota lietošanas metrika.</summary>
    public static void AppOpen()
    {
        if (!ReadyUsage()) return;
        try { _queue!.EnqueueAggregate("app_open", TelemetryPriority.Low, "", "{}"); }
        catch { /* dzēseklis */ }
    }

    public static void Feature(string feature)
    {
        if (!ReadyUsage() || string.IsNullOrWhiteSpace(feature)) return;
        // Feature names are cut to 80 characters, and the cut name is also the aggregation key.
        feature = feature.Length > 80 ? feature[..80] : feature;
        try
        {
            _queue!.EnqueueAggregate("feature_enter", TelemetryPriority.Low, feature,
                props(("feature", feature)));
        }
        catch { /* dzēseklis */ }
    }

    public static void ExamStarted(int candidateCount, int subjectCount)
    {
        if (!ReadyUsage()) return;
        try { _queue!.EnqueueUnique("exam_started", TelemetryPriority.Exam,
            props(("candidate_count", candidateCount), ("subject_count", subjectCount))); }
        catch { /* dzēseklis */ }
    }

    public static void ExamFinished(int candidateCount, int durationSec)
    {
        if (!ReadyUsage()) return;
        try { _queue!.EnqueueUnique("exam_finished", TelemetryPriority.Exam,
            props(("candidate_count", candidateCount), ("duration_sec", durationSec))); }
        catch { /* dzēseklis */ }
    }

    /// <summary>Kļūda. PII tiek izgriezta. Grupēšana notiek ar stack_hash.</summary>
    public static void Error(string source, Exception ex)
    {
        if (!Ready()) return;
        try
        {
            // Reflection izsaukumi izņēmumus ietin TargetInvocationException, kas neko
            // neizskaidro. Atklāj reālo cēloni un glabā iekšējo izņēmumu ķēdi, lai katru
            // ziņojumu varētu diagnosticēt atsevišķi.
            var wrapper = ex?.GetType().Name ?? "Unknown";
            var inner = Unwrap(ex);
            // If ex is null, kind falls back to "Unknown" and msg and stack come from scrubbing
            // null, which StackHash and the length check then rely on.
            var kind = inner?.GetType().Name ?? wrapper;
            var msg = PiiScrubber.Scrub(inner?.Message);
            var stack = PiiScrubber.Scrub(inner?.StackTrace);
            var hash = StackHash(kind, stack);
            _queue!.EnqueueAggregate("error", TelemetryPriority.Error, hash,
                props(
                    ("source", source),
                    ("error_kind", kind),        // reālais konkrētais tips
                    ("stack_hash", hash),
                    ("wrapper_kind", wrapper == kind ? null : wrapper),
                    ("inner_chain", InnerChain(ex)),
                    ("message", msg),
                    ("stack", stack.Length > 2000 ? stack[..2000] : stack)));
        }
        catch { /* dzēseklis */ }
    }

    /// <summary>Noņem reflection iesaiņojumus (<see cref="TargetInvocationException"/>, <see cref="AggregateException"/> ar vienu iekšējo izņēmumu) — grupē reālais tips.</summary>
    private static Exception? Unwrap(Exception? ex)
    {
        // At most ten wrapper layers are peeled; an AggregateException with several inner
        // exceptions stops the unwrap, since no single real cause can be picked.
        for (var i = 0; i < 10 && ex is not null; i++)
        {
            Exception? next = ex switch
            {
                TargetInvocationException tie => tie.InnerException,
                AggregateException { InnerExceptions.Count: 1 } ag => ag.InnerExceptions[0],
                _ => null,
            };
            if (next is null) return ex;
            ex = next;
        }
        return ex;
    }

    /// <summary>Iekšējo izņēmumu ķēde, lai viens izņēmums neslēptu pārējos.</summary>
    private static string? InnerChain(Exception? ex)
    {
        var sb = new StringBuilder();
        // The 1500 limit is checked before each append, so the result can exceed it by one
        // scrubbed message.
        for (var cur = ex?.InnerException; cur is not null && sb.Length < 1500; cur = cur.InnerException)
        {
            if (sb.Length > 0) sb.Append(" -> ");
            sb.Append(cur.GetType().Name).Append(": ").Append(PiiScrubber.Scrub(cur.Message));
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    public static void Update(string fromVer, string toVer)
    {
        if (!ReadyUsage()) return;
        try { _queue!.EnqueueUnique("app_update", TelemetryPriority.Low,
            props(("from", fromVer), ("to", toVer))); }
        catch { /* dzēseklis */ }
    }

    /// <summary>Ievieto rindā klientu pārsūtītās kļūdas. Tiek pieņemti tikai kļūdu ieraksti; pārbaudīts tiek tikai <see cref="Ready"/>, ne lietošanas metrikas ierobežojums.</summary>
    public static void IngestRelayed(IEnumerable<TelemetryRow> rows)
    {
        if (!Ready()) return;
        foreach (var r in rows)
        {
            // Relayed rows other than errors are dropped here, even on an installation that
            // collects usage metrics.
            if (r.Type != "error") continue;   // tikai kļūdas
            // Each row has its own try, so one failing row does not stop the rest.
            try { _queue!.EnqueueRaw(r); }
            catch { /* dzēseklis */ }
        }
    }

    private static bool Ready() => _enabled && _queue is not null;
    private static bool ReadyUsage() => Ready() && !_errorsOnly;   // klients: tikai kļūdas

    private static string StackHash(string kind, string stack)
    {
        // With an empty stack, top is empty and the key is just "kind|", so all errors of one type
        // without a stack share one hash.
        var top = stack.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var key = kind + "|" + string.Join("\n", top[..Math.Min(3, top.Length)]);
        // The hash is the first 16 hex characters (64 bits) of a SHA-1 over the error type plus at
        // most the first three non-empty trimmed stack lines, so the same error from different
        // builds or deeper callers groups together.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant()[..16];
    }

    private static string props(params (string k, object? v)[] kv)
    {
        var o = new JsonObject();
        foreach (var (k, v) in kv)
            o[k] = v switch { null => null, int i => JsonValue.Create(i), long l => JsonValue.Create(l), bool b => JsonValue.Create(b), _ => JsonValue.Create(v.ToString()) };
        return o.ToJsonString();
    }
}
