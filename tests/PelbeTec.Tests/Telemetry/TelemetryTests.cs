/*
 * Checks the telemetry pipeline: TelemetryQueue stores events in a per-test database, merging
 * repeated aggregate events per key and keeping each unique event apart; Peek returns them highest
 * priority first; TelemetryFlusher posts a batch to the context's endpoint and deletes only the
 * rows the server lists as accepted; PiiScrubber strips personal details from text.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PelbeTec.Telemetry;
using Xunit;

namespace PelbeTec.Tests.Telemetry;

public class TelemetryTests
{
    private static string TempDb() => Path.Combine(Directory.CreateTempSubdirectory("pt-tel").FullName, "telemetry.db");

    [Fact]
    public void Aggregates_count_per_key_and_unique_events_stay_apart()
    {
        var q = new TelemetryQueue(TempDb(), new TelemetryContext { App = "server", Version = "1" });
        // Two identical feature_enter/exams aggregates merge into one row with count 2, rooms gets
        // its own row, and both exam_started events stay separate, making four rows.
        q.EnqueueAggregate("feature_enter", TelemetryPriority.Low, "exams", "{}");
        q.EnqueueAggregate("feature_enter", TelemetryPriority.Low, "exams", "{}");
        q.EnqueueAggregate("feature_enter", TelemetryPriority.Low, "rooms", "{}");
        q.EnqueueUnique("exam_started", TelemetryPriority.Exam, "{}");
        q.EnqueueUnique("exam_started", TelemetryPriority.Exam, "{}");

        var rows = q.Peek(10);
        Assert.Equal(4, rows.Count);
        Assert.Equal("exam_started", rows[0].Type);   // higher priority first
        Assert.Equal(2, rows.Single(r => r.Type == "feature_enter" && r.Count == 2).Count);
        Assert.Equal("server", rows[0].App);
    }

    [Fact]
    public async Task Flusher_posts_to_the_endpoint_and_deletes_only_accepted_rows()
    {
        var q = new TelemetryQueue(TempDb(), new TelemetryContext());
        q.EnqueueUnique("error", TelemetryPriority.Error, "{\"message\":\"a\"}");
        q.EnqueueUnique("error", TelemetryPriority.Error, "{\"message\":\"b\"}");
        // The second event is the one the fake server will leave out of its accepted list.
        var keep = q.Peek(10)[1].EventId;

        var port = TestPorts.Free();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string? received = null;
        // The fake server answers one request, returning every received event id except keep as
        // accepted.
        var server = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            using (var r = new StreamReader(ctx.Request.InputStream)) received = await r.ReadToEndAsync();
            var ids = JsonDocument.Parse(received).RootElement.GetProperty("events").EnumerateArray()
                .Select(e => e.GetProperty("event_id").GetString()).Where(id => id != keep);
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = true, accepted = ids }));
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });

        var ctxTel = new TelemetryContext { Endpoint = () => $"http://127.0.0.1:{port}/telemetry/client" };
        var sent = await new TelemetryFlusher(q, ctxTel, () => true).FlushOnceAsync();
        // Awaiting the server task makes sure received is set before it is inspected.
        await server;

        // Two events were posted but only one was accepted, and the flusher counts just that one.
        Assert.Equal(1, sent);
        // The props text is embedded as a JSON object, not as a quoted string.
        Assert.Contains("\"props\":{\"message\":\"a\"}", received);
        Assert.Equal(keep, Assert.Single(q.Peek(10)).EventId);
    }

    [Fact]
    public async Task Nothing_is_sent_while_disabled_or_without_endpoint()
    {
        var q = new TelemetryQueue(TempDb(), new TelemetryContext());
        q.EnqueueUnique("error", TelemetryPriority.Error, "{}");
        // Without an endpoint nothing is sent, and with the enabled callback returning false
        // nothing is sent either; the event stays queued.
        Assert.Equal(0, await new TelemetryFlusher(q, new TelemetryContext(), () => true).FlushOnceAsync());
        var off = new TelemetryContext { Endpoint = () => "http://127.0.0.1:9/x" };
        Assert.Equal(0, await new TelemetryFlusher(q, off, () => false).FlushOnceAsync());
        Assert.Equal(1, q.Count());
    }

    [Fact]
    public void Scrub_removes_mail_addresses_ips_and_user_folders()
    {
        var s = PiiScrubber.Scrub("mail ann@school.edu from 10.1.2.3 at /home/ann/x.cs");
        Assert.DoesNotContain("ann", s);
        Assert.DoesNotContain("10.1.2.3", s);
        Assert.Equal("", PiiScrubber.Scrub(null));
    }
}
