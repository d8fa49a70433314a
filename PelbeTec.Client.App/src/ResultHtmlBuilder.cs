/*
 * Builds a complete exam-result web page as one HTML string: a head with inline CSS and optional
 * MathJax setup, then a centred card holding the header, score ring, stats or split cards, part
 * table and question list. BuildResultPage is the public entry; it reads the view model and its
 * ResultDetail and calls the private Append helpers in a fixed order, each writing into the same
 * StringBuilder, so page order equals call order. Header, label and answer text passes through Enc
 * and scores through Inv, and percentages use invariant formatting so CSS values keep a '.'
 * separator. Nested questions are walked recursively: flattened to leaf tiles in the grid view and
 * shown as indented blocks in the review view.
 */
using System.Globalization;
using System.Net;
using System.Text;
using PelbeTec.Client.App.ViewModels;
using PelbeTec.Paper;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Client.App;

/// <summary>
/// Build HTML for the result page.
/// </summary>
public static class ResultHtmlBuilder
{
    /// <param name="baseUrl">
    /// Local server URL. When set, it is used as the page base and MathJax is loaded
    /// to typeset math; otherwise no math script is added.
    /// </param>
    public static string BuildResultPage(MainWindowViewModel vm, double fontSize, string? baseUrl = null)
    {
        // The capacity only presizes the buffer, which grows as needed. The head (styles, base
        // tag, optional MathJax config) has to be written before any body markup, because that
        // helper also opens the body element.
        var sb = new StringBuilder(8192);
        AppendResultHead(sb, fontSize, baseUrl);

        // Everything visible sits inside this .page card, which the CSS centres and limits to
        // 1100px wide. The card is closed after the questions, so every section below must be
        // emitted between these two appends.
        sb.Append("<div class=\"page\">");

        // ── Header ──
        var d = vm.ResultDetail;
        // Without a result detail, the header, score ring, stats and part breakdown are all
        // skipped. Only the question list can appear, and it is always the detailed review because
        // the grid test below needs d.
        if (d is not null)
        {
            AppendHeader(sb, d);

            // Score hero ring
            AppendScoreSection(sb, vm, d);

            // Stats row OR split cards
            if (vm.ShowChoiceEssaySplit)
                AppendSplitCards(sb, vm, d);
            else
                AppendStatsRow(sb, d);

            // Part breakdown
            if (d is not null && d.ViewScore > 0 && d.Parts is { Count: > 1 })
                AppendPartCard(sb, d.Parts);
        }

        // ── Question grid or detailed review ──
        if (vm.ResultQuestions.Count > 0)
        {
            // d?.ViewScore is null when d is null, and null never equals the Grid value. So the
            // compact grid is used only when a detail exists and asks for it, and any other
            // ViewScore value gets the full review.
            if (d?.ViewScore == (int)ViewScore.Grid)
                AppendQuestionGrid(sb, vm.ResultQuestions);
            else
                AppendReview(sb, vm.ResultQuestions);
        }

        sb.Append("</div>"); // .page

        // The MathJax loader is appended after the content and marked async, so typesetting runs
        // once the markup exists. It pairs with the window.MathJax config written in the head
        // under the same baseUrl test, and its absolute /editor path resolves against the
        // document's base URL.
        if (!string.IsNullOrEmpty(baseUrl))
            sb.Append("<script src=\"/editor/mathjax/tex-mml-chtml.js\" id=\"MathJax-script\" async></script>");

        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Subject, full name, code and seat number come from the detail and are HTML-encoded. A null
    /// field gives an empty span because Enc maps null to an empty string.
    /// </summary>
    private static void AppendHeader(StringBuilder sb, ResultDetailDto d)
    {
        sb.Append("<div class=\"result-header\"><div class=\"result-subject\">").Append(Enc(d.SubjectTitle)).Append("</div>")
          .Append("<div class=\"result-title\">").Append(Enc(d.FullName)).Append("</div>")
          .Append("<div class=\"result-meta\"><span>" + Loc.T("common.code") + " ").Append(Enc(d.Code)).Append("</span><span>" + Loc.T("cli.cand_no_seat") + " ").Append(Enc(d.Sbd)).Append("</span></div>")
          .Append("</div>");
    }

    /// <summary>
    /// Draws the circular score with a conic gradient that fills the ring colour up to pct percent
    /// and grey after it. For example, pct 72.46 gives pctStr "72.5" and the gradient "#16a34a
    /// 72.5%, #e2e8f0 72.5%". The same pctStr is reused in the meta pill, so the ring and the text
    /// always agree.
    /// </summary>
    private static void AppendScoreSection(StringBuilder sb, MainWindowViewModel vm, ResultDetailDto d)
    {
        var pct = vm.ResultRingPercent;
        // Invariant culture keeps the decimal point a '.', which CSS needs; a comma from another
        // culture would make the gradient value invalid.
        var pctStr = pct.ToString("0.#", CultureInfo.InvariantCulture);
        // The ring is green or red only when a pass mark is set (PassScore > 0), and d.IsPassed
        // picks between the two. Without a pass mark the ring is neutral blue.
        var ringColor = d.PassScore > 0 ? (d.IsPassed ? "#16a34a" : "#dc2626") : "#2563eb";
        sb.Append("<div class=\"result-score-section\"><div class=\"result-score-modern\">")
          .Append("<div class=\"result-score-ring\" style=\"background:conic-gradient(").Append(ringColor)
          .Append(' ').Append(pctStr).Append("%, #e2e8f0 ").Append(pctStr).Append("%)\">")
          .Append("<div class=\"result-score-ring-inner\">")
          .Append("<div class=\"result-score-ring-value\">").Append(Inv(vm.ResultHeadlineScore)).Append("</div>")
          .Append("<div class=\"result-score-ring-max\">/ ").Append(Inv(d.MaxScore)).Append("</div>")
          .Append("</div></div>");
        sb.Append("<div class=\"result-score-meta\"><span class=\"result-score-meta-label\">" + Loc.T("common.score") + "</span>")
          .Append("<span class=\"result-score-meta-divider\"></span><span class=\"result-score-meta-percent\">").Append(pctStr).Append("%</span>");
        // The badge is driven by the view model's ShowPassFail and ResultPassed, not by the
        // d.PassScore and d.IsPassed values that pick the ring colour, so the two depend on
        // separate flags.
        if (vm.ShowPassFail)
        {
            sb.Append("<span class=\"result-score-meta-divider\"></span>");
            if (vm.ResultPassed)
                sb.Append("<span class=\"result-score-badge pass\">").Append(Icon("check-circle")).Append(" " + Loc.T("common.passed") + "</span>");
            else
                sb.Append("<span class=\"result-score-badge fail\">").Append(Icon("x-circle")).Append(" " + Loc.T("cli.not_passed") + "</span>");
        }
        // The penalty text is encoded and shown only when the view model reports a penalty. It
        // follows the pass/fail badge with its own divider.
        if (vm.HasResultPenalty)
            sb.Append("<span class=\"result-score-meta-divider\"></span><span class=\"result-score-penalty\">")
              .Append(Icon("minus-circle")).Append(' ').Append(Enc(vm.ResultPenaltyText)).Append("</span>");
        sb.Append("</div></div></div>");
    }

    private static void AppendStatsRow(StringBuilder sb, ResultDetailDto d)
    {
        // Clamped at zero, so a detail that reports more answered than total questions shows 0
        // skipped rather than a negative count. For example, 40 total and 36 answered gives 4.
        var skipped = Math.Max(0, d.TotalCount - d.AnsweredCount);
        sb.Append("<div class=\"result-stats-row\">");
        AppendStat(sb, "raw", "award", Loc.T("cli.raw_score"), Inv(d.RawScore), " / " + Inv(d.RawMaxScore));
        // TotalCount is the denominator for both the answered and the skipped figures.
        AppendStat(sb, "answered", "check-square", Loc.T("cli.answered"), d.AnsweredCount.ToString(), " / " + d.TotalCount);
        AppendStat(sb, "skipped", "skip", Loc.T("cli.skipped"), skipped.ToString(), " / " + d.TotalCount);
        // Duration has no suffix, so AppendStat emits no muted span for it.
        AppendStat(sb, "time", "clock", Loc.T("cli.time"), DurationText(d.DurationSec), null);
        sb.Append("</div>");
    }

    /// <summary>
    /// kind doubles as a CSS modifier that picks the icon tile colour (raw, answered, skipped or
    /// time). The label, value and suffix are all encoded, with the value bold and the optional
    /// suffix muted.
    /// </summary>
    private static void AppendStat(StringBuilder sb, string kind, string icon, string label, string value, string? suffix)
    {
        sb.Append("<div class=\"result-stat-item\"><span class=\"result-stat-icon ").Append(kind).Append("\">")
          .Append(Icon(icon)).Append("</span><div class=\"result-stat-body\">")
          .Append("<div class=\"result-stat-label\">").Append(Enc(label)).Append("</div>")
          .Append("<div class=\"result-stat-value\"><strong>").Append(Enc(value)).Append("</strong>");
        if (suffix is not null) sb.Append("<span class=\"muted\">").Append(Enc(suffix)).Append("</span>");
        sb.Append("</div></div></div>");
    }

    /// <summary>
    /// Formats whole seconds as MM:SS, or as HH:MM:SS once an hour is reached: 125 gives "02:05"
    /// and 3725 gives "01:02:05". Hours come from TotalHours, so 90000 seconds shows "25:00:00"
    /// rather than wrapping. Zero or negative means no recorded time and shows "--".
    /// </summary>
    private static string DurationText(int seconds)
    {
        if (seconds <= 0) return "--";
        var ts = TimeSpan.FromSeconds(seconds);
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}" : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
    }

    /// <summary>
    /// Shows three cards side by side. The choice and essay cards read pre-formatted text and
    /// percentages from the view model, while the total card takes its bar percentage from
    /// d.Percent and is the only one highlighted.
    /// </summary>
    private static void AppendSplitCards(StringBuilder sb, MainWindowViewModel vm, ResultDetailDto d)
    {
        sb.Append("<div class=\"result-detail-grid\">");
        AppendDetailCard(sb, "choice", "choice", Loc.T("cli.multiple_choice"), vm.ChoiceAnsweredText, Loc.T("common.score"), vm.ChoiceScoreText, vm.ChoicePercent, false);
        AppendDetailCard(sb, "essay", "essay", Loc.T("common.essay"), vm.EssayAnsweredText, Loc.T("common.score"), vm.EssayScoreText, vm.EssayPercent, false);
        AppendDetailCard(sb, "total", "total", Loc.T("cli.total"), vm.TotalAnsweredText, Loc.T("cli.raw_score"), vm.TotalRawScoreText, d.Percent, true);
        sb.Append("</div>");
    }

    private static void AppendDetailCard(StringBuilder sb, string kind, string icon, string title, string answered, string scoreLabel, string score, double pct, bool highlight)
    {
        // score is formatted as "earned / max"; show earned bold and "/ max" as suffix.
        var slash = score.IndexOf('/');
        // slash > 0 requires text before the slash. For example, "12.5 / 20" splits into "12.5" in
        // bold and " / 20" as a plain suffix. A string with no slash, or one starting with '/', is
        // shown whole in bold with no suffix.
        var scoreEarned = slash > 0 ? score[..slash].Trim() : score;
        var scoreMax = slash > 0 ? " / " + score[(slash + 1)..].Trim() : "";
        sb.Append("<div class=\"result-detail-card").Append(highlight ? " highlight" : "").Append("\">")
          .Append("<div class=\"result-detail-head\"><span class=\"result-detail-icon ").Append(kind).Append("\">")
          .Append(Icon(icon)).Append("</span><span class=\"result-detail-title\">").Append(Enc(title)).Append("</span></div>")
          .Append("<div class=\"result-detail-rows\">")
          .Append("<div><span class=\"k\">" + Loc.T("cli.answered") + "</span><span class=\"v\">").Append(Enc(answered)).Append("</span></div>")
          .Append("<div><span class=\"k\">").Append(Enc(scoreLabel)).Append("</span><span class=\"v\"><strong>").Append(Enc(scoreEarned)).Append("</strong>").Append(Enc(scoreMax)).Append("</span></div>")
          .Append("</div>");
        // The bar closes the card, so its colour depends on pct alone, not on the pass mark.
        AppendBar(sb, pct);
        sb.Append("</div>");
    }

    /// <summary>
    /// The bar colour uses a fixed 50% threshold: green at 50 and above, red below. The fill width
    /// is clamped to 0–100, but the label prints pct as given, so 120 fills the whole track and
    /// still reads "120%". Both use one decimal in invariant culture, like the ring.
    /// </summary>
    private static void AppendBar(StringBuilder sb, double pct)
    {
        var passed = pct >= 50;
        sb.Append("<div class=\"rbar\"><div class=\"rbar-track\"><div class=\"rbar-fill ")
          .Append(passed ? "ok" : "low").Append("\" style=\"width:")
          .Append(Math.Clamp(pct, 0, 100).ToString("0.#", CultureInfo.InvariantCulture)).Append("%\"></div></div>")
          .Append("<span class=\"").Append(passed ? "text-success" : "text-danger").Append("\">")
          .Append(pct.ToString("0.#", CultureInfo.InvariantCulture)).Append("%</span></div>");
    }

    /// <summary>
    /// Renders a table with one row per part: index, cleaned name, correct/question count, earned
    /// score, max score, then a bar. Rows are numbered from 1 via i + 1, and the same index feeds
    /// the fallback name.
    /// </summary>
    private static void AppendPartCard(StringBuilder sb, IReadOnlyList<PartScoreDto> parts)
    {
        sb.Append("<div class=\"result-breakdown-card\"><div class=\"result-breakdown-title\">").Append(Icon("bar"))
          .Append(" " + Loc.T("cli.part_score") + "</div><div class=\"tbl-wrap\"><table class=\"result-breakdown-table\"><thead><tr>")
          .Append("<th class=\"w40\">" + Loc.T("cli.part_questions_score") + "</th>")
          .Append("<th class=\"text-end\">" + Loc.T("cli.max") + "</th><th class=\"w120\"></th></tr></thead><tbody>");
        for (var i = 0; i < parts.Count; i++)
        {
            var p = parts[i];
            // The percentage is rounded to one decimal, so 7.5 earned of 10 gives 75. A part with
            // MaxScore 0 gets 0 without dividing, so its bar is empty and red.
            var pct = p.MaxScore > 0 ? Math.Round(p.EarnedScore / p.MaxScore * 100.0, 1) : 0;
            sb.Append("<tr><td class=\"text-muted\">").Append(i + 1).Append("</td><td>").Append(Enc(PartLabel(p.Name, i))).Append("</td>")
              .Append("<td class=\"text-end text-muted\">").Append(p.CorrectCount).Append('/').Append(p.QuestionCount).Append("</td>")
              .Append("<td class=\"text-end fw-semibold\">").Append(Inv(p.EarnedScore)).Append("</td><td class=\"text-end text-muted\">").Append(Inv(p.MaxScore)).Append("</td>")
              .Append("<td>"); AppendBar(sb, pct); sb.Append("</td></tr>");
        }
        sb.Append("</tbody></table></div></div>");
    }

    /// <summary>Part name with markup stripped and entities decoded so raw HTML can't
    /// break the row; falls back to a numbered part label.</summary>
    private static string PartLabel(string? raw, int idx)
    {
        // A blank or whitespace name falls back to the localized part label with the 1-based
        // number.
        if (string.IsNullOrWhiteSpace(raw)) return Loc.F("common.part", idx + 1);
        // Tags are replaced with a space rather than removed, so words split by markup, such as
        // "Part<br>One", stay apart. The lazy pattern stops at the first '>' of each tag.
        var plain = System.Text.RegularExpressions.Regex.Replace(raw, "<.*?>", " ");
        // Entities are decoded after the tags are gone, then whitespace runs (including the spaces
        // left by tags) collapse to one. For example, "<p>Reading &amp; Writing</p>" becomes
        // "Reading & Writing". The caller encodes the result again, so decoded characters print as
        // text.
        plain = System.Text.RegularExpressions.Regex.Replace(WebUtility.HtmlDecode(plain).Trim(), @"\s+", " ");
        // A name made only of tags or whitespace, such as "<br>", ends up empty and also gets the
        // numbered fallback.
        return plain.Length > 0 ? plain : Loc.F("common.part", idx + 1);
    }

    /// <summary>
    /// Produces a flat tile grid. Nesting is lost, because AppendGridItems recurses into children
    /// and only leaves get tiles.
    /// </summary>
    private static void AppendQuestionGrid(StringBuilder sb, IReadOnlyList<ResultQuestionDto> questions)
    {
        sb.Append("<div class=\"result-questions-grid\">");
        foreach (var q in questions) AppendGridItems(sb, q);
        sb.Append("</div>");
    }

    private static void AppendGridItems(StringBuilder sb, ResultQuestionDto q)
    {
        // A question with children emits no tile of its own. Only its leaves appear, each with its
        // own number and score, in depth-first order.
        if (q.Children is { Count: > 0 })
        {
            foreach (var c in q.Children) AppendGridItems(sb, c);
            return;
        }
        // IsCorrect is checked first, so a correct leaf is green even if it is not flagged as
        // graded. A graded wrong answer is red, and anything else is grey pending.
        var cls = q.IsCorrect ? "correct" : q.Graded ? "incorrect" : "pending";
        // The full answer goes into the title attribute as a hover tooltip, because the CSS cuts
        // the visible span with an ellipsis. A blank answer shows a dash.
        sb.Append("<div class=\"result-question-item ").Append(cls).Append("\">")
          .Append("<span class=\"result-question-number\">" + Loc.T("cli.question") + " ").Append(q.Number).Append("</span>")
          .Append("<span class=\"result-question-answer\" title=\"").Append(Enc(q.YourAnswer)).Append("\">")
          .Append(string.IsNullOrWhiteSpace(q.YourAnswer) ? "—" : Enc(q.YourAnswer)).Append("</span>")
          .Append("<span class=\"result-question-score\">").Append(Inv(q.Score)).Append("</span></div>");
    }

    /// <summary>
    /// Each top-level question gets one bordered block. RenderReviewItem draws its children inside
    /// that same block rather than as separate blocks.
    /// </summary>
    private static void AppendReview(StringBuilder sb, IReadOnlyList<ResultQuestionDto> questions)
    {
        sb.Append("<div class=\"result-review-container\"><div class=\"result-review-title\">")
          .Append(Icon("list")).Append(" " + Loc.T("cli.review_answers") + "</div>");
        foreach (var q in questions)
        {
            sb.Append("<div class=\"result-question-block\">");
            RenderReviewItem(sb, q);
            sb.Append("</div>");
        }
        sb.Append("</div>");
    }

    /// <summary>
    /// Counts the leaf questions under q recursively. A leaf, or a node with an empty child list,
    /// counts as 1; for example, a group whose children hold 2 and 1 leaves gives 3.
    /// </summary>
    private static int LeafCountOf(ResultQuestionDto q) =>
        q.Children is { Count: > 0 } ? q.Children.Sum(LeafCountOf) : 1;

    private static void RenderReviewItem(StringBuilder sb, ResultQuestionDto q)
    {
        var hasKids = q.Children is { Count: > 0 };
        // A group's header shows a number range that spans its leaves: Number 5 with 3 leaves
        // gives "5-7". A single leaf, or a group with only one leaf, shows just the number.
        var span = hasKids ? LeafCountOf(q) : 1;
        var range = span > 1 ? $"{q.Number}-{q.Number + span - 1}" : q.Number.ToString();
        // Groups get no status class, so their score pill stays neutral. Leaves get ok, bad or
        // man, with the same correct-first priority as the grid.
        var scoreCls = hasKids ? "" : q.IsCorrect ? "ok" : q.Graded ? "bad" : "man";
        sb.Append("<div class=\"q\"><div class=\"qh\"><span class=\"qn\">" + Loc.T("common.question") + " ").Append(range).Append(":</span>");
        // The manual-grading pill marks only ungraded leaves, never groups.
        if (!hasKids && !q.Graded) sb.Append("<span class=\"pill man\">" + Loc.T("cli.manual_grading") + "</span>");
        sb.Append("<span class=\"result-qs-score ").Append(scoreCls).Append("\">")
          .Append(Inv(q.Score)).Append(" / ").Append(Inv(q.MaxScore)).Append(" " + Loc.T("common.pts") + "</span></div>");
        sb.Append("<div class=\"stem\">").Append(q.Html ?? "").Append("</div>");
        // Children render recursively inside .child divs nested in this .q, so each deeper level
        // is indented further. hasKids guarantees that Children is non-null below.
        if (hasKids)
        {
            foreach (var child in q.Children!)
            {
                sb.Append("<div class=\"child\">");
                RenderReviewItem(sb, child);
                sb.Append("</div>");
            }
        }
        else
        {
            // A leaf shows the candidate's answer encoded, or a muted localized blank marker when
            // the answer is empty or whitespace.
            sb.Append("<div class=\"ya\"><span class=\"k\">" + Loc.T("cli.your_answer") + "</span> ")
              .Append(string.IsNullOrWhiteSpace(q.YourAnswer) ? "<span class=\"muted\">" + Loc.T("cli.blank") + "</span>" : Enc(q.YourAnswer))
              .Append("</div>");
            // The correct-answer row appears only when the question carries a non-blank correct
            // answer.
            if (!string.IsNullOrWhiteSpace(q.CorrectAnswer))
                sb.Append("<div class=\"ca\"><span class=\"k\">" + Loc.T("cli.correct_answer") + "</span> ").Append(Enc(q.CorrectAnswer)).Append("</div>");
        }
        sb.Append("</div>");
    }

    /// <summary>
    /// Encoding helper used for the header, label and answer text. Null becomes an empty string, so
    /// callers need no null checks of their own.
    /// </summary>
    private static string Enc(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Prints up to two decimals with no trailing zeros in invariant culture: 8 gives "8", 7.5
    /// gives "7.5" and 1.0/3 gives "0.33".
    /// </summary>
    private static string Inv(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns inline SVG markup for a named icon. The .ico CSS sizes it to 1em and strokes it with
    /// currentColor, so each icon takes the text colour of its container. An unknown name yields an
    /// empty svg element instead of failing.
    /// </summary>
    private static string Icon(string name)
    {
        var p = name switch
        {
            "award" => "<circle cx=\"12\" cy=\"8\" r=\"5.5\"/><path d=\"M8.5 12.5 7 22l5-3 5 3-1.5-9.5\"/>",
            "check-square" => "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"3\"/><path d=\"m8 12 3 3 5-6\"/>",
            "skip" => "<path d=\"m5 5 7 7-7 7M13 5l7 7-7 7\"/>",
            "clock" => "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M12 7v5l3 2\"/>",
            "choice" => "<path d=\"M10 6h11M10 12h11M10 18h11\"/><path d=\"m3 6 1.5 1.5L7 5M3 12l1.5 1.5L7 11M3 18l1.5 1.5L7 17\"/>",
            "essay" => "<path d=\"M4 20h4L18 10l-4-4L4 16v4Z\"/><path d=\"m12 8 4 4\"/>",
            "total" => "<path d=\"m2 12 5 5L17 7\"/><path d=\"m10 17 2 2L22 9\"/>",
            "bar" => "<path d=\"M5 20v-8M11 20V5M17 20v-5M2 20h20\"/>",
            "list" => "<path d=\"M9 6h12M9 12h12M9 18h12\"/><circle cx=\"4.5\" cy=\"6\" r=\"1\"/><circle cx=\"4.5\" cy=\"12\" r=\"1\"/><circle cx=\"4.5\" cy=\"18\" r=\"1\"/>",
            "check-circle" => "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"m8 12 3 3 5-6\"/>",
            "x-circle" => "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"m9 9 6 6M15 9l-6 6\"/>",
            "minus-circle" => "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M8 12h8\"/>",
            _ => ""
        };
        // aria-hidden keeps the decorative icon out of the accessibility tree; the text next to it
        // carries the meaning.
        return "<svg class=\"ico\" viewBox=\"0 0 24 24\" aria-hidden=\"true\">" + p + "</svg>";
    }

    /// <summary>
    /// Writes the document start, the base tag from QuestionHtmlBuilder, all page CSS and, when
    /// baseUrl is set, the MathJax configuration. It ends with an open body that BuildResultPage
    /// later closes.
    /// </summary>
    private static void AppendResultHead(StringBuilder sb, double fontSize, string? baseUrl)
    {
        // fontSize sets the root font size, rounded to whole pixels (15.6 gives 16px), and every
        // rem size below scales from it.
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\">")
          .Append(QuestionHtmlBuilder.BaseTag(baseUrl))
          .Append("<style>")
          .Append("html,body{margin:0;padding:0;height:100%;background:#F4F6FA}")
          .Append("html{font-size:").Append(fontSize.ToString("0", CultureInfo.InvariantCulture)).Append("px}")
          .Append("body{font-family:'Segoe UI',Roboto,Arial,sans-serif;line-height:1.5;color:#1F2937;")
          .Append("overflow-y:auto;padding:16px 20px 28px;box-sizing:border-box}")
          .Append("img{max-width:100%;height:auto;vertical-align:middle}table{border-collapse:collapse}")
          .Append(".muted{color:#94a3b8}.text-success{color:#16a34a}.text-danger{color:#dc2626}.text-muted{color:#64748b}.fw-semibold{font-weight:600}.text-end{text-align:right}")
          .Append(".ico{width:1em;height:1em;stroke:currentColor;fill:none;stroke-width:2;stroke-linecap:round;stroke-linejoin:round;vertical-align:-.125em}")
          // page card
          .Append(".page{max-width:1100px;margin:0 auto;background:#fff;border-radius:16px;box-shadow:0 4px 24px rgba(0,0,0,.06);padding:32px 40px}")
          // header
          .Append(".result-header{text-align:center;margin-bottom:24px;padding-bottom:20px;border-bottom:1px solid #f0f0f0}")
          .Append(".result-subject{font-size:1.5rem;font-weight:700;color:#0f172a;margin-bottom:4px;line-height:1.25}")
          .Append(".result-title{font-size:1.05rem;color:#475569;font-weight:500}")
          .Append(".result-meta{font-size:.9rem;color:#64748b;margin-top:6px;display:flex;gap:18px;justify-content:center;flex-wrap:wrap}")
          // score hero
          .Append(".result-score-section{text-align:center;padding:8px 0 20px}")
          .Append(".result-score-modern{display:flex;flex-direction:column;align-items:center;gap:14px}")
          .Append(".result-score-ring{width:180px;height:180px;border-radius:50%;display:flex;align-items:center;justify-content:center;box-shadow:0 6px 22px rgba(15,23,42,.08)}")
          .Append(".result-score-ring-inner{width:140px;height:140px;border-radius:50%;background:#fff;display:flex;flex-direction:column;align-items:center;justify-content:center}")
          .Append(".result-score-ring-value{font-size:2.4rem;font-weight:800;color:#0f172a;line-height:1;letter-spacing:-.5px}")
          .Append(".result-score-ring-max{font-size:.85rem;color:#94a3b8;margin-top:6px}")
          .Append(".result-score-meta{display:inline-flex;align-items:center;gap:14px;padding:8px 18px;border-radius:999px;background:#f8fafc;border:1px solid #e2e8f0;flex-wrap:wrap;justify-content:center}")
          .Append(".result-score-meta-label{font-size:.78rem;text-transform:uppercase;letter-spacing:.5px;color:#64748b;font-weight:600}")
          .Append(".result-score-meta-percent{font-size:1rem;font-weight:700;color:#0f172a;line-height:1}")
          .Append(".result-score-meta-divider{width:1px;height:14px;background:#e2e8f0}")
          .Append(".result-score-badge{display:inline-flex;align-items:center;gap:6px;padding:5px 14px;border-radius:999px;font-size:.85rem;font-weight:600}")
          .Append(".result-score-badge.pass{background:#dcfce7;color:#15803d}.result-score-badge.fail{background:#fee2e2;color:#b91c1c}")
          .Append(".result-score-penalty{font-size:.82rem;color:#b45309;display:inline-flex;align-items:center;gap:4px}")
          // stats row (single)
          .Append(".result-stats-row{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:12px;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:14px 16px}")
          .Append(".result-stat-item{display:flex;align-items:center;gap:12px;padding:4px 8px;border-right:1px solid #e2e8f0}")
          .Append(".result-stat-item:last-child{border-right:none}")
          .Append(".result-stat-icon{width:38px;height:38px;border-radius:10px;display:inline-flex;align-items:center;justify-content:center;font-size:1.1rem;flex-shrink:0}")
          .Append(".result-stat-icon.raw{background:#dcfce7;color:#16a34a}.result-stat-icon.answered{background:#dbeafe;color:#2563eb}")
          .Append(".result-stat-icon.skipped{background:#fee2e2;color:#dc2626}.result-stat-icon.time{background:#fef3c7;color:#d97706}")
          .Append(".result-stat-body{min-width:0}")
          .Append(".result-stat-label{font-size:.72rem;text-transform:uppercase;letter-spacing:.4px;color:#64748b;font-weight:600;margin-bottom:2px}")
          .Append(".result-stat-value{font-size:1.05rem;color:#0f172a;line-height:1.2}")
          .Append(".result-stat-value strong{font-size:1.25rem;font-weight:700}.result-stat-value .muted{font-size:.9rem;font-weight:500}")
          // split cards
          .Append(".result-detail-grid{display:grid;grid-template-columns:repeat(3,1fr);gap:12px}")
          .Append(".result-detail-card{background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:14px 16px;display:flex;flex-direction:column;gap:10px}")
          .Append(".result-detail-card.highlight{background:linear-gradient(135deg,#eff6ff,#fff);border-color:#bfdbfe}")
          .Append(".result-detail-head{display:flex;align-items:center;gap:10px}")
          .Append(".result-detail-icon{width:32px;height:32px;border-radius:8px;display:inline-flex;align-items:center;justify-content:center;font-size:1rem}")
          .Append(".result-detail-icon.choice{background:#dbeafe;color:#2563eb}.result-detail-icon.essay{background:#fef3c7;color:#d97706}.result-detail-icon.total{background:#dcfce7;color:#16a34a}")
          .Append(".result-detail-title{font-size:.85rem;font-weight:600;color:#1e293b;text-transform:uppercase;letter-spacing:.4px}")
          .Append(".result-detail-rows{display:flex;flex-direction:column;gap:4px}")
          .Append(".result-detail-rows>div{display:flex;justify-content:space-between;align-items:baseline;gap:8px;font-size:.88rem}")
          .Append(".result-detail-rows .k{color:#64748b}.result-detail-rows .v{color:#0f172a}.result-detail-rows .v strong{font-size:1rem}")
          // score bar
          .Append(".rbar{display:flex;align-items:center;gap:8px}.rbar-track{flex:1;height:6px;background:#e2e8f0;border-radius:4px;overflow:hidden}")
          .Append(".rbar-fill{height:100%;border-radius:4px}.rbar-fill.ok{background:#16a34a}.rbar-fill.low{background:#dc2626}")
          .Append(".rbar>span{font-size:.78rem;font-weight:600;min-width:44px;text-align:right}")
          // part breakdown
          .Append(".result-breakdown-card{background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:18px 18px 8px;margin-top:12px}")
          .Append(".result-breakdown-title{font-size:.95rem;font-weight:600;color:#1e293b;padding-bottom:8px;border-bottom:1px solid #e2e8f0;margin-bottom:12px}")
          .Append(".result-breakdown-title .ico{color:#2563eb;margin-right:4px}")
          .Append(".tbl-wrap{overflow-x:auto}.result-breakdown-table{width:100%;border-collapse:collapse}")
          .Append(".result-breakdown-table th{font-size:.75rem;text-transform:uppercase;letter-spacing:.4px;color:#64748b;font-weight:600;text-align:left;padding:6px 8px;border-bottom:1px solid #e2e8f0;white-space:nowrap}")
          .Append(".result-breakdown-table th.w40{width:40px}.result-breakdown-table th.w120{width:140px}")
          .Append(".result-breakdown-table td{font-size:.88rem;vertical-align:middle;padding:8px;border-bottom:1px solid #f1f5f9}")
          .Append(".result-breakdown-table tr:last-child td{border-bottom:0}")
          // question grid
          .Append(".result-questions-grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(180px,1fr));gap:8px;margin-top:24px}")
          .Append(".result-question-item{display:flex;align-items:center;justify-content:space-between;padding:10px 14px;background:#f8f9fa;border-radius:8px;font-size:.85rem;border-left:3px solid transparent}")
          .Append(".result-question-item.correct{border-left-color:#28a745;background:rgba(40,167,69,.05)}")
          .Append(".result-question-item.incorrect{border-left-color:#dc3545;background:rgba(220,53,69,.05)}")
          .Append(".result-question-item.pending{border-left-color:#6c757d}")
          .Append(".result-question-number{color:#495057;font-weight:500;white-space:nowrap}")
          .Append(".result-question-answer{color:#6c757d;flex:1;text-align:center;margin:0 8px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}")
          .Append(".result-question-score{font-weight:600;min-width:36px;text-align:right}")
          .Append(".result-question-item.correct .result-question-score{color:#28a745}.result-question-item.incorrect .result-question-score{color:#dc3545}")
          // review
          .Append(".result-review-container{margin-top:20px}")
          .Append(".result-review-title{font-size:.95rem;font-weight:600;color:#1e293b;padding-bottom:8px;border-bottom:1px solid #e2e8f0;margin-bottom:12px}")
          .Append(".result-review-title .ico{color:#2563eb;margin-right:4px}")
          .Append(".result-question-block{border:1px solid #e9ecef;border-radius:8px;padding:16px;margin-bottom:12px;background:#fff}")
          .Append(".qh{display:flex;align-items:center;gap:10px;margin-bottom:8px;flex-wrap:wrap}")
          .Append(".qn{font-weight:600;color:#1565C0}")
          .Append(".pill{font-size:.75rem;padding:2px 10px;border-radius:999px}.pill.man{background:#FFF4E5;color:#B26A00}")
          .Append(".result-qs-score{margin-left:auto;font-weight:600;font-size:.9em;white-space:nowrap;padding:2px 8px;border-radius:4px;background:#f1f5f9;color:#475569}")
          .Append(".result-qs-score.ok{background:#d1e7dd;color:#146c43}.result-qs-score.bad{background:#f8d7da;color:#b02a37}.result-qs-score.man{background:#fff3cd;color:#997404}")
          .Append(".stem{font-weight:600;margin-bottom:6px}")
          .Append(".child{margin-top:10px;padding-left:12px;border-left:3px solid #E2E6ED}")
          .Append(".ya,.ca{margin-top:8px;padding:8px 12px;border-radius:0 6px 6px 0;font-size:.95em}")
          .Append(".ya{background:#f8fafc;border-left:3px solid #94a3b8}.ya .k{color:#64748b;font-weight:600}")
          .Append(".ca{background:#f0fdf4;border-left:3px solid #16a34a;color:#166534}.ca .k{font-weight:600}")
          .Append(".q td,.q th{border:1px solid #cbd2dc;padding:3px 6px}");
        // Below 768px the layout tightens: the split cards stack in one column and the ring
        // shrinks. The four stats become a 2x2 grid whose items swap their right border for a
        // bottom one, and nth-last-child(-n+2) removes that border again from the last two, which
        // form the bottom row.
        sb.Append("@media(max-width:768px){.page{padding:24px 20px}.result-subject{font-size:1.25rem}.result-detail-grid{grid-template-columns:1fr}")
          .Append(".result-score-ring{width:150px;height:150px}.result-score-ring-inner{width:116px;height:116px}.result-score-ring-value{font-size:2rem}")
          .Append(".result-stats-row{grid-template-columns:repeat(2,minmax(0,1fr))}")
          .Append(".result-stat-item{border-right:none;border-bottom:1px solid #e2e8f0;padding-bottom:10px}")
          .Append(".result-stat-item:nth-last-child(-n+2){border-bottom:none;padding-bottom:4px}}");
        sb.Append("</style>");
        // The config is set before the loader script at the end of the body runs, and that is when
        // MathJax reads window.MathJax. It lists the inline math delimiters, enables
        // processEscapes, and skips script, noscript, style and textarea content. Each quadrupled
        // backslash in the C# literal is emitted as two backslashes, which JavaScript reads as a
        // single one.
        if (!string.IsNullOrEmpty(baseUrl))
            sb.Append("<script>window.MathJax={tex:{inlineMath:[['$','$'],['\\\\(','\\\\)'],['$$','$$'],['@@[',']@@']],processEscapes:true},options:{skipHtmlTags:['script','noscript','style','textarea']}};</script>");
        sb.Append("</head><body>");
    }
}
