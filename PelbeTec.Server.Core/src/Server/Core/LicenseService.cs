/*
 * Decides whether this install runs licensed or on the free tier. It reads a signed token file,
 * checks its RSA signature against the embedded public key, then checks the payload's machine ID
 * and validity dates before copying plan limits into the public properties. Refresh resets to free
 * first, so any failed check leaves free limits plus a RejectReason. Time checks use TimeRatchet
 * rather than the raw clock.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTec.Server.Core;

public sealed class LicenseService
{
    private static string Dir => LicensePaths.Dir;
    private static string TokenPath => Path.Combine(Dir, "license.token");

    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAoaGsjIebaeMq+Nxs6TDM
        pX+u2rIfaBPcbeYXj4uzHV7hus3YDtxDmzP2k7ZCT3rU8a5xO6jiFy4oXuUXcyhM
        uXXm4MnHdl58PDfWkvkVKeCFIwZ/EwEQ3cKLjTSkP2vWAi0MR4/5rVBqE3RDGQvm
        ViY48OR4dFz+x6PSeQRs3fzbl2MsndZiPY+Gg8bLYdKXJ+jaAINeGDeXsI/NU6nl
        uUJrR9d4WIDQXk6buzAdQqN5xYiE3E/I3d3229VV9Yp3uCbm43DsH3IYhJigAJmp
        BI8WbwlFQ6ldyekK4fx2XXbwmf/S9CxG8FToTuZGePQRDGoNBBqF+y+P0CyeRV4k
        CwIDAQAB
        -----END PUBLIC KEY-----
        """;

    public bool IsLicensed { get; private set; }
    public int MaxConcurrent { get; private set; } = FreeMaxConcurrent;
    public const int FreeMaxConcurrent = 20;
    public IReadOnlyCollection<string> Features { get; private set; } = Array.Empty<string>();
    public string PlanName { get; private set; } = PelbeTec.Shared.Loc.T("core.free");
    public DateTime? ExpiresAt { get; private set; }
    public string? LicenseKey { get; private set; }
    public string MachineId => MachineIdentity.Current;
    public string? RejectReason { get; private set; }
    public DateTime? ExpiredOn { get; private set; }

    public LicenseService() => Refresh();

    public bool Has(string feature) => Features.Contains(feature);

    /// <summary>
    /// Counts calendar days between today's date and the expiry date, ignoring times of day, and
    /// uses the raw clock rather than TimeRatchet; it is null when unlicensed.
    /// </summary>
    public int? DaysLeft => ExpiresAt is { } e ? (e.Date - DateTime.Now.Date).Days : null;

    public void RefreshIfExpired()
    {
        // ExpiresAt is set only after a successful check, so a free install never re-reads the
        // token here.
        if (ExpiresAt is { } e && TimeRatchet.EffectiveNow() > e)
            Refresh();
    }

    public void InstallToken(string token) { Directory.CreateDirectory(Dir); File.WriteAllText(TokenPath, token.Trim()); Refresh(); }
    public string? RawToken
    {
        get
        {
            try { return File.Exists(TokenPath) ? File.ReadAllText(TokenPath).Trim() : null; }
            catch { return null; }
        }
    }
    /// <summary>
    /// File errors are ignored, and Refresh still runs and re-evaluates whatever file remains.
    /// </summary>
    public void RemoveToken() { try { if (File.Exists(TokenPath)) File.Delete(TokenPath); } catch { } Refresh(); }

    /// <summary>
    /// A token whose nbf is at most one day after the effective now is still accepted.
    /// </summary>
    private static readonly TimeSpan NotBeforeTolerance = TimeSpan.FromDays(1);

    public void Refresh()
    {
        // Resetting to free first means each early return below leaves the free limits in place.
        SetFree();
        RejectReason = null;
        ExpiredOn = null;
        try
        {
            if (!File.Exists(TokenPath)) return;
            // Malformed base64, invalid JSON or a non-string field throws here or below and lands
            // in the catch, which resets to free and reports the message.
            var payloadBytes = VerifySignature(File.ReadAllText(TokenPath).Trim());
            if (payloadBytes is null) { RejectReason = PelbeTec.Shared.Loc.T("core.invalid_token_signature_the_server_s"); return; }
            using var doc = JsonDocument.Parse(payloadBytes);
            var p = doc.RootElement;
            // The payload must carry this machine's ID, and the comparison ignores case.
            if (!string.Equals(p.TryGetProperty("mid", out var m) ? m.GetString() : null,
                               MachineIdentity.Current, StringComparison.OrdinalIgnoreCase))
            { RejectReason = PelbeTec.Shared.Loc.T("core.the_token_was_issued_for_a"); return; }
            var now = TimeRatchet.EffectiveNow();
            if (!TryGetDate(p, "nbf", out var nbf) || !TryGetDate(p, "exp", out var exp))
            { RejectReason = PelbeTec.Shared.Loc.T("core.the_token_s_validity_date_is"); return; }
            if (now < nbf - NotBeforeTolerance)
            { RejectReason = PelbeTec.Shared.Loc.F("core.the_token_is_valid_from_but", nbf, now); return; }
            if (now > exp)
            { RejectReason = PelbeTec.Shared.Loc.F("core.the_license_expired_on", exp); ExpiredOn = exp; return; }
            // A token without a numeric max_concurrent means no limit, stored as int.MaxValue.
            MaxConcurrent = p.TryGetProperty("max_concurrent", out var mc) && mc.ValueKind == JsonValueKind.Number
                ? mc.GetInt32() : int.MaxValue;
            Features = p.TryGetProperty("features", out var fs) && fs.ValueKind == JsonValueKind.Array
                ? fs.EnumerateArray().Select(x => x.GetString()).Where(x => x != null).Select(x => x!).ToArray()
                : Array.Empty<string>();
            // A missing or empty plan shows as a dash instead of the free plan name.
            PlanName = p.TryGetProperty("plan", out var pl) && pl.GetString() is { Length: > 0 } plan ? plan : "—";
            LicenseKey = p.TryGetProperty("lic", out var lic) ? lic.GetString() : null;
            ExpiresAt = exp;
            IsLicensed = true;
        }
        catch (Exception ex)
        { SetFree(); RejectReason = PelbeTec.Shared.Loc.F("core.could_not_read_the_token", ex.Message); }
    }

    private static bool TryGetDate(JsonElement root, string name, out DateTime value)
    {
        value = default;
        // Only string values that parse as dates count, so a numeric timestamp rejects the token.
        return root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String && e.TryGetDateTime(out value);
    }

    private void SetFree()
    {
        MaxConcurrent = FreeMaxConcurrent; Features = Array.Empty<string>();
        IsLicensed = false; PlanName = PelbeTec.Shared.Loc.T("core.free"); ExpiresAt = null; LicenseKey = null;
    }

    private static byte[]? VerifySignature(string token)
    {
        // Expects exactly payload.signature, both base64url. The payload bytes are returned only
        // when RSA PKCS#1 v1.5 with SHA-256 verifies the signature over them.
        var parts = token.Split('.');
        if (parts.Length != 2) return null;
        var payload = FromB64Url(parts[0]);
        var sig = FromB64Url(parts[1]);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        return rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? payload : null;
    }

    private static byte[] FromB64Url(string s)
    {
        // Converts base64url to standard base64 and restores padding, so a 3-character segment
        // gains one '='. A length with remainder 1 is invalid and throws.
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// This is the process-wide instance, and constructing it reads the token file at once.
    /// </summary>
    public static LicenseService Shared { get; } = new();
}
