/*
 * Imports DOCX files for exams by running the converter on the thread pool, storing extracted
 * assets either in the exam's default assets folder or in a named scope folder.
 */
using PelbeTec.Server.Core.FormatImport;
using PelbeTec.Server.Core.Persistence;

namespace PelbeTec.Server.Core.WordImport;

/// <summary>
/// Text-only DOCX (student-format sheet → browser Word editing).
/// </summary>
public sealed class WordImportService
{
    public WordImportService(string? hostExePath = null) { }

    public bool IsAvailable => true;

    public Task<ImportTest> ParseAsync(string docxPath, string examDir, string? assetScope = null, CancellationToken ct = default)
    {
        // Without a scope, assets go to an "assets" subfolder and are referenced with that prefix;
        // otherwise both the folder and the prefix come from the scope.
        var assetsDir = assetScope is null
            ? Path.Combine(examDir, "assets")
            : TestAssetScope.DirOf(examDir, assetScope);
        var assetPrefix = assetScope is null ? "assets" : TestAssetScope.PrefixOf(assetScope);
        // The token only cancels the task before it starts; it does not stop a conversion already
        // running.
        return Task.Run(() => FossWordConverter.Convert(docxPath, assetsDir, assetPrefix), ct);
    }

    public Task<int> ConvertToTableAsync(string srcPath, string destPath, CancellationToken ct = default)
        => Task.Run(() => FossWordConverter.ConvertToTableDocx(srcPath, destPath), ct);
}
