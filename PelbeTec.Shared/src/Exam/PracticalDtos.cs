namespace PelbeTec.Shared.Exam;

/// <summary>A file the client puts in a practical folder: a template, or (Own) a file the candidate already handed in.</summary>
public sealed record PracticalTemplateDto(string Name, string Url, bool Own = false);

public sealed record PracticalFolderDto(
    int QuestionId,
    string FolderName,
    IReadOnlyList<PracticalTemplateDto> Templates);

/// <summary>
/// Equality compares these lists by reference, so separately built equal lists make sessions
/// unequal.
/// </summary>
public sealed record PracticalSessionDto(
    string Token,
    int AutosaveSec,
    int MaxFileMb,
    IReadOnlyList<string> IgnorePatterns,
    IReadOnlyList<PracticalFolderDto> Folders,
    IReadOnlyList<string> ProcessBlacklist);
