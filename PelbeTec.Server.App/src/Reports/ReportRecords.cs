namespace PelbeTec.Server.App.Reports;

/// <summary>A variable a report template may hold as <c>{Key}</c>.</summary>
public sealed record ReportVar(string Key, string Label)
{
    /// <summary>The text put into a template.</summary>
    public string Token => "{" + Key + "}";
}

/// <summary>A field a table report may show as a column.</summary>
public sealed record ReportColumnDef(string Field, string Header, string Align);
