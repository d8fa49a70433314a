/*
 * Covers the shared layer: localization lookups and the consistency of every language table, the
 * offline submission package and its key binding, the seekable asset cipher, the discovery
 * datagrams and score rounding. LocTests is the only class that changes the process-wide language,
 * and each of its tests leaves English set when it ends.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using PelbeTec.Shared;
using PelbeTec.Shared.Discovery;
using PelbeTec.Shared.Exam;
using PelbeTec.Shared.Offline;
using PelbeTec.Shared.Prefetch;
using Xunit;

namespace PelbeTec.Tests.Shared;

/// <summary>Switches the process-wide language: runs in the localization collection, while no other test does.</summary>
[Collection(nameof(PelbeTec.Tests.Hosting.LocalizationTests))]
public class LocTests
{
    [Fact]
    public void Lookup_takes_the_current_language_then_the_key()
    {
        // The language is process-wide, so finally puts English back even when an assertion fails.
        try
        {
            Loc.SetLanguage("de");
            Assert.Equal(Loc.Table("de")["common.female"], Loc.T("common.female"));
            Assert.NotEqual("Female", GenderText.Display("Nữ"));
            // A missing key comes back as the key itself, from T and from F alike.
            Assert.Equal("no.such.key", Loc.T("no.such.key"));
            Assert.Equal("no.such.key", Loc.F("no.such.key", 1));
            // A template that takes no argument still formats; extra args are ignored.
            Assert.Equal(Loc.T("common.essay"), Loc.F("common.essay", 1, 2));
        }
        finally { Loc.SetLanguage("en"); }
    }

    [Fact]
    public void Every_language_table_has_the_English_keys_and_their_placeholders()
    {
        // Slots pulls out placeholders such as {0} or {1:N2}, sorted, so a translation may reorder
        // them but must keep the same set and formats.
        static string Slots(string text) => string.Join(" ", Regex.Matches(text, @"\{\d+(:[^}]*)?\}").Select(m => m.Value).Order());
        var en = Loc.Table("en");
        foreach (var language in Loc.Supported.Where(l => l.Code != "en"))
        {
            var table = Loc.Table(language.Code);
            // Each table must carry exactly the English key set, no more and no fewer.
            Assert.Equal(en.Keys.Order(), table.Keys.Order());
            foreach (var (key, english) in en)
                Assert.True(Slots(english) == Slots(table[key]), $"{language.Code} {key}: {table[key]}");
        }
    }

    [Fact]
    public void English_table_loads_and_templates_take_the_arguments_their_callers_pass()
    {
        Assert.True(Loc.Table("en").Count > 1000);
        // A template asking for more placeholders than the caller passes falls back to the key.
        (string Key, object[] Args)[] calls =
        [
            ("common.answered", [3, 10]),
            ("srv.after_which_this_machine_reverts_to", ["expires today", "Free", ""]),
            ("srv.grid_seats", ["P101", 5, 8, 40]),
            ("core.seated_candidates_rooms_test_versions_ne", [30, 2, 4, "", 0]),
            ("srv.questions_score_raw", ["01", "Ann", 20, 7.5, 10, 15, 20]),
            ("srv.free_disk_space_gb", ["", "C:\\", 12.3]),
        ];
        // F answers with the key when a template wants more arguments than it is given, so a
        // result other than the key shows that the template fits its callers' argument count.
        foreach (var (key, args) in calls)
            Assert.NotEqual(key, Loc.F(key, args));
        Assert.Equal("Seated 30 candidates in 2 rooms with 4 test versions; 0 neighbours with the same version.",
            Loc.F("core.seated_candidates_rooms_test_versions_ne", 30, 2, 4, "", 0));
    }

    [Fact]
    public void Unsupported_codes_normalize_to_null_and_set_English()
    {
        Assert.Equal("pt", Loc.Normalize(" pt_BR "));
        Assert.Null(Loc.Normalize("xx"));
        // SetLanguage reports the language actually used, falling back to English.
        Assert.Equal("en", Loc.SetLanguage("xx"));
    }
}

public class CodecTests
{
    /// <summary>
    /// Candidate id 42 and the values 7 and 2 are the same ones the session key is derived from
    /// below.
    /// </summary>
    private static OfflineManifest Manifest() => new(1, 42, 7, 2, "SBD01", "Ann", "Maths", DateTime.UtcNow.Ticks, 2);
    private static readonly OfflinePayload Payload = new([new OfflineAnswer(1, "A", 1), new OfflineAnswer(2, "1,0", 2)]);

    [Fact]
    public void Stsub_round_trips_with_the_derived_key()
    {
        // The session key derives from the master bytes plus the candidate and two further ids, so
        // changing any id yields a different key.
        var key = OfflineSubmissionCodec.DeriveSessionKey(new byte[32], 42, 7, 2);
        var pkg = OfflineSubmissionCodec.Pack(Manifest(), Payload, key);

        // ReadManifest needs no key: the manifest is readable before decryption.
        Assert.Equal("SBD01", OfflineSubmissionCodec.ReadManifest(pkg).Sbd);
        var back = OfflineSubmissionCodec.Unpack(pkg, key, out var m);
        Assert.Equal(42, m.CandidateId);
        Assert.Equal(Payload.Answers, back.Answers);
    }

    [Fact]
    public void Stsub_refuses_another_attempts_key_and_a_tampered_manifest()
    {
        var key = OfflineSubmissionCodec.DeriveSessionKey(new byte[32], 42, 7, 2);
        var pkg = OfflineSubmissionCodec.Pack(Manifest(), Payload, key);
        // Only the last id differs, as for another attempt; that key must fail to open the
        // package.
        var other = OfflineSubmissionCodec.DeriveSessionKey(new byte[32], 42, 7, 3);
        Assert.ThrowsAny<CryptographicException>(() => OfflineSubmissionCodec.Unpack(pkg, other, out _));

        // Rewrite manifest.json with another candidate name, keeping answers.enc.
        using var ms = new MemoryStream();
        // The package is copied into a stream so Update mode can rewrite it; leaveOpen keeps the
        // stream usable after the archive is disposed and flushed.
        ms.Write(pkg);
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Update, true))
        {
            var e = zip.GetEntry("manifest.json")!;
            string text;
            using (var r = new StreamReader(e.Open())) text = r.ReadToEnd();
            // The entry is deleted and recreated with the altered text, leaving answers.enc
            // untouched.
            e.Delete();
            using var w = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            w.Write(text.Replace("Ann", "Bob"));
        }
        // Changing only the manifest makes unpacking fail, so the manifest is covered by the
        // integrity check on the encrypted answers.
        Assert.ThrowsAny<CryptographicException>(() => OfflineSubmissionCodec.Unpack(ms.ToArray(), key, out _));
    }

    [Fact]
    public void AssetCipher_decrypts_from_any_offset()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var plain = RandomNumberGenerator.GetBytes(1000);
        // The nonce comes from the lowercase hex SHA-256 of the content.
        var nonce = AssetCipher.NonceFor(Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant());
        var data = (byte[])plain.Clone();
        using (var enc = new AssetCipher(key, nonce)) enc.Transform(data);
        Assert.NotEqual(plain, data);

        var tail = data[333..];
        // Starting the cipher at offset 333 and decrypting only the tail yields the plaintext's
        // tail, so any part of an asset can be decrypted on its own.
        using (var dec = new AssetCipher(key, nonce, 333)) dec.Transform(tail);
        Assert.Equal(plain[333..], tail);
    }

    [Fact]
    public void Discovery_offer_round_trips_and_other_datagrams_are_ignored()
    {
        var offer = new ServerOffer("Room A", "127.0.0.1", 5000, "Final", "1.0");
        Assert.Equal(offer, DiscoveryProtocol.TryDecodeOffer(DiscoveryProtocol.EncodeOffer(offer)));
        Assert.True(DiscoveryProtocol.IsDiscover(DiscoveryProtocol.EncodeDiscover()));
        // A discover datagram decodes as no offer, so a listener can tell the two kinds apart.
        Assert.Null(DiscoveryProtocol.TryDecodeOffer(DiscoveryProtocol.EncodeDiscover()));
    }
}

public class ScoreRoundingTests
{
    /// <summary>
    /// Round25 takes the nearest quarter (7.1 → 7.0), Round50 the nearest half (7.76 → 8.0), and
    /// Digits with 0 digits takes 2.5 to 3.
    /// </summary>
    [Theory]
    [InlineData(ScoreRoundingRule.Round25, 0.375, 0.5)]   // float sum on a band edge goes up
    [InlineData(ScoreRoundingRule.Round25, 7.1, 7.0)]
    [InlineData(ScoreRoundingRule.Round50, 7.76, 8.0)]
    [InlineData(ScoreRoundingRule.Digits, 2.5, 3.0)]      // midpoint away from zero
    public void Apply_rounds_by_rule(ScoreRoundingRule rule, double score, double expected)
        => Assert.Equal(expected, ScoreRounding.Apply(score, rule, 0), 9);

    [Fact]
    public void Format_uses_the_rules_digits()
    {
        // Round25 formats with two decimals; Digits uses the count passed in, here 3.
        Assert.Equal("47.50", ScoreRounding.Format(47.5, ScoreRoundingRule.Round25, 0));
        Assert.Equal("8.333", ScoreRounding.Format(8.3333, ScoreRoundingRule.Digits, 3));
    }
}
