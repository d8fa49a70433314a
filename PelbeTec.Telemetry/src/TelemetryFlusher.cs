/*
 * Runs a background loop that flushes each Interval, or sooner when woken. A flush posts up to 200
 * queued rows as one JSON batch and deletes only the rows whose event ids the endpoint lists as
 * accepted. Start creates the loop once, and TryFlushNow wakes it through a one-slot semaphore.
 * Rows stay queued when sending is disabled, when there is no endpoint, when the response is not a
 * success, or when the reply has no accepted array.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTec.Telemetry;

/// <summary>
/// Sends queued events to <see cref="TelemetryContext.Endpoint"/> in the background and deletes
/// the ones the endpoint accepted. Nothing is sent while disabled or without an endpoint.
/// </summary>
public sealed class TelemetryFlusher
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly TelemetryQueue _q;
    private readonly TelemetryContext _ctx;
    private readonly Func<bool> _enabled;
    /// <summary>
    /// The semaphore starts empty with a maximum of one, so several wake calls made before the loop
    /// runs collapse into a single early round.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private Task? _loop;

    public TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(1);

    public TelemetryFlusher(TelemetryQueue q, TelemetryContext ctx, Func<bool> enabled)
    {
        _q = q; _ctx = ctx; _enabled = enabled;
    }

    /// <summary>
    /// ??= makes repeated Start calls reuse the first loop instead of starting a second one.
    /// </summary>
    public void Start() => _loop ??= Task.Run(async () =>
    {
        while (true)
        {
            // WaitAsync with a timeout returns either when woken or after Interval, and one flush
            // runs in both cases.
            await _wake.WaitAsync(Interval);
            // An exception here, such as a network error or an unreadable reply, ends only this
            // round; the rows stay in the queue for the next one.
            try { await FlushOnceAsync(); } catch { /* tried again next round */ }
        }
    });

    /// <summary>Asks the loop to send now; does not wait.</summary>
    public void TryFlushNow()
    {
        // A Release while the slot is already set throws, which means a flush is already pending,
        // so the exception is ignored.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Posts one batch; returns how many rows the endpoint accepted (and were deleted).</summary>
    public async Task<int> FlushOnceAsync(CancellationToken ct = default)
    {
        var endpoint = _ctx.Endpoint();
        if (!_enabled() || string.IsNullOrEmpty(endpoint)) return 0;
        // Peek returns rows in the queue's priority-then-age order, so the most important rows go
        // first when more than 200 are waiting.
        var rows = _q.Peek(200);
        if (rows.Count == 0) return 0;

        var events = new JsonArray();
        foreach (var r in rows)
            events.Add(new JsonObject
            {
                ["event_id"] = r.EventId, ["type"] = r.Type, ["app"] = r.App, ["version"] = r.Version,
                ["os"] = r.Os, ["machine_id"] = r.MachineId, ["ts_local"] = r.TsLocal,
                ["date_part"] = r.DatePart, ["count"] = r.Count, ["props"] = JsonNode.Parse(r.PropsJson),
            });
        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new JsonObject { ["events"] = events }),
        };
        var token = _ctx.Token();
        if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return 0;

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // Only the ids the endpoint echoes back are deleted; rows it leaves out are sent again
        // next round.
        if (!doc.RootElement.TryGetProperty("accepted", out var acc) || acc.ValueKind != JsonValueKind.Array) return 0;
        var ids = acc.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList();
        _q.Delete(ids);
        return ids.Count;
    }
}
