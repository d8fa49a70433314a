using PelbeTec.Server.Core.Persistence;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Which file format an import dialog reads.</summary>
public enum ImportSource { Word, Tpk, Qti }

/// <summary>Where an imported test goes: one subject's question bank or the test library.</summary>
public interface ITestImportTarget
{
    string TargetName { get; }
    string PreviewBaseUri { get; }
    int ExistingCount { get; }
    bool SupportsDuration { get; }
    Task<ParsedTest> ParseWordAsync(string path);
    Task<ParsedTest> ParseQtiAsync(string path);
    Task<ParsedTest> ParseTpkAsync(string path, string? password);
    string BuildPreviewHtml(ImportTest test);
    Task<int> ConvertWordToTableAsync(string srcPath, string destPath);
    Task<int> SaveAsync(ImportTest test, string name);
    Task ApplyDurationAsync(int seconds);
    void Discard(ImportTest test);
}
