using System.Security.Cryptography;
using PelbeTec.Shared.Prefetch;

namespace PelbeTec.Client.Core.Prefetch;

/// <summary>
/// On-disk cache of prefetched assets, keyed by the plaintext's sha256: the encrypted bytes as
/// downloaded under cipher/, and files that decrypted to their sha256 under plaintext/.
/// </summary>
public sealed class PrefetchStore
{
    private readonly string _root;

    public PrefetchStore(string? root = null)
    {
        _root = root ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "PelbeTecExam", "prefetch");
    }

    private string CipherDir => Path.Combine(_root, "cipher");
    private string PlainDir => Path.Combine(_root, "plaintext");

    /// <summary>Where the complete ciphertext of a file lives.</summary>
    public string CipherPath(string sha256) => Path.Combine(CipherDir, sha256.ToLowerInvariant());

    /// <summary>Where a download in progress is appended; moved to <see cref="CipherPath"/> when complete.</summary>
    public string PartPath(string sha256) => CipherPath(sha256) + ".part";

    /// <summary>True when the ciphertext of the file is complete.</summary>
    public bool HasCipher(string sha256, long size)
    {
        var f = new FileInfo(CipherPath(sha256));
        return f.Exists && f.Length == size;
    }

    /// <summary>Wipes everything and leaves empty folders.</summary>
    public void Reset()
    {
        try { if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true); }
        catch { /* a file still held open stays until the next reset */ }
        Directory.CreateDirectory(CipherDir);
        Directory.CreateDirectory(PlainDir);
    }

    /// <summary>Path of a plaintext file that was verified against its sha256, or null.</summary>
    public string? PlainPath(string sha256)
    {
        var path = Path.Combine(PlainDir, sha256.ToLowerInvariant());
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Decrypts the stored ciphertext into plaintext/ and keeps it only if it hashes to
    /// <paramref name="sha256"/>. False when there is no ciphertext or it does not match.
    /// </summary>
    public bool Decrypt(string sha256, byte[] key)
    {
        var cipherPath = CipherPath(sha256);
        if (!File.Exists(cipherPath)) return false;
        Directory.CreateDirectory(PlainDir);
        // A unique temp name: two requests for the same asset may decrypt it at once.
        var tmp = Path.Combine(PlainDir, $"{sha256.ToLowerInvariant()}.{Guid.NewGuid():N}.tmp");
        bool ok;
        using (var cipher = new AssetCipher(key, AssetCipher.NonceFor(sha256)))
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        using (var input = File.OpenRead(cipherPath))
        using (var output = File.Create(tmp))
        {
            var buf = new byte[64 * 1024];
            int read;
            while ((read = input.Read(buf, 0, buf.Length)) > 0)
            {
                cipher.Transform(buf.AsSpan(0, read));
                hash.AppendData(buf, 0, read);
                output.Write(buf, 0, read);
            }
            ok = string.Equals(Convert.ToHexString(hash.GetHashAndReset()), sha256, StringComparison.OrdinalIgnoreCase);
        }
        if (!ok)
        {
            File.Delete(tmp);
            return false;
        }
        File.Move(tmp, Path.Combine(PlainDir, sha256.ToLowerInvariant()), overwrite: true);
        return true;
    }
}
