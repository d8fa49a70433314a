using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;

namespace PelbeTec.Server.Core.Packaging;

/// <summary>
/// Transport a fully-built exam as ONE file. Export snapshots the
/// entire exam database — structure, questions, answers, candidates, login blobs, AND the physical
/// <c>assets/</c> folder (images) — into a zip holding a JSON snapshot. Import rebuilds the database AND
/// restores the images beside it, so a re-created exam is the same on every computer: the
/// admin and each candidate's phone read the exact same file and open the exact same exam, no matter
/// which machine created it. Optional AES-256 encryption gates it with a password.
/// </summary>
public static class ExamPackage
{
    private sealed record ManifestDto(string ExamName, bool Encrypted, string Version);
    private const string Version = "1";

    /// <summary>Export the exam at <paramref name="dbPath"/>, including its <c>assets/</c> folder, to <paramref name="outPath"/>.</summary>
    public static async Task ExportAsync(string dbPath, string outPath, string? password = null)
    {
        using var repo = new ExamRepository(dbPath);
        await repo.InitializeAsync();
        var catalog = await repo.LoadCatalogAsync();
        var examDir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        // The exam name is the name of the folder holding the database. It falls back to "Exam"
        // when there is no folder name.
        var pkg = BuildFromCatalog(catalog, Path.GetFileName(examDir) ?? "Exam");
        var json = JsonSerializer.SerializeToUtf8Bytes(pkg);
        var payload = password is null ? json : Encrypt(json, password);

        var outDir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
        // Create mode cannot open an existing file, so any earlier package at this path is removed
        // first.
        if (File.Exists(outPath)) File.Delete(outPath);
        using var zip = ZipFile.Open(outPath, ZipArchiveMode.Create);
        // The manifest stays plaintext so an importer can learn whether a password is needed
        // before touching the data.
        var manifest = JsonSerializer.Serialize(new ManifestDto(pkg.ExamName, password is not null, Version));
        await WriteEntry(zip, "manifest.json", Encoding.UTF8.GetBytes(manifest));
        await WriteEntry(zip, "data", payload);

        // Bundle the image assets so the exam sent to other machines displays the exact same pictures.
        var assetsDir = examDir is null ? null : Path.Combine(examDir, "assets");
        if (assetsDir is not null && Directory.Exists(assetsDir))
        {
            foreach (var file in Directory.EnumerateFiles(assetsDir, "*", SearchOption.AllDirectories))
            {
                // Zip entry names use forward slashes so the package unpacks the same on any OS.
                var rel = Path.GetRelativePath(assetsDir, file).Replace('\\', '/');
                var bytes = await File.ReadAllBytesAsync(file);
                // Assets use the same password as the data. Each one carries its own salt and IV.
                if (password is not null) bytes = Encrypt(bytes, password);
                await WriteEntry(zip, "assets/" + rel, bytes);
            }
        }
    }

    /// <summary>Rebuild an exam from <paramref name="packagePath"/> into <paramref name="targetDbPath"/> (which becomes that exam's data — a fresh copy), including its images.</summary>
    public static async Task<(string ExamName, int Subjects, int Candidates)> ImportAsync(string packagePath, string targetDbPath, string? password = null)
    {
        using var zip = ZipFile.OpenRead(packagePath);
        var manifest = JsonSerializer.Deserialize<ManifestDto>(ReadEntry(zip, "manifest.json")) ?? throw new InvalidDataException(Loc.T("core.package_is_missing_its_manifest"));
        var data = ReadEntry(zip, "data");
        // Only the Encrypted flag in the manifest decides whether data and assets are decrypted;
        // the password argument is ignored when the flag is false.
        if (manifest.Encrypted)
        {
            if (password is null) throw new InvalidDataException(Loc.T("core.the_package_is_encrypted_a_password"));
            data = Decrypt(data, password);
        }
        var package = JsonSerializer.Deserialize<PackageData>(data) ?? throw new InvalidDataException(Loc.T("core.package_is_corrupted"));

        using var repo = new ExamRepository(targetDbPath);
        await repo.InitializeAsync();
        // The rebuilt database is written before any images. A failure during asset restore leaves
        // the data already in place.
        await repo.WritePackageAsync(package);

        // Restore the image assets alongside the newly-built exam database.
        var examDir = Path.GetDirectoryName(Path.GetFullPath(targetDbPath));
        if (examDir is not null)
        {
            var assetsRoot = Path.GetFullPath(Path.Combine(examDir, "assets"));
            foreach (var entry in zip.Entries)
            {
                // An entry with an empty Name is a directory entry and has no file to write.
                if (!entry.FullName.StartsWith("assets/", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(entry.Name)) continue;
                var rel = entry.FullName["assets/".Length..];
                var target = Path.GetFullPath(Path.Combine(assetsRoot, rel));
                // Entries whose resolved path falls outside the assets root are skipped. Appending
                // the separator stops a sibling folder such as "assets2" from passing the prefix
                // test.
                if (!target.StartsWith(assetsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue; // path-traversal guard
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var bytes = ReadEntryBytes(entry);
                // The password is non-null here because an encrypted manifest with no password
                // already threw above.
                if (manifest.Encrypted) bytes = Decrypt(bytes, password!);
                await File.WriteAllBytesAsync(target, bytes);
            }
        }
        // The counts come from the imported snapshot, not from re-reading the database.
        return (package.ExamName, package.Subjects.Count, package.Candidates.Count);
    }

    // ---- Build the snapshot from a live catalog ----

    private static PackageData BuildFromCatalog(ExamCatalog c, string examName)
    {
        // Times are written as round-trip "o" strings and enums as bytes, so the JSON stays
        // independent of local culture and enum naming.
        var subjects = c.Subjects.Values.Select(s => new PkgSubject(s.Id, s.Title, (byte)s.Time.Mode, s.Time.DurationSec,
            s.Time.ScheduledStartUtc?.ToString("o"), s.Time.ScheduledEndUtc?.ToString("o"), s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc?.ToString("o"))).ToList();
        var rooms = c.Rooms.Values.Select(r => new PkgRoom(r.Id, r.Name, r.Capacity, r.Password)).ToList();
        var tests = c.Tests.Values.Select(t => new PkgTest(t.TestId, t.QuestionIds.ToList())).ToList();
        var questions = c.Questions.Values.Select(q => new PkgQuestion(q.Id, (byte)q.Type, q.Html, q.Score, q.AllowedChoices, q.ParentId,
            q.Answers.Select(a => new PkgAnswer(a.Id, a.Html, a.DisplayIndex, a.IsCorrected, a.IsFixed)).ToList())).ToList();
        var candidates = c.CandidatesById.Values.Select(cd => new PkgCandidate(cd.Id, cd.Sbd, cd.FullName, cd.SubjectId, cd.TestId, cd.RoomId, cd.StudentId, cd.SlotId)).ToList();
        var students = c.Students.Values.Select(st => new PkgStudent(st.Id, st.Code, st.FullName, st.Password, st.Birthday, st.Gender)).ToList();
        return new PackageData(examName, subjects, rooms, tests, questions, candidates, students);
    }

    internal static async Task WriteEntry(ZipArchive zip, string name, byte[] bytes)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await stream.WriteAsync(bytes);
    }

    internal static byte[] ReadEntry(ZipArchive zip, string name) =>
        ReadEntryBytes(zip.GetEntry(name) ?? throw new InvalidDataException(Loc.F("core.package_is_missing", name)));

    internal static byte[] ReadEntryBytes(ZipArchiveEntry entry)
    {
        using var stream = entry.Open(); using var ms = new MemoryStream(); stream.CopyTo(ms); return ms.ToArray();
    }

    internal static byte[] Encrypt(byte[] plain, string password)
    {
        // Each call draws a fresh 16-byte salt, so the manifest, the data blob and every asset get
        // their own derived key. The output is salt (16) + IV (16) + ciphertext. With the default
        // CBC/PKCS7 of Aes.Create, 100 plain bytes pad to 112, giving a 144-byte blob.
        var salt = RandomNumberGenerator.GetBytes(16);
        // Decrypt must use the same 100,000 iterations and SHA-256, or it derives a different key.
        using var kdf = new Rfc2898DeriveBytes(password, salt, 100_000, HashAlgorithmName.SHA256);
        using var aes = Aes.Create();
        // 32 bytes makes the key AES-256.
        aes.Key = kdf.GetBytes(32);
        aes.GenerateIV();
        using var enc = aes.CreateEncryptor();
        var cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
        return salt.Concat(aes.IV).Concat(cipher).ToArray();
    }

    internal static byte[] Decrypt(byte[] blob, string password)
    {
        // These offsets mirror the layout Encrypt writes, so the blob must be at least 32 bytes
        // long.
        var salt = blob[..16];
        var iv = blob[16..32];
        var cipher = blob[32..];
        using var kdf = new Rfc2898DeriveBytes(password, salt, 100_000, HashAlgorithmName.SHA256);
        using var aes = Aes.Create();
        aes.Key = kdf.GetBytes(32);
        aes.IV = iv;
        using var dec = aes.CreateDecryptor();
        // A wrong password derives another key, whose output fails the padding check.
        try { return dec.TransformFinalBlock(cipher, 0, cipher.Length); }
        catch (CryptographicException) { throw new InvalidDataException(Loc.T("core.wrong_password")); }
    }
}
