/*
 * Tests the client's local pieces without a live server: the answer session over its SQLite store,
 * and the prefetch cache behind the local asset server. Each test uses a fresh temp path named
 * with a new GUID.
 */
using System.Net;
using System.Security.Cryptography;
using PelbeTec.Client.Core;
using PelbeTec.Client.Core.Prefetch;
using PelbeTec.Shared.Prefetch;
using Xunit;

namespace PelbeTec.Tests.ClientCore;

public class AnswerSessionTests
{
    [Fact]
    public async Task Local_answers_keep_the_newest_seq_survive_a_restart_and_reset_on_a_new_attempt()
    {
        var db = Path.Combine(Path.GetTempPath(), $"answers-{Guid.NewGuid():N}.db");
        // The hub is never connected, so FlushAsync cannot deliver anything and the answers stay
        // unsent.
        await using var hub = new HubConnectionManager();   // never connected: nothing is sent
        using var store = new LocalAnswerStore(db);

        using (var s = new ExamClientSession(hub, store, TimeSpan.FromHours(1)))
        {
            s.Begin(42, attempt: 1);
            s.SetAnswer(1, "A");
            // Each SetAnswer takes the next sequence number: A is 1, B is 2 and C is 3. After the
            // relaunch, D therefore gets 4.
            s.SetAnswer(1, "B");
            s.SetAnswer(2, "C");
            await s.FlushAsync();
            Assert.True(s.HasUnsentAnswers);
        }
        // Question 1 is stored with seq 2 (B), so a write with seq 1 is older and is ignored.
        store.Upsert(42, 1, "stale", clientSeq: 1);          // an older write is dropped
        store.MarkSynced(42, 1, clientSeq: 1);               // an ack for an older seq marks nothing
        // Questions 1 and 2 both stay unsynced because the ack for seq 1 did not match the stored
        // seq 2.
        Assert.Equal(2, store.GetUnsynced(42).Count);

        using var again = new ExamClientSession(hub, store, TimeSpan.FromHours(1));
        again.Begin(42, attempt: 1);                         // relaunch: answers and seq continue
        Assert.Equal("B", again.LocalAnswers()[1]);
        again.SetAnswer(3, "D");
        Assert.Equal(4, again.Snapshot().Single(a => a.QuestionId == 3).ClientSeq);

        // A new attempt number clears the local answers kept for the earlier attempt.
        again.Begin(42, attempt: 2);                         // server reset the attempt
        Assert.False(again.HasLocalAnswers());
    }
}

public class PrefetchStoreTests
{
    [Fact]
    public async Task Local_server_serves_a_prefetched_asset_only_once_it_decrypts_to_its_sha256()
    {
        var store = new PrefetchStore(Path.Combine(Path.GetTempPath(), $"prefetch-{Guid.NewGuid():N}"));
        // Reset first so the cache starts empty.
        store.Reset();
        var plain = RandomNumberGenerator.GetBytes(70_000);
        var sha = Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant();
        var key = RandomNumberGenerator.GetBytes(32);
        // The cipher is made by transforming a copy in place, with the nonce derived from the
        // content hash, which is the same form the downloader writes.
        var cipher = (byte[])plain.Clone();
        using (var c = new AssetCipher(key, AssetCipher.NonceFor(sha))) c.Transform(cipher);
        File.WriteAllBytes(store.CipherPath(sha), cipher);   // as the downloader leaves it

        // Upstream is a closed port: whatever the cache cannot serve fails with 502.
        using var local = new LocalAssetServer(store, "http://127.0.0.1:9/");
        Assert.True(local.TryStart());
        local.SetManifest(new SubjectAssetManifest(1, "v1", [new AssetEntry("img/a.png", plain.Length, sha, AssetTier.Image)], plain.Length));
        using var http = new HttpClient { BaseAddress = new Uri(local.BaseUrl!) };

        // Without the right key the cached file cannot be served and the upstream on port 9 is
        // closed, so the request ends in 502. A wrong key also leaves no decrypted copy behind.
        Assert.Equal(HttpStatusCode.BadGateway, (await http.GetAsync("assets/img/a.png")).StatusCode);   // no key yet
        local.SetKeys(new Dictionary<string, string> { [sha] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) });
        Assert.Equal(HttpStatusCode.BadGateway, (await http.GetAsync("assets/img/a.png")).StatusCode);   // wrong key
        Assert.Null(store.PlainPath(sha));

        local.SetKeys(new Dictionary<string, string> { [sha] = Convert.ToBase64String(key) });
        // Only the request that decrypted to the expected SHA-256 counts as served from cache.
        Assert.Equal(plain, await http.GetByteArrayAsync("assets/img/a.png"));
        Assert.Equal(1, local.ServedFromCache);
        // Reset removes the decrypted copy along with the rest of the cache.
        store.Reset();
        Assert.Null(store.PlainPath(sha));
    }
}
