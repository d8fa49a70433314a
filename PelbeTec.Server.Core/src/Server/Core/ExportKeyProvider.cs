using System.Security.Cryptography;
using System.Text;
using PelbeTec.Shared.Offline;

namespace PelbeTec.Server.Core;

/// <summary>
/// The exam's secret, kept in a file beside exam.db so keys stay the same across restarts, and the keys
/// derived from it: offline-submission keys, prefetch asset keys and the per-subject release PIN.
/// </summary>
public sealed class ExportKeyProvider
{
    private readonly byte[] _secret;

    /// <summary>Reads the 32-byte secret from <paramref name="keyPath"/>, creating it on first use.</summary>
    public ExportKeyProvider(string keyPath)
    {
        if (File.Exists(keyPath) && File.ReadAllBytes(keyPath) is { Length: 32 } stored)
        {
            _secret = stored;
            return;
        }
        _secret = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyPath))!);
        File.WriteAllBytes(keyPath, _secret);
    }

    /// <summary>The key of a .stsub file, as <see cref="OfflineSubmissionCodec.DeriveSessionKey"/> gives it.</summary>
    public byte[] DeriveKey(long candidateId, int subjectId, int attempt)
        => OfflineSubmissionCodec.DeriveSessionKey(_secret, candidateId, subjectId, attempt);

    /// <summary>The AES key a subject's asset with this content hash is streamed under.</summary>
    public byte[] DeriveAssetKey(int subjectId, string sha256)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, _secret, 32, info: Encoding.UTF8.GetBytes($"asset|subj={subjectId}|sha={sha256.ToLowerInvariant()}"));

    /// <summary>A six-digit PIN per subject.</summary>
    public string DeriveReleasePin(int subjectId)
    {
        var mac = HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes($"pin|subj={subjectId}"));
        return (BitConverter.ToUInt32(mac, 0) % 1_000_000).ToString("D6");
    }
}
