/*
 * Checks that a new LicenseService starts on the free tier and that a token whose signature does
 * not verify leaves it there with a reject reason. The token is shaped like a real one, a
 * base64url payload, a dot, then a base64url SHA-256 RSA signature over the payload bytes, but it
 * is signed with a freshly generated key.
 */
using System.Security.Cryptography;
using System.Text;
using PelbeTec.Server.Core;
using Xunit;

namespace PelbeTec.Tests.ServerCore;

public class LicenseTests
{
    [Fact]
    public void The_free_tier_stays_and_a_token_that_does_not_verify_is_refused()
    {
        var lic = new LicenseService();
        Assert.Equal((false, LicenseService.FreeMaxConcurrent), (lic.IsLicensed, lic.MaxConcurrent));

        // A well-formed token for this machine, signed with a key that is not the licence server's.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The $$ raw string keeps single braces as literal JSON; the current machine id and the
        // wide nbf/exp window leave the signature as the only part that fails.
        var payload = Encoding.UTF8.GetBytes($$"""{"mid":"{{MachineIdentity.Current}}","nbf":"2020-01-01T00:00:00Z","exp":"2099-01-01T00:00:00Z","plan":"Pro","max_concurrent":500}""");
        using var rsa = RSA.Create(2048);
        var token = B64(payload) + "." + B64(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        try
        {
            lic.InstallToken(token);
            Assert.Equal((false, 20), (lic.IsLicensed, lic.MaxConcurrent));
            Assert.NotNull(lic.RejectReason);
        }
        finally { lic.RemoveToken(); }
    }
}
