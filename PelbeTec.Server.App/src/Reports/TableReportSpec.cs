using System;
using System.Collections.Generic;
using System.Linq;

namespace PelbeTec.Server.App.Reports;

/// <summary>Generic data for table/summary templates: rows keyed by
/// column field name plus document variables.</summary>
public sealed class TableReportData
{
    /// <summary>
    /// One dictionary per row, keyed by catalog column field name. Values are already formatted as
    /// strings.
    /// </summary>
    public List<Dictionary<string, string>> Rows { get; } = new();
    /// <summary>
    /// Document-level variables, filled by BuildData and ComputeGroupVars.
    /// </summary>
    public Dictionary<string, string> Vars { get; } = new();
}

/// <summary>Base for table-style report types. A spec owns the column
/// catalog, the document variables, the default template and the data
/// building for its type.</summary>
public abstract class TableReportSpec
{
    /// <summary>Stable key of the report type.</summary>
    public abstract string Key { get; }

    /// <summary>Display name of the report type.</summary>
    public abstract string Title { get; }

    /// <summary>Column catalog.</summary>
    public abstract IReadOnlyList<ReportColumnDef> Catalog { get; }

    /// <summary>Document variable slots (may be empty).</summary>
    public abstract IReadOnlyList<ReportVar> Variables { get; }

    /// <summary>Built-in default template (variant 0).</summary>
    public abstract ReportDefinition DefaultDefinition();

    /// <summary>Builds the report data for a subject.</summary>
    public abstract TableReportData BuildData(AppState state, int subjectId, DateTime now);

    /// <summary>Sample data for the editor preview.</summary>
    public abstract TableReportData SampleData();

    /// <summary>Find a catalog column by its data field;
    /// null if absent.</summary>
    public ReportColumnDef? Find(string field) =>
        Catalog.FirstOrDefault(c => c.Field == field);

    /// <summary>Number of templates this spec supports. Default 1.</summary>
    public virtual int VariantCount => 1;

    /// <summary>Display name of a variant. Default = spec Title.</summary>
    public virtual string VariantName(int variant) => Title;

    /// <summary>Default template for a specific variant.
    /// Default = variant-0 template.</summary>
    public virtual ReportDefinition DefaultDefinition(int variant) => DefaultDefinition();

    /// <summary>Computes document variables from the built rows.
    /// Default sets SISO to the row count.</summary>
    public virtual void ComputeGroupVars(
        IReadOnlyList<Dictionary<string, string>> rows,
        IDictionary<string, string> vars)
    {
        // Overwrites any existing SISO value with the number of built rows. An empty row list
        // gives "0". Overrides that still want the count must set it themselves.
        vars["SISO"] = rows.Count.ToString();
    }
}
