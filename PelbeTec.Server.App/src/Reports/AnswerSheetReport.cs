/*
 * Renders answer sheets as one printable HTML document, with one sheet per candidate and a page
 * break before every sheet after the first. Compile builds the organisation placeholders once, and
 * per candidate layers the caller's Vars and then the candidate's own fields on top. Each sheet's
 * header and footer templates are expanded through ReplaceVars, with the question grid placed
 * between them. SampleData feeds the same path for design-mode previews, and Variables lists the
 * placeholders a template author can use.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PelbeTec.Server.Core;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.App.Reports;

/// <summary>
/// Input for Compile: the candidates to print, plus extra placeholder values shared by every sheet.
/// </summary>
public sealed class AnswerSheetData
{
    public List<AnswerSheetDto> Candidates { get; } = new();
    /// <summary>
    /// Entries here override the organisation values of the same name, and are overridden in turn
    /// by the per-candidate fields set in Compile.
    /// </summary>
    public Dictionary<string, string> Vars { get; } = new();
}

public static class AnswerSheetReport
{
    public const string Key = "answer-sheet";
    public static string Title => Loc.T("srv.answer_sheet");

    /// <summary>
    /// Number of cells in the question grid's single row; the CSS width of 25% per cell assumes
    /// this stays 4.
    /// </summary>
    const int GridColumns = 4;

    /// <summary>
    /// Starting template for this report. Its header and footer are localized fragments that may
    /// contain {NAME} placeholders for ReplaceVars.
    /// </summary>
    public static ReportDefinition DefaultDefinition() => new()
    {
        Key = Key,
        Title = Title,
        PageSize = "A4",
        HeaderHtml = "<table style=\"width:100%;border-collapse:collapse;margin-bottom:6px\"><tr>"
            + Loc.T("srv.answer_sheet_subject_full_name_nbsp")
            + "</tr></table>",
        FooterHtml = "<div style=\"margin-top:8px\">"
            + Loc.T("srv.submission_time_candidate_proctor_1_proc")
            + "</table>",
    };

    /// <summary>Phiếu mẫu hiển thị ở chế độ thiết kế.</summary>
    public static AnswerSheetData SampleData()
    {
        // Six rows so the preview grid spreads over three of the four columns: ceil(6/4) = 2 rows
        // per column.
        var rows = new List<AnswerSheetRowDto>
        {
            new("1", "A", 0.25, 0.25, true, true, true),
            new("2", "C", 0, 0.25, false, true, true),
            new("3", Loc.T("srv.blank"), 0, 0.25, false, true, false),
            new("4.1", Loc.T("common.correct"), 0.25, 0.25, true, true, true),
            new("4.2", "Sai", 0, 0.25, false, true, true),
            new("5", Loc.T("common.answered_2"), 0, 1, false, false, true),
        };

        // MON is set here, so the SubjectTitle fallback in Compile is not taken for the sample.
        return new AnswerSheetData
        {
            Vars =
            {
                ["MON"] = Loc.T("srv.subject_name_2"),
                ["NGAY"] = Loc.T("srv.print_date_3"),
            },
            Candidates =
            {
                new AnswerSheetDto(
                    0, "001", Loc.T("srv.john_smith"), "HS001", "01/01/2008",
                    Loc.T("srv.subject_name_2"), "P101", Loc.T("srv.slot_1"), "01",
                    Loc.T("srv.test_name_2"), "101", "Finished", 6.5, 6.5, 8, 5, 6, 2, 0,
                    DateTime.Now, rows),
            },
        };
    }

    /// <summary>
    /// Returns the complete HTML text for all candidates in data.Candidates. With no candidates,
    /// the body is empty.
    /// </summary>
    public static string Compile(ReportDefinition def, AnswerSheetData data, OrgConfig org)
    {
        var commonVars = new Dictionary<string, string>
        {
            ["ORG_NAME"] = org.Name,
            ["ORG_ADDRESS"] = org.Address,
            ["ORG_PARENT"] = org.ParentUnit,
            ["QUOC_HIEU"] = ReportText.QuocHieu,
            ["QUOC_HIEU_2"] = ReportText.Motto,
        };

        // Decides both whether the org-logo CSS rule is emitted and what ReplaceVars substitutes
        // for {ORG_LOGO}.
        var hasLogo = !string.IsNullOrEmpty(org.LogoDataUri);

        // Only the exact string "A4-landscape" rotates the page. Any other PageSize value prints
        // A4 portrait.
        var landscape = def.PageSize == "A4-landscape";
        var sb = new StringBuilder(8192);
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>")
          .Append("@page{size:A4").Append(landscape ? " landscape" : "").Append(";margin:14mm}")
          .Append("html,body{margin:0;font:13px/1.5 'Segoe UI',Arial,sans-serif;color:#1F2937}")
          .Append(".sheet+.sheet{page-break-before:always;break-before:page}")
          .Append("table.grid{width:100%;border-collapse:collapse;margin-top:8px}")
          .Append("table.grid td{border:0;vertical-align:top;width:25%;padding:0 3px}")
          .Append(".q{display:flex;border:1px solid #888;padding:3px 6px;margin-top:6px;gap:6px;break-inside:avoid}")
          .Append(".q .n{white-space:nowrap;font-weight:600}.q .a{flex-grow:1;word-break:break-word}.q .s{min-width:36px;text-align:center;font-weight:600}")
          .Append(".q.ok .n{color:#2E7D32}.q.bad .n{color:#C62828}.q.man .n{color:#B26A00}")
          .Append(".muted{color:#6B7280}")
          .Append(".rpt-footer{break-inside:avoid}");

        // Without a logo the class has no rule, and ReplaceVars emits nothing for {ORG_LOGO}.
        if (hasLogo)
        {
            sb.Append(".org-logo{height:64px;background:url(\"").Append(org.LogoDataUri).Append("\") center/contain no-repeat}");
        }

        sb.Append("</style></head><body>");

        foreach (var c in data.Candidates)
        {
            // Null scores print as an em dash. Others use the candidate's own ScoreDigits, so two
            // sheets in one document can show different precision.
            string Fmt(double? v) => v.HasValue
                ? ScoreRounding.Format(v.Value, c.ScoreDigits)
                : "—";

            // A fresh copy per candidate, so one candidate's values never leak into the next
            // sheet.
            var vars = new Dictionary<string, string>(commonVars);
            foreach (var kv in data.Vars)
            {
                vars[kv.Key] = kv.Value;
            }

            // Rows are split on Graded. Ungraded rows are counted as essay questions for the TN/TL
            // placeholders.
            var objRows = c.Rows.Where(r => r.Graded).ToList();
            var essayRows = c.Rows.Where(r => !r.Graded).ToList();

            vars["HOTEN"] = c.FullName;
            vars["SBD"] = c.Sbd;
            vars["MA_TS"] = c.Code;
            vars["NGAY_SINH"] = c.Birthday ?? "";
            vars["PHONG"] = c.RoomName ?? "";
            vars["CA"] = c.SlotName ?? "";
            vars["GHE"] = c.SeatNo ?? "";
            vars["MA_DE"] = c.TestCode;
            vars["TEN_DE"] = c.TestName;
            vars["SO_CAU"] = $"{c.Answered}/{c.Total}";
            // Answered over total within the group. For example, 4 answered of 5 graded rows gives
            // "4/5".
            vars["SO_CAU_TN"] = $"{objRows.Count(r => r.Answered)}/{objRows.Count}";
            vars["SO_CAU_TL"] = $"{essayRows.Count(r => r.Answered)}/{essayRows.Count}";
            vars["DIEM"] = Fmt(c.Score);
            // Sums the per-row scores, which can differ from c.Score shown by DIEM.
            vars["DIEM_THO"] = Fmt(c.Rows.Sum(r => r.Score));
            vars["DIEM_MAX"] = Fmt(c.MaxScore);
            vars["DIEM_TN"] = Fmt(objRows.Sum(r => r.Score)) + "/" + Fmt(objRows.Sum(r => r.MaxScore));
            vars["DIEM_TL"] = Fmt(essayRows.Sum(r => r.Score)) + "/" + Fmt(essayRows.Sum(r => r.MaxScore));
            vars["DIEM_CUOI"] = Fmt(c.FinalScore);
            // The submission time is shown in the server's local time zone. A missing time prints
            // an em dash.
            vars["NOP_LUC"] = c.FinishedUtc?.ToLocalTime().ToString("HH:mm dd/MM/yyyy") ?? "—";

            // The subject name falls back to the candidate's subject only when neither the caller
            // nor the organisation supplied a non-empty MON.
            if (!vars.ContainsKey("MON") || string.IsNullOrEmpty(vars["MON"]))
            {
                vars["MON"] = c.SubjectTitle;
            }

            sb.Append("<div class=\"sheet\">");
            sb.Append("<div class=\"rpt-header\">").Append(ReplaceVars(def.HeaderHtml, vars, hasLogo)).Append("</div>");

            AppendQuestionGrid(sb, c.Rows);

            sb.Append("<div class=\"rpt-footer\">").Append(ReplaceVars(def.FooterHtml, vars, hasLogo)).Append("</div>");
            sb.Append("</div>");
        }

        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Replaces each {NAME} token whose name is made of word characters. A null or empty template
    /// gives an empty string.
    /// </summary>
    static string ReplaceVars(string html, IReadOnlyDictionary<string, string> vars, bool hasLogo)
    {
        if (string.IsNullOrEmpty(html))
        {
            return "";
        }

        return Regex.Replace(html, @"\{(\w+)\}", m =>
        {
            var name = m.Groups[1].Value;
            // ORG_LOGO is not a dictionary entry. It becomes a div styled by the org-logo rule, or
            // disappears when there is no logo.
            if (name == "ORG_LOGO")
            {
                return hasLogo ? "<div class=\"org-logo\"></div>" : "";
            }

            // Known values are HTML-encoded. Unknown tokens are left as written, so a misspelt
            // placeholder shows up literally on the printed sheet.
            return vars.TryGetValue(name, out var value) ? WebUtility.HtmlEncode(value) : m.Value;
        });
    }

    /// <summary>Lưới câu trả lời: mỗi câu một ô kết quả.</summary>
    static void AppendQuestionGrid(StringBuilder sb, IReadOnlyList<AnswerSheetRowDto> rows)
    {
        // Rows fill the columns top to bottom. For example, 6 rows give 2 per column: rows 0–1,
        // 2–3, 4–5, and an empty fourth cell. With 0 rows, all four cells are empty.
        var perCol = (int)Math.Ceiling(rows.Count / (double)GridColumns);
        sb.Append("<table class=\"grid\"><tr>");

        for (var col = 0; col < GridColumns; col++)
        {
            sb.Append("<td>");
            for (var i = col * perCol; i < Math.Min(rows.Count, (col + 1) * perCol); i++)
            {
                var r = rows[i];
                // Correct rows get the "ok" class (green label) and graded wrong ones "bad" (red).
                // Ungraded rows get "man" (amber).
                var cls = r.IsCorrect ? "ok" : r.Graded ? "bad" : "man";
                // The label and answer are HTML-encoded. An unanswered row shows a muted
                // underscore, and an ungraded row leaves the score cell empty.
                sb.Append("<div class=\"q ").Append(cls).Append("\">")
                    .Append("<span class=\"n\">" + Loc.T("common.question") + " ").Append(WebUtility.HtmlEncode(r.Label)).Append(":</span>")
                    .Append("<span class=\"a\">").Append(r.Answered ? WebUtility.HtmlEncode(r.Answer) : "<span class=\"muted\">_</span>").Append("</span>")
                    .Append("<span class=\"s\">").Append(r.Graded ? r.Score.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "").Append("</span>")
                    .Append("</div>");
            }
            sb.Append("</td>");
        }

        sb.Append("</tr></table>");
    }

    /// <summary>
    /// Placeholder names with localized descriptions, in two groups: values shared by the whole
    /// print run, then values that change per candidate.
    /// </summary>
    public static IReadOnlyList<ReportVar> Variables { get; } = new List<ReportVar>
    {
        new("ORG_PARENT", Loc.T("srv.governing_body")),
        new("ORG_NAME", Loc.T("srv.organization_name")),
        new("ORG_ADDRESS", Loc.T("srv.address")),
        new("ORG_LOGO", "Logo"),
        new("QUOC_HIEU", Loc.T("srv.country_heading")),
        new("QUOC_HIEU_2", Loc.T("srv.motto")),
        new("MON", Loc.T("srv.subject_name")),
        new("NGAY", Loc.T("srv.print_date_2")),

        new("HOTEN", Loc.T("srv.full_name")),
        new("SBD", Loc.T("srv.candidate_no")),
        new("MA_TS", Loc.T("common.candidate_code")),
        new("NGAY_SINH", Loc.T("srv.date_of_birth")),
        new("PHONG", Loc.T("srv.exam_room")),
        new("CA", Loc.T("common.slot")),
        new("GHE", Loc.T("srv.seat_machine")),
        new("MA_DE", Loc.T("common.test_version")),
        new("TEN_DE", Loc.T("srv.test_name")),
        new("SO_CAU", Loc.T("srv.questions_answered_answered_total")),
        new("SO_CAU_TN", Loc.T("srv.multiple_choice_questions_answered_total")),
        new("SO_CAU_TL", Loc.T("srv.essay_questions_answered_total")),
        new("DIEM", Loc.T("srv.exam_score_converted_to_the_subject")),
        new("DIEM_THO", Loc.T("srv.raw_score_sum_of_question_scores")),
        new("DIEM_MAX", Loc.T("srv.maximum_raw_score_of_the_test")),
        new("DIEM_TN", Loc.T("srv.multiple_choice_score_earned_max")),
        new("DIEM_TL", Loc.T("srv.essay_score_earned_max")),
        new("DIEM_CUOI", Loc.T("srv.final_score")),
        new("NOP_LUC", Loc.T("srv.submission_time")),
    };
}
