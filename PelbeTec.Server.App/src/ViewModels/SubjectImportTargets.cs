/*
 * Two adapters let the import dialog parse Word, tpk or QTI files, preview them and save them to
 * different destinations. SubjectImportTarget sends every call to the running server, scoped to
 * one subject. LibraryImportTarget uses the library store, and its constructor starts its own
 * preview host, which must be disposed. Both wrap parse results in ParsedTest.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.FormatImport;
using PelbeTec.Server.Core.Library;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.Core.Preview;
using PelbeTec.Server.Core.WordImport;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Parse a Word/tpk/QTI file straight into one subject's question bank.</summary>
public sealed class SubjectImportTarget : ITestImportTarget
{
    private readonly AppState _state;
    private readonly int _subjectId;

    public SubjectImportTarget(AppState state, int subjectId, int existingCount)
    {
        _state = state; _subjectId = subjectId; ExistingCount = existingCount;
    }

    public string TargetName => Loc.T("srv.subject_2");
    public string PreviewBaseUri => _state.Server.ExamBaseUri;
    public int ExistingCount { get; }
    public bool SupportsDuration => true;

    /// <summary>
    /// Word parsing returns only the test, so the wrapper adds a zero duration and an empty
    /// warnings list.
    /// </summary>
    public async Task<ParsedTest> ParseWordAsync(string path) =>
        new(await _state.Server.ParseWordAsync(path), 0d, Array.Empty<string>());
    public async Task<ParsedTest> ParseQtiAsync(string path)
    {
        var r = await _state.Server.ParseQtiAsync(path);
        return new ParsedTest(r.Test, r.DurationMinutes, r.Warnings);
    }
    public async Task<ParsedTest> ParseTpkAsync(string path, string? password)
    {
        var r = await _state.Server.ParseTpkAsync(path, password);
        return new ParsedTest(r.Test, r.DurationMinutes, r.Warnings);
    }
    public string BuildPreviewHtml(ImportTest test) =>
        _state.Server.BuildEditPreviewHtml(test, true, false, 0);
    public Task<int> ConvertWordToTableAsync(string srcPath, string destPath) =>
        _state.Server.ConvertWordToTableAsync(srcPath, destPath);

    /// <summary>
    /// The server returns a tuple, and only its second item becomes this method's result.
    /// </summary>
    public async Task<int> SaveAsync(ImportTest test, string name) =>
        (await _state.Server.SaveImportedTestAsync(_subjectId, test, name)).Item2;
    public Task ApplyDurationAsync(int seconds) => _state.Server.SetSubjectDurationAsync(_subjectId, seconds);
    /// <summary>
    /// This target removes nothing when a parsed test is thrown away; the library target instead
    /// asks its store to drop it.
    /// </summary>
    public void Discard(ImportTest test) { }
}

/// <summary>Parse a Word/tpk/QTI file into the server-wide test library. The library needs no
///  running exam server, so the preview is served by its own host.</summary>
public sealed class LibraryImportTarget : ITestImportTarget, IDisposable
{
    private readonly LibraryTestStore _store;
    private readonly Func<string> _subjectLabel;
    private readonly PaperPreviewHost _host;

    public LibraryImportTarget(LibraryTestStore store, int existingCount, Func<string> subjectLabel)
    {
        _store = store;
        ExistingCount = existingCount;
        _subjectLabel = subjectLabel;
        // The preview serves its assets from the library's own folder.
        _host = new PaperPreviewHost(Path.Combine(System.AppContext.BaseDirectory, "wwwroot"))
        {
            AssetRootDir = store.LibRoot,
        };
        // Starting the host in the constructor means PreviewBaseUri and BuildPreviewHtml can use
        // its URL right away; Dispose stops it.
        _host.Start();
    }

    public string TargetName => Loc.T("srv.test_library");
    public int ExistingCount { get; }
    public string PreviewBaseUri => _host.BaseUrl;
    public bool SupportsDuration => false;

    public async Task<ParsedTest> ParseWordAsync(string path) =>
        new(await _store.ParseWordAsync(path), 0d, Array.Empty<string>());
    public async Task<ParsedTest> ParseQtiAsync(string path)
    {
        var r = await _store.ParseQtiAsync(path);
        return new ParsedTest(r.Test, r.DurationMinutes, r.Warnings);
    }
    public async Task<ParsedTest> ParseTpkAsync(string path, string? password)
    {
        var r = await _store.ParseTpkAsync(path, password);
        return new ParsedTest(r.Test, r.DurationMinutes, r.Warnings);
    }
    public string BuildPreviewHtml(ImportTest test) =>
        ExamServer.BuildTestPreviewHtml(test, _host.BaseUrl ?? "", true, false, 0);
    public Task<int> ConvertWordToTableAsync(string srcPath, string destPath) =>
        new WordImportService().ConvertToTableAsync(srcPath, destPath);

    public async Task<int> SaveAsync(ImportTest test, string name)
    {
        // Questions are counted before the save, and that count is what gets returned, since the
        // store's save gives back no count.
        var count = CountQuestions(test);
        await _store.SaveParsedAsync(test, name, _subjectLabel(), name, DateTime.UtcNow);
        return count;
    }
    /// <summary>
    /// SupportsDuration is false for the library, so this completes at once without storing
    /// anything.
    /// </summary>
    public Task ApplyDurationAsync(int seconds) => Task.CompletedTask;
    public void Discard(ImportTest test) => _store.DiscardParsed(test);

    public void Dispose() => _host.Dispose();

    private static int CountQuestions(ImportTest test)
    {
        var n = 0;
        // The local function recurses through InverseParent, so sub-questions at any depth are
        // counted. For example, one question with two sub-questions, one of which has its own
        // child, counts as 4.
        void Count(ImportQuestion q) { n++; foreach (var s in q.InverseParent) Count(s); }
        foreach (var q in test.Questions) Count(q);
        return n;
    }
}
