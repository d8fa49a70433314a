/*
 * Handles four jobs for the exam server: answers to file-upload questions, prefetch asset
 * manifests and their encrypted download, the per-subject student analysis, and relaying client
 * telemetry. An upload answer is a JSON manifest, rebuilt by scanning the question's directory and
 * written to State and the queue under a marker that keeps rising. Asset manifests are rebuilt
 * from the current catalog into _manifestHolder, and any subject whose version changed gets its
 * prefetch progress reset and a SignalR broadcast. The /prefetch endpoints map a bearer token to a
 * student, check that the student sits the requested subject, and stream the listed file encrypted
 * over an optional byte range.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using PelbeTec.Server.Core.Analysis;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.Core.Prefetch;
using PelbeTec.Shared;
using PelbeTec.Shared.Prefetch;
using PelbeTec.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace PelbeTec.Server.Core
{
    public sealed partial class ExamServer : IAsyncDisposable
    {
        // True when 'questionId' is a practical file-upload leaf for this candidate's
        // subject (so its answer is an upload-file manifest, not plain text).
        bool IsFileQuestionOf(long candidateId, int questionId)
        {
            // Returns false when no catalog is loaded or the candidate is unknown; otherwise it
            // scans the candidate's practical leaves one by one.
            var cat = _catalogHolder.Current;
            if (cat is null || !cat.CandidatesById.TryGetValue(candidateId, out var cr)) return false;
            foreach (var (leaf, _) in cat.PracticalLeavesFor(cr))
                if (leaf.Id == questionId) return true;
            return false;
        }

        // Persists the per-leaf manifest of the files the candidate uploaded
        // as the answer record. Wraps in the per-(cid,qid)
        // marker lock so concurrent uploads serialize.
        void PersistManifest(long candidateId, int subjectId, int questionId)
        {
            var key = (candidateId, questionId);
            // One lock object per (candidate, question) is created once and kept. Two calls for
            // the same pair therefore cannot interleave the directory scan, the marker allocation
            // and the upsert.
            var locker = _manifestLocks.GetOrAdd(key, _ => new object());
            lock (locker)
            {
                string dir = QuestionDir(subjectId, candidateId, questionId);
                var entries = new List<object>();
                // A missing directory still produces and persists a manifest, with count 0 and an
                // empty file list.
                if (Directory.Exists(dir))
                {
                    foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        // Files ending in ".uploading" are left out of the manifest.
                        if (f.EndsWith(".uploading", StringComparison.OrdinalIgnoreCase)) continue;
                        long    sz;
                        DateTime modUtc;
                        // If a file disappears or can't be read between enumeration and FileInfo,
                        // it is skipped rather than failing the whole manifest.
                        try
                        {
                            var fi = new FileInfo(f);
                            sz      = fi.Length;
                            modUtc  = fi.LastWriteTimeUtc;
                        }
                        catch { continue; }
                        // Forward-slash relative path for cross-platform consistency.
                        string rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
                        // The "o" format writes a round-trip ISO 8601 timestamp, so the
                        // modification time keeps its full precision.
                        entries.Add(new { name = rel, size = sz, mod = modUtc.ToString("o") });
                    }
                }

                string answerJson = JsonSerializer.Serialize(new
                {
                    mode  = "files",
                    qid   = questionId,
                    count = entries.Count,
                    files = entries,
                    at    = DateTime.UtcNow.ToString("o"),
                }, (JsonSerializerOptions?)null);

                // The marker for a key always rises. The first call uses the current ticks, and
                // later calls take the larger of now and prev + 1. For example, prev = 1000 with
                // the clock still at 1000 (or behind it) gives 1001.
                long marker = _manifestSeq.AddOrUpdate(key,
                    _ => DateTime.UtcNow.Ticks,
                    (_, prev) => Math.Max(DateTime.UtcNow.Ticks, prev + 1));

                // State is updated before anything is enqueued. _queue is read once into a local
                // so both events go to the same instance; when it is null, only the in-memory
                // state changes.
                State.UpsertAnswer(candidateId, questionId, answerJson, marker);
                var q = _queue;
                q?.TryEnqueue(new AnswerUpserted(candidateId, questionId, answerJson, marker, DateTime.UtcNow));
                // The logged event also carries State.CurrentAttempt for the candidate, read at
                // persist time.
                q?.TryEnqueue(new AnswerLogged(candidateId, questionId, answerJson, marker, State.CurrentAttempt(candidateId), DateTime.UtcNow));
            }
        }

        /// <summary>
        /// Turns backslashes into '/', trims each segment, drops empty, "." and ".." segments, and
        /// replaces invalid file-name characters with '_'. It returns null when the input is blank
        /// or nothing survives. For example, "../x/ /y" becomes "x/y".
        /// </summary>
        static string? SanitizeRelPath(string? relPath)
        {
            if (string.IsNullOrWhiteSpace(relPath)) return null;
            var rawSegs = relPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var safe    = new List<string>();
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (var segment in rawSegs)
            {
                string s = segment.Trim();
                // ".." is discarded rather than resolved, so no segment of the result names a
                // parent directory.
                if (s is "." or "..") continue;
                if (s.Length == 0) continue;
                if (s.IndexOfAny(invalid) >= 0)
                    s = new string(s.Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray());
                if (s.Length > 0) safe.Add(s);
            }
            return safe.Count > 0 ? string.Join('/', safe) : null;
        }

        // ------------------------------------------------- prefetch / bulk-import assets ----
        public  AssetManifestSet          AssetManifests => _manifestHolder.Current;

        /// <summary>
        /// Assets sit in an "assets" folder beside the database file. When Path.GetDirectoryName
        /// yields null (a root path), the app base directory is used instead.
        /// </summary>
        string AssetRoot => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(DbPath)) ?? AppContext.BaseDirectory, "assets");

        // Rebuild the prefetch manifests from the current catalog + asset files, then
        // push an AssetManifestChanged push to candidates of any subject whose version flipped.
        void RebuildAssetManifests()
        {
            var cat = _catalogHolder.Current;
            // With no catalog or no database path, the set is cleared and no change notification
            // is sent.
            if (cat is null || string.IsNullOrEmpty(DbPath)) { _manifestHolder.Current = AssetManifestSet.Empty; return; }
            var prev = _manifestHolder.Current;
            try
            {
                _manifestHolder.Current = AssetManifestBuilder.Build(cat, AssetRoot, _assetHashes);
            }
            catch (Exception ex)
            {
                // On a build failure the set is emptied and logged. The early return skips
                // NotifyChangedManifests, so clients are not told about the empty set.
                _manifestHolder.Current = AssetManifestSet.Empty;
                State.Log(Loc.F("core.could_not_build_the_resource_catalog", ex.Message));
                return;
            }
            NotifyChangedManifests(prev, _manifestHolder.Current);
        }

        /// <summary>
        /// A subject counts as changed when it is new in 'after' or its version differs. Subjects
        /// only in 'before' are not notified. Each changed subject's candidates have their prefetch
        /// percentages reset, and the broadcast goes to all connected clients, carrying the subject
        /// id and new version. With no hub context, nothing is sent.
        /// </summary>
        void NotifyChangedManifests(AssetManifestSet before, AssetManifestSet after)
        {
            var cat = _catalogHolder.Current;
            foreach (var (subjectId, m) in after.BySubject)
            {
                if (before.BySubject.TryGetValue(subjectId, out var old) && old.Version == m.Version) continue;
                // Reset this subject's prefetch percentages so they refetch the new version.
                if (cat is not null)
                    State.ResetPrefetchPercent(cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId).Select(c => c.Id));
                _hubContext?.Clients.All.SendAsync("AssetManifestChanged", subjectId, m.Version);
            }
        }

        bool IsAssetRequestAllowed(HttpContext ctx)
        {
            // Loopback callers pass for any path. Other callers need a non-empty, unescaped path
            // under /assets/ that AssetGate.IsPublic accepts for the current manifests and
            // catalog.
            var remote = ctx.Connection.RemoteIpAddress;
            if (remote is not null && IPAddress.IsLoopback(remote)) return true; 
            string p = ctx.Request.Path.Value ?? "";
            if (!p.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase)) return false;
            string relG = Uri.UnescapeDataString(p["/assets/".Length..]);
            if (relG.Length == 0) return false;
            return AssetGate.IsPublic(_manifestHolder.Current, _catalogHolder.Current, relG);
        }

        // ---- /prefetch/* — token-authenticated bulk asset distribution (background mode) ----
        void MapPrefetchEndpoints(IEndpointRouteBuilder app)
        {
            // Order matters here: the token is checked first (401), then the subject
            // (400/403/503). A subject without a manifest gets a placeholder with version "empty"
            // and no files, not a 404.
            app.MapGet("/prefetch/manifest", (HttpContext ctx) =>
            {
                if (!TryPrefetchAuth(ctx, out var studentId)) return Results.Unauthorized();
                if (!TryAuthorizeSubject(studentId, ctx, out var subjectId, out var deny)) return deny!;
                if (!_manifestHolder.Current.BySubject.TryGetValue(subjectId, out var m))
                    return Results.Json(new { subjectId, version = "empty", totalBytes = 0L, files = Array.Empty<object>() });
                return Results.Json(new
                {
                    subjectId = m.SubjectId,
                    version   = m.Version,
                    totalBytes = m.TotalBytes,
                    files     = m.Files.Select(f => new { name = f.Name, size = f.Size, sha256 = f.Sha256, tier = (int)f.Tier }),
                });
            });

            // GET /prefetch/asset?subject=&name= — authorized encrypted asset bytes, Range-
            // supporting.
            app.MapGet("/prefetch/asset", async (HttpContext ctx) =>
            {
                if (!TryPrefetchAuth(ctx, out var studentId)) return Results.Unauthorized();
                if (!TryAuthorizeSubject(studentId, ctx, out var subjectId, out var deny)) return deny!;

                // The name must match a manifest entry case-insensitively. The disk path is then
                // built from entry.Name, never from the query string.
                string? name = ctx.Request.Query["name"];
                if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest("Missing name.");
                if (!_manifestHolder.Current.BySubject.TryGetValue(subjectId, out var m))
                    return Results.NotFound();
                var entry = m.Files.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (entry is null) return Results.NotFound();
                // Guard path traversal: resolve under the asset root.
                string full = Path.Combine(AssetRoot, entry.Name);
                // The separator appended to the root makes a sibling folder such as "assets2" fail
                // the prefix test.
                if (!Path.GetFullPath(full).StartsWith(Path.GetFullPath(AssetRoot + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                if (!File.Exists(full)) return Results.NotFound();

                long size = entry.Size;
                // Compute byte range and status code *before* writing any headers (the response
                // stream is flushed when headers are first sent, so we can't fix the status later).
                if (!RangeHeader.TryParse(ctx.Request.Headers.Range.ToString(), size, out var from, out var to))
                {
                    ctx.Response.Headers.ContentRange = $"bytes */{size}";
                    return Results.StatusCode(StatusCodes.Status416RangeNotSatisfiable);
                }
                // from and to are inclusive. With size 1000, from 100 and to 199 give 206,
                // Content-Length 100 and "bytes 100-199/1000". from 0 and to 999 give a plain 200
                // with no Content-Range.
                bool isPartial = from > 0 || to < size - 1;
                ctx.Response.StatusCode        = isPartial ? StatusCodes.Status206PartialContent : StatusCodes.Status200OK;
                ctx.Response.ContentType       = "application/octet-stream";
                ctx.Response.Headers.AcceptRanges = "bytes";
                ctx.Response.Headers.CacheControl = "no-store"; // an encrypted blob; don't let proxies cache it
                ctx.Response.ContentLength        = to - from + 1;
                if (isPartial)
                    ctx.Response.Headers.ContentRange = $"bytes {from}-{to}/{size}";

                // The key depends on both the subject and the file's SHA-256, and the nonce on the
                // hash alone.
                var key   = _exportKeys.DeriveAssetKey(subjectId, entry.Sha256);
                var nonce = AssetCipher.NonceFor(entry.Sha256);
                await StreamEncryptedAsync(full, from, to, key, nonce, ctx.Response.Body, ctx.RequestAborted);
                // The body has already been written, so a result that writes nothing is returned.
                return Net6Compat.EmptyResult;
            });
        }

        /// <summary>
        /// Reads bytes from..to of the file in 64 KiB chunks, encrypts each chunk in place and
        /// writes it out. It stops at end of file or on cancellation.
        /// </summary>
        static async Task StreamEncryptedAsync(string path, long from, long to, byte[] key, byte[] nonce, Stream output, CancellationToken ct)
        {
            // The cipher is started at offset 'from', so a range in the middle of the file is
            // encrypted without processing the bytes before it.
            using var cipher = new AssetCipher(key, nonce, from);
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, options: FileOptions.Asynchronous | FileOptions.SequentialScan);
            fs.Seek(from, SeekOrigin.Begin);
            var buf = new byte[64 * 1024];
            long remaining = to - from + 1;
            while (remaining > 0 && !ct.IsCancellationRequested)
            {
                // The cast is safe because the value is at most the buffer length.
                int want = (int)Math.Min(buf.Length, remaining);
                int read = await fs.ReadAsync(buf.AsMemory(0, want), ct);
                if (read <= 0) break;
                cipher.Transform(buf.AsSpan(0, read)); // plaintext -> ciphertext in place
                await output.WriteAsync(buf.AsMemory(0, read), ct);
                remaining -= read;
            }
        }

        bool TryAuthorizeSubject(int studentId, HttpContext ctx, out int subjectId, out IResult? error)
        {
            subjectId = 0; error = null;
            // A missing or non-numeric subject gives 400, no catalog gives 503, and a student with
            // no candidate in that subject gives 403.
            if (!int.TryParse((string?)ctx.Request.Query["subject"], out subjectId)) { error = Results.BadRequest("Missing subject."); return false; }
            var cat = _catalogHolder.Current;
            if (cat is null) { error = Results.StatusCode(StatusCodes.Status503ServiceUnavailable); return false; }
            // The out parameter is copied to a local because C# does not allow out parameters to
            // be captured by a lambda.
            int sid = subjectId;
            bool ok = cat.CandidatesForStudent(studentId).Any(c => c.SubjectId == sid);
            if (!ok) { error = Results.StatusCode(StatusCodes.Status403Forbidden); return false; }
            return true;
        }

        // Resolves the bearer prefetch token of the request to a student id.
        bool TryPrefetchAuth(HttpContext ctx, out int studentId)
        {
            studentId = 0;
            string auth = ctx.Request.Headers.Authorization.ToString();
            // The scheme is matched case-insensitively and the token is trimmed. A missing header
            // or a different scheme fails with studentId 0.
            if (string.IsNullOrEmpty(auth) || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
            return State.TryResolvePrefetchToken(auth["Bearer ".Length..].Trim(), out studentId);
        }

        // -------------------------------------------------------- student analysis ----

        /// <summary>
        /// Builds the long-list analysis for one selected subject. Returns <see
        /// langword="null"/> when the catalog isn't ready.
        /// </summary>
        public async Task<StudentAnalysisDto?> BuildStudentAnalysisAsync(int subjectId)
        {
            // An unknown subjectId is not rejected: subj stays null, the title becomes "", and
            // candidates with that id are still analysed.
            if (_catalog is null) return null;
            var subj     = _catalog.Subjects.GetValueOrDefault(subjectId);
            // Only handed-in papers, as in the item analysis: a candidate who never signed in has no paper.
            var finished = _catalog.CandidatesById.Values.Where(c => c.SubjectId == subjectId && c.Status == "Finished").ToList();

            // Part columns = the distinct groups of the questions, in definition order.
            // The displayed part of a question is its OWN explicit group ('Group'); a
            // question with no group falls under the "whole test" part.
            var partOrder = new List<string>();
            // Together with partOrder, this keeps part columns in first-seen order across the
            // candidates as they are visited.
            var partSeen  = new HashSet<string>();

            // Per-candidate answer-change totals: every write of an answer beyond its
            // first counts as a change. Bulk-loaded for the finished candidates in ONE
            // statement instead of a per-row loop.
            var changeByCand = new Dictionary<long, int>();
            // Without a repository, every candidate's change count stays 0.
            if (_repo is not null)
            {
                // Each returned count is a number of writes, and the first write is not a change.
                // Three writes of one answer add 2, and one write adds 0. Rows for the same
                // candidate are summed.
                foreach (var (candId, _, dbChanges) in await _repo.LoadAnswerChangeCountsAsync(
                             finished.Select(c => c.Id).ToList()))
                    changeByCand[candId] = changeByCand.GetValueOrDefault(candId) + Math.Max(0, dbChanges - 1);
            }

            var cohortCorrect = new Dictionary<string, int>();
            var cohortTotal   = new Dictionary<string, int>();
            var rows = new List<StudentAnalysisRow>();

            // Bulk-load all answers of the finished candidates in one round-trip.
            var bulkAnswers  = await AnswersForReportAsync(finished);

            foreach (var c in finished)
            {
                // A candidate with no loaded answers uses EmptyAnswers, so every question is
                // checked against "".
                var ansMap  = bulkAnswers.TryGetValue(c.Id, out var m) ? m : EmptyAnswers;
                var pc = new Dictionary<string, int>();
                var pt = new Dictionary<string, int>();
                int blank = 0;
                foreach (var q in _catalog.QuestionsFor(c))
                {
                    // A blank or whitespace Group falls under the localized "whole test" part, and
                    // other groups are trimmed, so "A " and "A" share a column.
                    string part = string.IsNullOrWhiteSpace(q.Group) ? Loc.T("common.whole_test") : q.Group.Trim();
                    if (partSeen.Add(part)) partOrder.Add(part);
                    // Blank is counted only for questions marked wrong whose stored answer is
                    // empty or whitespace.
                    bool ok = CheckerService.Correct(q, ansMap.GetValueOrDefault(q.Id, ""));
                    pt[part] = pt.GetValueOrDefault(part) + 1;
                    if (ok)
                    {
                        pc[part] = pc.GetValueOrDefault(part) + 1;
                        cohortCorrect[part] = cohortCorrect.GetValueOrDefault(part) + 1;
                    }
                    else if (string.IsNullOrWhiteSpace(ansMap.GetValueOrDefault(q.Id, "")))
                        blank++;
                    cohortTotal[part] = cohortTotal.GetValueOrDefault(part) + 1;
                }
                // Only parts this candidate actually has are listed, in the shared column order.
                // For example, 3 correct out of 4 gives 75.0.
                var parts = partOrder.Where(pt.ContainsKey)
                    .Select(p => new StudentPartDto(p, pc.GetValueOrDefault(p), pt[p],
                        pt[p] > 0 ? pc.GetValueOrDefault(p) * 100.0 / pt[p] : 0))
                    .ToList();
                string strongest = "", weakest = "";
                // Strongest and weakest are set only with two or more parts. The sorts are stable,
                // so ties go to the earlier part, and if all percentages are equal both name the
                // first part.
                if (parts.Count > 1)
                {
                    strongest = parts.OrderByDescending(x => x.Percent).First().Part;
                    weakest   = parts.OrderBy(x => x.Percent).First().Part;
                }
                // Whole seconds between start and finish. The value is null when either time is
                // missing or finish is not after start.
                int? duration = (c.StartUtc is var s && c.FinishedUtc is var f && s.HasValue && f.HasValue && f.Value > s.Value)
                    ? (int)(f!.Value - s!.Value).TotalSeconds : (int?)null;
                // The score after any deduction, as the score sheet shows it.
                rows.Add(new StudentAnalysisRow(c.Sbd, c.FullName, Scoring.ScoreFormula.ApplyPenalty(c.Score, c.Penalty, subj), parts,
                    strongest, weakest, changeByCand.GetValueOrDefault(c.Id), blank, duration));
            }

            // Cohort percentages pool the counts rather than averaging each candidate's
            // percentage. A at 3/4 and B at 1/2 give 4/6, which is 66.7, not 62.5.
            var cohort = new Dictionary<string, double>();
            foreach (var p in partOrder)
                cohort[p] = cohortTotal.GetValueOrDefault(p) > 0
                    ? cohortCorrect.GetValueOrDefault(p) * 100.0 / cohortTotal[p] : 0;
            // Rows are sorted by penalised score, highest first, with a null score sorted as 0.
            rows = rows.OrderByDescending(r => r.Score ?? 0).ToList();
            return new StudentAnalysisDto(subj?.Title ?? "", finished.Count, partOrder, cohort, rows);
        }

        // ---------------------------------------------------------- client telemetry ----

        // Client apps push telemetry events; the server relays the rows to the
        // telemetry store via Track.IngestRelayed. No authentication.
        void MapTelemetryEndpoint(IEndpointRouteBuilder app)
        {
            // Events without a string event_id and type are silently dropped and left out of
            // 'accepted'. Other missing fields get defaults, and props is kept only when it is a
            // JSON object.
            app.MapPost("/telemetry/client", async (HttpContext ctx) =>
            {
                try
                {
                    // Any exception, from malformed JSON through ingestion, yields ok=false with
                    // nothing accepted.
                    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                    var root = doc.RootElement;
                    // A body without an "events" array is answered ok=true with an empty accepted
                    // list.
                    if (!root.TryGetProperty("events", out var evs) || evs.ValueKind != JsonValueKind.Array)
                        return Results.Json(new { ok = true, accepted = Array.Empty<string>() });

                    var rows = new List<TelemetryRow>();
                    var accepted = new List<string>();
                    foreach (var e in evs.EnumerateArray())
                    {
                        string? id = Str(e, "event_id"), type = Str(e, "type");
                        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(type)) continue;
                        accepted.Add(id);
                        rows.Add(new TelemetryRow
                        {
                            EventId = id, Type = type,
                            App = Str(e, "app") ?? "client", Version = Str(e, "version") ?? "",
                            Os = Str(e, "os") ?? "", MachineId = Str(e, "machine_id") ?? "",
                            LicenseKey = null,
                            TsLocal = Str(e, "ts_local") ?? "",
                            DatePart = Int(e, "date_part") ?? 0,
                            Count = Int(e, "count") ?? 1,
                            PropsJson = e.TryGetProperty("props", out var p) && p.ValueKind == JsonValueKind.Object
                                        ? p.GetRawText() : "{}",
                        });
                    }
                    // All valid rows of the request are handed over in one batch.
                    Track.IngestRelayed(rows);
                    return Results.Json(new { ok = true, accepted });
                }
                catch { return Results.Json(new { ok = false, accepted = Array.Empty<string>() }); }
            });
        }

        /// <summary>
        /// Returns null when the element isn't an object, the property is missing, or its value
        /// isn't a JSON string.
        /// </summary>
        static string? Str(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        /// <summary>
        /// Returns null when the element isn't an object, the property is missing or not a number,
        /// or the number doesn't fit an Int32 (for example 1.5 or 3000000000).
        /// </summary>
        static int? Int(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : null;
    }
}
