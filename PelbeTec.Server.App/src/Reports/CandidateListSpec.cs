/*
 * Produces the candidate-list table report for one subject. BuildData turns the current state
 * snapshot into one string dictionary per candidate, keyed by the same field names that Catalog
 * and the default columns use. It also adds subject, date and headcount values for the header
 * template. SampleData supplies fixed rows for design mode, and DefaultDefinition gives the
 * starting layout, grouped by room.
 */
using System.Linq;
using PelbeTec.Server.Core.Dashboard;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Reports;

public sealed class CandidateListSpec : TableReportSpec
{
    public override string Key => "candidate-list";
    public override string Title => Loc.T("srv.candidate_list");

    /// <summary>
    /// Only candidates whose SubjectId matches are included. An unknown subject still yields a
    /// report, with an empty MON value.
    /// </summary>
    public override TableReportData BuildData(AppState state, int subjectId, DateTime now)
    {
        var subject = state.Server.Subject(subjectId);
        var data = new TableReportData();

        // Sorts by room, then slot, then SBD, ignoring case. The room-first order keeps rows with
        // the same RoomName adjacent for the default GroupBy.
        foreach (var c in state.Snapshot().Candidates
                     .Where(c => c.SubjectId == subjectId)
                     .OrderBy(c => c.RoomName, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(c => c.SlotName, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(c => c.Sbd, StringComparer.OrdinalIgnoreCase))
        {
            // Every key matches a Field in Catalog. Null optional values become empty strings, so
            // every row has all ten keys.
            data.Rows.Add(new Dictionary<string, string>
            {
                ["Sbd"] = c.Sbd,
                ["Code"] = c.Code ?? "",
                ["FullName"] = c.FullName,
                ["Birthday"] = c.Birthday ?? "",
                ["Gender"] = GenderText.Display(c.Gender),
                ["RoomName"] = c.RoomName ?? "",
                ["SlotName"] = c.SlotName ?? "",
                ["SeatNo"] = c.SeatNo ?? "",
                ["TestName"] = c.TestName ?? "",
                ["Sign"] = "",
            });
        }

        data.Vars["MON"] = subject?.Title ?? "";
        // The date comes from the caller's now rather than the clock, so the printed date is
        // whatever the caller passes.
        data.Vars["NGAY"] = now.ToString("dd/MM/yyyy");
        // The headcount equals the number of rows after filtering by subject.
        data.Vars["SISO"] = data.Rows.Count.ToString();

        return data;
    }

    /// <summary>
    /// Three fixed rows across two rooms, so the design preview shows grouping. SISO is set to "3"
    /// to match.
    /// </summary>
    public override TableReportData SampleData()
    {
        var data = new TableReportData();

        void Row(string sbd, string name, string room, string birth, string gender, string seat)
        {
            data.Rows.Add(new Dictionary<string, string>
            {
                ["Sbd"] = sbd, ["Code"] = sbd, ["FullName"] = name, ["Birthday"] = birth,
                ["Gender"] = gender,
                ["RoomName"] = room, ["SlotName"] = Loc.T("srv.slot_1"), ["SeatNo"] = seat, ["TestName"] = "101", ["Sign"] = "",
            });
        }

        Row("001", Loc.T("srv.john_smith"), "P101", "01/01/2008", GenderText.Display("Nam"), "01");
        Row("002", Loc.T("srv.jane_doe"), "P101", "02/02/2008", Loc.T("common.female"), "02");
        Row("003", Loc.T("srv.michael_brown"), "P102", "03/03/2008", GenderText.Display("Nam"), "01");

        data.Vars["MON"] = Loc.T("srv.subject_name_2");
        data.Vars["NGAY"] = Loc.T("srv.print_date_3");
        data.Vars["SISO"] = "3";
        return data;
    }

    /// <summary>
    /// Six of the Catalog fields are shown by default; Code, RoomName, SlotName and TestName are
    /// left out. RoomName still drives the grouping.
    /// </summary>
    public override ReportDefinition DefaultDefinition() => new()
    {
        Key = Key,
        Title = Title,
        PageSize = "A4",
        HeaderHtml = "<table style=\"width:100%;border-collapse:collapse;margin-bottom:6px\"><tr>"
            + Loc.T("srv.candidate_list_date_headcount")
            + "</div></div>",
        FooterHtml = "<div style=\"display:flex;justify-content:flex-end;margin-top:40px;text-align:center\">"
            + Loc.T("srv.proctor_signature_and_full_name")
            + "</div></div>",
        Table = new TableConfig
        {
            ShowIndex = true,
            GroupBy = "RoomName",
            Columns =
            {
                new ReportColumn { Field = "Sbd", Header = "SBD", Width = 80, Align = "center" },
                new ReportColumn { Field = "FullName", Header = Loc.T("srv.full_name"), Width = 0, Align = "left" },
                new ReportColumn { Field = "Birthday", Header = Loc.T("srv.date_of_birth"), Width = 90, Align = "center" },
                new ReportColumn { Field = "Gender", Header = Loc.T("srv.gender"), Width = 70, Align = "center" },
                new ReportColumn { Field = "SeatNo", Header = Loc.T("common.seat"), Width = 60, Align = "center" },
                new ReportColumn { Field = "Sign", Header = Loc.T("srv.signature"), Width = 140, Align = "center" },
            },
        },
    };

    /// <summary>
    /// Every field BuildData fills, with its header text and alignment, available for adding as a
    /// column.
    /// </summary>
    public override IReadOnlyList<ReportColumnDef> Catalog { get; } = new List<ReportColumnDef>
    {
        new("Sbd", "SBD", "center"),
        new("Code", Loc.T("srv.cand_code"), "center"),
        new("FullName", Loc.T("srv.full_name"), "left"),
        new("Birthday", Loc.T("srv.date_of_birth"), "center"),
        new("Gender", Loc.T("srv.gender"), "center"),
        new("RoomName", Loc.T("common.room"), "center"),
        new("SlotName", Loc.T("srv.slot"), "center"),
        new("SeatNo", Loc.T("common.seat"), "center"),
        new("TestName", Loc.T("common.test_version"), "center"),
        new("Sign", Loc.T("srv.signature"), "center"),
    };

    /// <summary>
    /// The organisation-level placeholders plus MON, NGAY and SISO, which BuildData sets in
    /// data.Vars.
    /// </summary>
    public override IReadOnlyList<ReportVar> Variables { get; } = new List<ReportVar>
    {
        new("ORG_PARENT", Loc.T("srv.governing_body")),
        new("ORG_NAME", Loc.T("srv.organization_name")),
        new("ORG_ADDRESS", Loc.T("srv.address")),
        new("ORG_LOGO", "Logo"),
        new("QUOC_HIEU", Loc.T("srv.country_heading")),
        new("QUOC_HIEU_2", Loc.T("srv.motto")),
        new("MON", Loc.T("srv.subject_name")),
        new("NGAY", Loc.T("srv.print_date_2")),
        new("SISO", Loc.T("srv.headcount")),
    };
}
