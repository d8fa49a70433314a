/*
 * Packs one library test into a .tpk zip and unpacks it again. Export writes the manifest first,
 * then the test JSON, then every file of the test's asset scope. Each entry except the manifest is
 * encrypted through ExamPackage when a password is given. Import reads the manifest to learn
 * whether to decrypt and restores the test. It then copies the pictures into a fresh scope from
 * TestAssetScope.New under the root. Finally it rewrites the test's picture references from the
 * exporter's scope prefix to the new one.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using PelbeTec.Server.Core.FormatImport;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;

namespace PelbeTec.Server.Core.Packaging;

/// <summary>
/// A single test as one file (.tpk): a zip of <c>manifest.json</c>, <c>test</c> (the test as JSON) and the
/// pictures of its asset scope under <c>assets/</c>. With a password, <c>test</c> and every picture are
/// encrypted as in <see cref="ExamPackage"/>.
/// </summary>
public static class TestPackage
{
    /// <summary>
    /// Version is written as "1" and never read back on import; Scope is the exporter's asset
    /// scope, used on import to find the prefix to rewrite.
    /// </summary>
    private sealed record ManifestDto(bool Encrypted, string? Scope, string Version);

    /// <summary>Writes <paramref name="test"/>, with the pictures of its scope under <paramref name="rootDir"/>.</summary>
    public static async Task ExportAsync(ImportTest test, string rootDir, string outPath, string? password)
    {
        // An empty password means no encryption, so the manifest flag and the entries always
        // agree.
        if (string.IsNullOrEmpty(password)) password = null;
        var json = JsonSerializer.SerializeToUtf8Bytes(test);
        // ZipArchiveMode.Create opens the file as a new one and throws if it already exists, hence
        // the delete first.
        if (File.Exists(outPath)) File.Delete(outPath);
        using var zip = ZipFile.Open(outPath, ZipArchiveMode.Create);
        var manifest = JsonSerializer.Serialize(new ManifestDto(password is not null, test.AssetScope, "1"));
        await ExamPackage.WriteEntry(zip, "manifest.json", Encoding.UTF8.GetBytes(manifest));
        await ExamPackage.WriteEntry(zip, "test", password is null ? json : ExamPackage.Encrypt(json, password));
        // A test without a scope, or whose folder is gone, still makes a valid package holding
        // only the manifest and test entries.
        if (string.IsNullOrEmpty(test.AssetScope)) return;
        var dir = TestAssetScope.DirOf(rootDir, test.AssetScope);
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var bytes = await File.ReadAllBytesAsync(file);
            if (password is not null) bytes = ExamPackage.Encrypt(bytes, password);
            // Entry names use '/' so the "assets/" prefix matched on import holds on any platform;
            // e.g. img\a.png inside the scope folder becomes assets/img/a.png.
            await ExamPackage.WriteEntry(zip, "assets/" + Path.GetRelativePath(dir, file).Replace('\\', '/'), bytes);
        }
    }

    /// <summary>Reads a .tpk into a new asset scope under <paramref name="rootDir"/>; the test's picture
    /// references are moved to that scope.</summary>
    public static QtiImportResult Import(string path, string? password, string rootDir)
    {
        using var zip = ZipFile.OpenRead(path);
        var manifest = JsonSerializer.Deserialize<ManifestDto>(ExamPackage.ReadEntry(zip, "manifest.json"))
                       ?? throw new InvalidDataException(Loc.T("core.package_is_missing_its_manifest"));
        // Fails before any file is written when a password is needed but none was given.
        if (manifest.Encrypted && string.IsNullOrEmpty(password))
            throw new InvalidDataException(Loc.T("core.the_package_is_encrypted_a_password"));
        // Decrypts only when the manifest says so; a password given for an unencrypted package is
        // ignored.
        byte[] Open(byte[] b) => manifest.Encrypted ? ExamPackage.Decrypt(b, password!) : b;

        var test = JsonSerializer.Deserialize<ImportTest>(Open(ExamPackage.ReadEntry(zip, "test")))
                   ?? throw new InvalidDataException(Loc.T("core.package_is_corrupted"));
        var scope = TestAssetScope.New();
        // The full path is taken so the prefix check below compares normalised paths.
        var dir = Path.GetFullPath(TestAssetScope.DirOf(rootDir, scope));
        // An empty Name marks a folder entry, which has no bytes to write.
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("assets/") && e.Name.Length > 0))
        {
            var target = Path.GetFullPath(Path.Combine(dir, entry.FullName["assets/".Length..]));
            // The separator is appended so a sibling folder whose name merely starts with the
            // scope folder's name fails the check.
            if (!target.StartsWith(dir + Path.DirectorySeparatorChar)) continue; // path-traversal guard
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, Open(ExamPackage.ReadEntryBytes(entry)));
        }
        // References are rewritten only when the exporter recorded a scope; the trailing '/'
        // limits each replace to a folder prefix.
        if (!string.IsNullOrEmpty(manifest.Scope))
            Rescope(test, TestAssetScope.PrefixOf(manifest.Scope) + "/", TestAssetScope.PrefixOf(scope) + "/");
        test.AssetScope = scope;
        // A package carries no time limit or warnings, so 0 and an empty list are returned.
        return new QtiImportResult(test, 0, Array.Empty<string>());
    }

    private static void Rescope(ImportTest test, string from, string to)
    {
        // Walks each question and its children recursively; a null HTML stays null.
        void Question(ImportQuestion q)
        {
            q.HtmlContent = q.HtmlContent?.Replace(from, to)!;
            foreach (var a in q.Answers) a.HtmlContent = a.HtmlContent?.Replace(from, to)!;
            foreach (var c in q.InverseParent) Question(c);
        }
        foreach (var q in test.Questions) Question(q);
        foreach (var p in test.Parts) p.Html = p.Html?.Replace(from, to)!;
    }
}
