using PelbeTec.Server.Core.Persistence;

namespace PelbeTec.Server.Core.FormatImport;

/// <summary>A parsed test file: the test, its time limit in minutes (0 = none given) and what was not understood.</summary>
public sealed record QtiImportResult(ImportTest Test, double DurationMinutes, IReadOnlyList<string> Warnings);
