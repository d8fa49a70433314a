using System.Collections.Generic;

namespace PelbeTec.Server.App.Reports;

/// <summary>Dữ liệu phục vụ in thẻ dự thi.</summary>
public sealed class EntryCardData
{
    /// <summary>
    /// Filled by EntryCardReport.BuildData; empty when the subject is not found.
    /// </summary>
    public string SubjectTitle { get; set; } = "";
    public List<EntryCard> Cards { get; set; } = new();
}
