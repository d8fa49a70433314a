/*
 * Seals an offline exam submission into a ZIP holding a readable JSON manifest and an
 * AES-GCM-encrypted answer payload. Pack serializes both objects, encrypts the payload with the
 * manifest bytes as associated data, and writes the two entries. Unpack reverses this and fails
 * unless the key and the exact manifest bytes match. The key is expected to come from
 * DeriveSessionKey. Packer and reader must use the same master secret and the same context values.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTec.Shared.Offline;

/// <summary>
/// Đóng gói/giải gói thi offline (.stsub). Cấu trúc:
///  - ZIP (Deflate) chứa: manifest.json (AAD, thấy rõ) và answers.enc.
///  - answers.enc = AES-256-GCM(K_session, nonce 12B ‖ tag 16B ‖ ct) + AAD = manifest.json.
/// AES-GCM tag 16 byte.
/// </summary>
public static class OfflineSubmissionCodec
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. They shape the manifest
    /// bytes that get authenticated at pack time.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public const string FileExtension = ".stsub";
    public const int CurrentVersion = 1;
    private const string ManifestEntry = "manifest.json";
    private const string AnswersEntry = "answers.enc";

    /// <summary>Đóng gói 1 gói thi: ZIP chứa manifest.json + answers.enc.</summary>
    public static byte[] Pack(OfflineManifest manifest, OfflinePayload payload, byte[] key)
    {
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        // The serialized manifest is authenticated but not encrypted. Any later byte change to
        // manifest.json, even whitespace, makes Unpack's decryption throw.
        var aad = manifestBytes;
        var sealed_ = Encrypt(payloadBytes, key, aad);

        using var ms = new MemoryStream();
        // Disposing the archive before ToArray writes the ZIP central directory. leaveOpen keeps
        // the MemoryStream readable afterwards.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteEntry(zip, ManifestEntry, manifestBytes);
            WriteEntry(zip, AnswersEntry, sealed_);
        }
        return ms.ToArray();
    }

    /// <summary>Đọc manifest (AAD) mà KHÔNG giải answers.enc.</summary>
    public static OfflineManifest ReadManifest(byte[] package)
    {
        using var ms = new MemoryStream(package);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        // No key is needed here. The manifest returned is not checked against answers.enc; only
        // Unpack verifies it.
        return DeserializeManifest(ReadEntry(zip, ManifestEntry));
    }

    /// <summary>Giải gói (máy chấm): trả payload + manifest. Lỗi GCM (sai khóa/AAD/đuôi)
    /// → ném CryptographicException.</summary>
    public static OfflinePayload Unpack(byte[] package, byte[] key, out OfflineManifest manifest)
    {
        using var ms = new MemoryStream(package);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        // The raw entry bytes, not a re-serialization of the deserialized manifest, are passed as
        // AAD. Re-serializing could change the bytes and break the tag check.
        var manifestBytes = ReadEntry(zip, ManifestEntry);
        manifest = DeserializeManifest(manifestBytes);
        var sealed_ = ReadEntry(zip, AnswersEntry);

        var plain = Decrypt(sealed_, key, manifestBytes);
        return JsonSerializer.Deserialize<OfflinePayload>(plain, Json)
               ?? throw new InvalidDataException(Loc.T("core.the_answer_content_in_the_package"));
    }

    /// <summary>Suy khóa phiên từ khóa gốc + ngữ cảnh (để máy chấm giải gói tại chỗ).</summary>
    public static byte[] DeriveSessionKey(byte[] masterSecret, long candidateId, int subjectId, int attempt)
    {
        // Each context value goes into the HKDF info string, so a different attempt number gives
        // an unrelated 32-byte AES-256 key. With a null salt, HKDF uses a zero-filled salt.
        var info = Encoding.UTF8.GetBytes($"stsub|cand={candidateId}|subj={subjectId}|att={attempt}");
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, masterSecret, 32, salt: null, info: info);
    }

    /// <summary>Tạo AesGcm với tag size tường minh — gom 1 chỗ cho mọi lần mã hóa/giải mã.</summary>
    private static AesGcm CreateAesGcm(byte[] key, int tagSize) => new(key, tagSize);

    private static byte[] Encrypt(byte[] plain, byte[] key, byte[] aad)
    {
        // A fresh random nonce per call keeps repeated packs under the same session key from
        // reusing a nonce. GCM ciphertext has the plaintext's length, so a 100-byte payload seals
        // to 12 + 16 + 100 = 128 bytes.
        int nonceSize = AesGcm.NonceByteSizes.MaxSize;     // 12
        int tagSize = AesGcm.TagByteSizes.MaxSize;         // 16
        var nonce = RandomNumberGenerator.GetBytes(nonceSize);
        var ct = new byte[plain.Length];
        var tag = new byte[tagSize];
        using var gcm = CreateAesGcm(key, tagSize);
        // AAD = manifest.json.
        gcm.Encrypt(nonce, plain, ct, tag, aad);
        var sealed_ = new byte[nonceSize + tagSize + ct.Length];
        Buffer.BlockCopy(nonce, 0, sealed_, 0, nonceSize);
        Buffer.BlockCopy(tag, 0, sealed_, nonceSize, tagSize);
        Buffer.BlockCopy(ct, 0, sealed_, nonceSize + tagSize, ct.Length);
        return sealed_;
    }

    private static byte[] Decrypt(byte[] sealed_, byte[] key, byte[] aad)
    {
        int nonceSize = AesGcm.NonceByteSizes.MaxSize;
        int tagSize = AesGcm.TagByteSizes.MaxSize;
        // Anything shorter than 28 bytes cannot hold the nonce and tag. Exactly 28 bytes gives an
        // empty plaintext whose tag is still verified.
        if (sealed_.Length < nonceSize + tagSize)
            throw new InvalidDataException(Loc.T("core.encrypted_data_is_corrupted"));
        ReadOnlySpan<byte> nonce = sealed_.AsSpan(0, nonceSize);
        ReadOnlySpan<byte> tag = sealed_.AsSpan(nonceSize, tagSize);
        ReadOnlySpan<byte> ct = sealed_.AsSpan(nonceSize + tagSize);
        var plain = new byte[ct.Length];
        using var gcm = CreateAesGcm(key, tagSize);
        // Sai khóa/AAD/đuôi → CryptographicException.
        gcm.Decrypt(nonce, ct, tag, plain, aad);
        return plain;
    }

    private static OfflineManifest DeserializeManifest(byte[] bytes) =>
        JsonSerializer.Deserialize<OfflineManifest>(bytes, Json)
        ?? throw new InvalidDataException(Loc.T("core.the_submission_package_is_missing_a"));

    private static void WriteEntry(ZipArchive zip, string name, byte[] bytes)
    {
        // Each entry stream is disposed before the next CreateEntry, because a ZipArchive in
        // Create mode allows only one open entry at a time.
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var es = entry.Open();
        es.Write(bytes, 0, bytes.Length);
    }

    private static byte[] ReadEntry(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new InvalidDataException(Loc.F("core.the_submission_package_is_missing_entry", name));
        using var es = entry.Open();
        using var ms = new MemoryStream();
        es.CopyTo(ms);
        return ms.ToArray();
    }
}
