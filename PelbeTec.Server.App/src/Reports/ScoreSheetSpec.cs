/*
 * Builds the data and layout for a score sheet report of one subject. BuildData turns that
 * subject's candidates into one string dictionary per row, plus summary variables for the whole
 * list. SampleData fills the same shape with three fixed rows for previewing. Two default layouts
 * are offered: a per-room table grouped by room and slot, and a single landscape table.
 * ComputeGroupVars recomputes the count and score variables from any subset of rows, using the
 * hidden _ScoreNum field and the pass mark that BuildData or SampleData last stored in _passScore,
 * so one of those must run first on the same instance.
 */
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Reports;

/// <summary>Bảng điểm. Biến: ORG_PARENT, ORG_NAME, ORG_ADDRESS,
/// QUOC_HIEU, QUOC_HIEU_2, MON, NGAY, SISO, DANOP, DIEM_TB, DIEM_CAO, DIEM_THAP,
/// TI_LE_DAT, DIEM_DAT.</summary>
public sealed class ScoreSheetSpec : TableReportSpec
{
    /// <summary>Điểm đạt (để tính TI_LE_DAT theo từng nhóm).</summary>
    private double _passScore;
    /// <summary>
    /// The same key is copied into both default definitions, so every layout produced here points
    /// back to this spec.
    /// </summary>
    public override string Key => "score-sheet";
    public override string Title => Loc.T("srv.score_sheet");

    /// <summary>
    /// Rows come from a snapshot of the app state, filtered to the subject and ordered by room
    /// name, then by Sbd ignoring case, which keeps each room's candidates adjacent and in
    /// candidate-number order.
    /// </summary>
    public override TableReportData BuildData(AppState state, int subjectId, DateTime now)
    {
        var subj = state.Server.Subject(subjectId);
        // A missing subject gives a pass mark of 0, which disables pass/fail results and the pass
        // rate; the possibly null subject is still handed to ApplyPenalty.
        var passScore = subj?.PassScore ?? 0;
        // Stored because ComputeGroupVars receives only rows and has no other way to learn the
        // pass mark; calling BuildData for another subject before grouping replaces it with that
        // subject's mark.
        _passScore = passScore;
        var data = new TableReportData();
        var list = state.Snapshot().Candidates
            .Where(c => c.SubjectId == subjectId)
            .OrderBy(c => c.RoomName).ThenBy(c => c.Sbd, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Invariant culture with the 0.## pattern gives at most two decimals, a dot separator and
        // no trailing zeros: 6.333 becomes 6.33, 8.50 becomes 8.5 and 6.0 becomes 6.
        string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var c in list)
        {
            // The penalised score is nullable; a candidate without one shows a dash in FinalScore,
            // gets an empty Result and is left out of every aggregate.
            var finalScore = ScoreFormula.ApplyPenalty(c.Score, c.Penalty, subj);
            // A result is decided only when both a final score and a positive pass mark exist:
            // with a mark of 5, a 5 passes and a 4.99 fails; with a mark of 0 the Result cell
            // stays empty.
            bool? passed = finalScore is { } fs && passScore > 0 ? fs >= passScore : null;
            // Every value is a display string; Score and FinalScore are rounded with the
            // candidate's ScoreDigits, a penalty of 10 shows as -10%, and _ScoreNum keeps the
            // unrounded final score in invariant form so group aggregates use exact values rather
            // than display text.
            data.Rows.Add(new Dictionary<string, string>
            {
                ["Sbd"] = c.Sbd,
                ["Code"] = c.Code ?? "",
                ["FullName"] = c.FullName,
                ["Birthday"] = c.Birthday ?? "",
                ["Gender"] = PelbeTec.Shared.GenderText.Display(c.Gender),
                ["RoomName"] = c.RoomName ?? "",
                ["SlotName"] = c.SlotName ?? "",
                ["SeatNo"] = c.SeatNo ?? "",
                ["TestName"] = c.TestName ?? "",
                ["Duration"] = c.DurationMin > 0 ? $"{c.DurationMin}" : "",
                ["Score"] = c.Score is { } raw ? PelbeTec.Shared.Exam.ScoreRounding.Format(raw, c.ScoreDigits) : "—",
                ["Penalty"] = c.Penalty > 0 ? $"-{c.Penalty}%" : "",
                ["FinalScore"] = finalScore is { } fsv ? PelbeTec.Shared.Exam.ScoreRounding.Format(fsv, c.ScoreDigits) : "—",
                ["Result"] = passed is null ? "" : passed == true ? Loc.T("common.passed") : Loc.T("common.failed"),
                ["_ScoreNum"] = finalScore?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""
            });
        }
        // Whole-group aggregates (overrideable by ComputeGroupVars per room / slot).
        var scores = list.Select(c => ScoreFormula.ApplyPenalty(c.Score, c.Penalty, subj)).Where(s => s.HasValue).Select(s => s!.Value).ToList();
        // Only candidates with a final score count as having submitted, so DANOP can be lower than
        // SISO, which counts every listed candidate.
        var participated = scores.Count;
        // With no positive pass mark nobody is counted as passing, and the rate below shows a dash
        // instead.
        var passedCount = passScore > 0 ? scores.Count(v => v >= passScore) : 0;
        data.Vars["MON"] = subj?.Title ?? "";
        data.Vars["NGAY"] = now.ToString("dd/MM/yyyy");
        data.Vars["SISO"] = list.Count.ToString();
        data.Vars["DANOP"] = participated.ToString();
        // With no scored candidate the average, highest and lowest show a dash rather than calling
        // Average, Max or Min on an empty list, which would throw.
        data.Vars["DIEM_TB"] = scores.Count > 0 ? Num(scores.Average()) : "—";
        data.Vars["DIEM_CAO"] = scores.Count > 0 ? Num(scores.Max()) : "—";
        data.Vars["DIEM_THAP"] = scores.Count > 0 ? Num(scores.Min()) : "—";
        data.Vars["DIEM_DAT"] = passScore > 0 ? Num(passScore) : "—";
        // The rate is rounded to a whole percent by Math.Round, which rounds halves to even: 2
        // passes out of 3 give 66.67 and print 67%, while 5 out of 8 give 62.5 and print 62%.
        data.Vars["TI_LE_DAT"] = passScore > 0 && participated > 0
            ? Math.Round(passedCount * 100.0 / participated) + "%" : "—";
        return data;
    }

    /// <summary>
    /// Preview content in the same row and variable shape as BuildData; the variables are written
    /// by hand to agree with the three rows: scores 8.5, 6 and 3.5 average 6, and 2 of 3 reach the
    /// mark of 5, giving 67%.
    /// </summary>
    public override TableReportData SampleData()
    {
        // Setting the pass mark here lets ComputeGroupVars, run over the sample rows, produce pass
        // rates as it would for a real subject with a mark of 5.
        _passScore = 5;
        var data = new TableReportData();
        void Row(string sbd, string name, string room, string birth, string gender,
            string dur, string score, string res)
        {
            data.Rows.Add(new Dictionary<string, string>
            {
                ["Sbd"] = sbd, ["Code"] = sbd, ["FullName"] = name, ["Birthday"] = birth, ["Gender"] = gender,
                ["RoomName"] = room, ["SlotName"] = Loc.T("srv.slot_1"), ["SeatNo"] = "01", ["TestName"] = "101",
                ["Duration"] = dur, ["Score"] = score, ["Penalty"] = "",
                ["FinalScore"] = score, ["Result"] = res,
                ["_ScoreNum"] = score, // sample score stays numeric to drive variable aggregates
            });
        }
        // Two rooms, P101 and P102, give the grouped per-room layout more than one group to
        // preview.
        Row("001", Loc.T("srv.john_smith"), "P101", "01/01/2008", GenderText.Display("Nam"), "52", "8.5", Loc.T("common.passed"));
        Row("002", Loc.T("srv.jane_doe"), "P101", "02/02/2008", Loc.T("common.female"), "60", "6", Loc.T("common.passed"));
        Row("003", Loc.T("srv.michael_brown"), "P102", "03/03/2008", GenderText.Display("Nam"), "38", "3.5", Loc.T("common.failed"));
        data.Vars["MON"] = Loc.T("srv.subject_name_2");
        data.Vars["NGAY"] = Loc.T("srv.print_date_3");
        data.Vars["SISO"] = "3";
        data.Vars["DANOP"] = "3";
        data.Vars["DIEM_TB"] = "6";
        data.Vars["DIEM_CAO"] = "8.5";
        data.Vars["DIEM_THAP"] = "3.5";
        data.Vars["DIEM_DAT"] = "5";
        data.Vars["TI_LE_DAT"] = "67%";
        return data;
    }
    /// <summary>(1) Bảng điểm theo phòng (A4 dọc, ký tên thanh tra/coi thi/giáo viên chấm);
    /// (2) Bảng điểm tổng kết (A4 ngang, 1 bảng nhiều phòng: bãi bỏ thanh tra/giáo viên,
    /// ký Hiệu trưởng đóng dấu).</summary>
    public override int VariantCount => 2;
    /// <summary>
    /// Variant 1 names the landscape summary; every other number, including out-of-range ones,
    /// names the per-room layout, the same choice DefaultDefinition makes.
    /// </summary>
    public override string VariantName(int variant) => variant == 1
        ? Loc.T("srv.template_b_summary_1_table_landscape")
        : Loc.T("srv.template_a_by_room_signed_per");
    /// <summary>
    /// The parameterless overload always returns the per-room layout.
    /// </summary>
    public override ReportDefinition DefaultDefinition() => DefaultDefinition(0);
    public override ReportDefinition DefaultDefinition(int variant) =>
        variant == 1 ? SummaryDefinition() : PerRoomDefinition();

    /// <summary>
    /// Grouped on the RoomSlot key with no page size set, this layout lists only the columns needed
    /// inside one group plus Duration, leaving out code, birthday, room and slot.
    /// </summary>
    private ReportDefinition PerRoomDefinition() => new()
    {
        Key = Key, Title = Title,
        HeaderHtml = "<table style=\"width:100%;border-collapse:collapse;margin-bottom:6px\"><tr>" + Loc.T("srv.score_sheet_print_date_headcount_submitt") + "</div></div>",
        FooterHtml = "<div style=\"margin-top:10px\">" + Loc.T("srv.avg_score_highest_lowest_pass_rate") + "</div></div>",
        Table = new TableConfig
        {
            ShowIndex = true,
            GroupBy = "RoomSlot",
            Columns = {
        new ReportColumn { Field = "Sbd", Header = "SBD", Width = 70, Align = "center" },
        new ReportColumn { Field = "FullName", Header = Loc.T("srv.full_name"), Width = 0, Align = "left" },
        new ReportColumn { Field = "TestName", Header = Loc.T("common.test_version"), Width = 80, Align = "center" },
        new ReportColumn { Field = "Duration", Header = Loc.T("srv.time_min_2"), Width = 80, Align = "center" },
        new ReportColumn { Field = "Score", Header = Loc.T("srv.original_score"), Width = 70, Align = "center" },
        new ReportColumn { Field = "Penalty", Header = Loc.T("srv.ded"), Width = 55, Align = "center" },
        new ReportColumn { Field = "FinalScore", Header = Loc.T("srv.final_score"), Width = 75, Align = "center" },
        new ReportColumn { Field = "Result", Header = Loc.T("common.result"), Width = 90, Align = "center" }
    } }
    };

    /// <summary>
    /// A landscape page with an empty GroupBy puts all candidates in one table, so room and slot
    /// become columns, code and birthday are added and Duration is dropped.
    /// </summary>
    private ReportDefinition SummaryDefinition() => new()
    {
        Key = Key, Title = Title, PageSize = "A4-landscape",
        HeaderHtml = "<table style=\"width:100%;border-collapse:collapse;margin-bottom:6px\"><tr>" + Loc.T("srv.results_summary_print_date_headcount_sub") + "</div></div>",
        FooterHtml = "<div style=\"display:flex;justify-content:flex-end;margin-top:36px;padding:0 8%;text-align:center\">" + Loc.T("srv.head_of_organization_signature_stamp_and") + "</div></div>",
        Table = new TableConfig
        {
            ShowIndex = true,
            GroupBy = "", // one merged table across all rooms/slots
            Columns = {
        new ReportColumn { Field = "Sbd", Header = "SBD", Width = 70, Align = "center" },
        new ReportColumn { Field = "Code", Header = Loc.T("srv.cand_code"), Width = 70, Align = "center" },
        new ReportColumn { Field = "FullName", Header = Loc.T("srv.full_name"), Width = 0, Align = "left" },
        new ReportColumn { Field = "Birthday", Header = Loc.T("srv.date_of_birth"), Width = 90, Align = "center" },
        new ReportColumn { Field = "RoomName", Header = Loc.T("common.room"), Width = 80, Align = "center" },
        new ReportColumn { Field = "SlotName", Header = Loc.T("srv.slot"), Width = 70, Align = "center" },
        new ReportColumn { Field = "TestName", Header = Loc.T("common.test_version"), Width = 70, Align = "center" },
        new ReportColumn { Field = "Score", Header = Loc.T("srv.original_score"), Width = 70, Align = "center" },
        new ReportColumn { Field = "Penalty", Header = Loc.T("srv.ded"), Width = 55, Align = "center" },
        new ReportColumn { Field = "FinalScore", Header = Loc.T("srv.final_score"), Width = 75, Align = "center" },
        new ReportColumn { Field = "Result", Header = Loc.T("common.result"), Width = 90, Align = "center" }
    } }
    };

    /// <summary>Tính lại SISO/DANOP/DIEM_*/TI_LE_DAT cho từng nhóm
    /// theo ngưỡng đạt của môn.</summary>
    public override void ComputeGroupVars(IReadOnlyList<Dictionary<string, string>> rows,
        IDictionary<string, string> vars)
    {
        // Scores are read back from the hidden _ScoreNum strings using invariant culture, matching
        // how BuildData wrote them; rows with the key missing, empty or unparsable are skipped, so
        // they count toward SISO but not toward DANOP or any score figure.
        var scores = rows.Select(r => r.TryGetValue("_ScoreNum", out var v) &&
            double.TryParse(v, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? (double?)d : null).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        var participated = scores.Count;
        // Uses the pass mark last stored on this instance by BuildData or SampleData.
        var passedCount = _passScore > 0 ? scores.Count(v => v >= _passScore) : 0;
        string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // Only the count, score and rate variables are replaced; MON, NGAY and DIEM_DAT keep
        // whatever the dictionary already held.
        vars["SISO"] = rows.Count.ToString();
        vars["DANOP"] = participated.ToString();
        vars["DIEM_TB"] = participated > 0 ? Num(scores.Average()) : "—";
        vars["DIEM_CAO"] = participated > 0 ? Num(scores.Max()) : "—";
        vars["DIEM_THAP"] = participated > 0 ? Num(scores.Min()) : "—";
        // Same rule and rounding as the whole-list rate: a dash unless there is a positive pass
        // mark and at least one scored row.
        vars["TI_LE_DAT"] = _passScore > 0 && participated > 0
            ? Math.Round(passedCount * 100.0 / participated) + "%" : "—";
    }

    /// <summary>
    /// Columns a layout can pick from; the hidden _ScoreNum field is not offered, and Gender
    /// appears here but in neither default layout.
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
        new("TestName", Loc.T("common.test_version"), "center"),
        new("Duration", Loc.T("srv.time_min"), "center"),
        new("Score", Loc.T("srv.original_score"), "center"),
        new("Penalty", Loc.T("srv.deduction"), "center"),
        new("FinalScore", Loc.T("srv.final_score"), "center"),
        new("Result", Loc.T("common.result"), "center"),
    };

    /// <summary>
    /// Placeholders offered to templates; BuildData and SampleData fill only the subject, date and
    /// score ones, and nothing in this class sets the ORG_*, QUOC_HIEU*, NHOM or NHOM_LABEL values.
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
        new("NHOM", Loc.T("srv.exam_room_name_when_printing_by")),
        new("NHOM_LABEL", Loc.T("srv.exam_room_label_e_g_exam")),
        new("SISO", Loc.T("srv.headcount")),
        new("DANOP", Loc.T("common.submitted")),
        new("DIEM_TB", Loc.T("srv.avg_score")),
        new("DIEM_CAO", Loc.T("srv.highest_score")),
        new("DIEM_THAP", Loc.T("srv.lowest_score")),
        new("TI_LE_DAT", Loc.T("srv.pass_rate")),
        new("DIEM_DAT", Loc.T("srv.pass_mark")),
    };
}
