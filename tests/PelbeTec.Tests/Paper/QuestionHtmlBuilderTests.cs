/*
 * Checks the HTML page the question builder makes for a paper holding one question of each kind,
 * in its live exam form and its print form. MixedPaper builds view models numbered the way a paper
 * numbers them. The tests search the output for element ids, option texts, restored answer states,
 * styles and the script hooks the client calls.
 */
using PelbeTec.Paper;
using PelbeTec.Shared.Exam;
using Xunit;
using static PelbeTec.Tests.Paper.QuestionViewModelTests;

namespace PelbeTec.Tests.Paper;

public class QuestionHtmlBuilderTests
{
    static List<QuestionViewModel> MixedPaper()
    {
        // One question of each kind, including a paragraph with two children and a wired matching
        // question with two rows sharing options 901 and 902.
        var dtos = new[]
        {
            Q(1, QuestionType.SingleChoice, 0, null, 11, 12),
            Q(2, QuestionType.MultipleChoice, 0, null, 21, 22),
            Q(3, QuestionType.YesNo, 0, null, 31, 32),
            Q(4, QuestionType.MultipleChoice, QDisplay.Arrange, null, 41, 42),
            Q(5, QuestionType.FillBlank),
            Q(6, QuestionType.Other, QDisplay.EssayFile),
            Q(7, QuestionType.Other, QDisplay.EssayAudio),
            Q(8, QuestionType.Paragraph, 0, [Q(81, QuestionType.SingleChoice, 0, null, 811), Q(82, QuestionType.FillText)]),
            Q(9, QuestionType.Matching, QDisplay.MatchingWire, [Q(91, QuestionType.SingleChoice, 0, null, 901, 902), Q(92, QuestionType.SingleChoice, 0, null, 901, 902)]),
        };
        var no = 1;
        // Numbers start at 1, and each question takes as many numbers as it has leaves, so the
        // paragraph 8 uses two and the next question starts two later.
        return dtos.Select(d => { var q = QuestionViewModel.Create(no, d); no += q.LeafCount; return q; }).ToList();
    }

    [Fact]
    public void The_page_of_a_mixed_paper_holds_each_question_its_options_state_and_hooks()
    {
        var qs = MixedPaper();
        // Restores one single-choice pick, a fill answer holding "<" to check escaping, and one
        // matching row set to option 902.
        qs[0].Restore("12");
        qs[4].Restore("a < b");
        qs[8].Restore("{\"92\":\"902\"}");
        var html = QuestionHtmlBuilder.BuildMany(qs, 18, "http://127.0.0.1:5000", groupFrame: true, 1, "<p>Read this</p>");

        foreach (var id in new[] { 1, 2, 3, 4, 5, 6, 7, 8, 81, 82, 9, 91, 92 })
            Assert.Contains($"id=\"q{id}\"", html);
        foreach (var o in new[] { 11, 12, 21, 22, 31, 32, 41, 42, 811, 901, 902 })
            Assert.Contains($"<p>Option {o}</p>", html);
        Assert.Contains("value=\"12\" checked", html);
        Assert.Contains("value=\"a &lt; b\"", html);
        // Option 902, second in its list, shows as B and is marked selected for row 92.
        Assert.Contains("<option value=\"902\" selected>B</option>", html);
        Assert.Contains("<div class=\"grp frame\"><p>Read this</p></div>", html);
        // The base href is the server address with a slash added, so relative asset paths load
        // from it.
        Assert.Contains("<base href=\"http://127.0.0.1:5000/\">", html);
        Assert.Contains("src=\"/editor/mathjax/tex-mml-chtml.js\"", html);
        Assert.Contains(".q{font-size:18px}", html);
        Assert.Contains("openFolder:1", html);
        Assert.Contains("rec:'start'", html);
        Assert.Contains("VietnameseIME.setMode(1)", html);
        foreach (var hook in new[] { "window.__scrollToQ", "window.__setDraw", "window.VietnameseIME", "window.__post(" })
            Assert.Contains(hook, html);
    }

    [Fact]
    public void The_print_form_has_no_live_controls_and_puts_group_text_before_its_question()
    {
        var qs = MixedPaper();
        // Print form with no server address; the group text is keyed 3, and the asserts below
        // expect it just after q2 and before q3.
        var html = QuestionHtmlBuilder.BuildMany(qs, 16, null, print: true, baseFontSize: 0, groupHtml: new Dictionary<int, string> { [3] = "<p>Shared</p>" });
        Assert.Contains("<body class=\"print\">", html);
        // Print output is expected to have no flag buttons, text areas, move controls, base tag or
        // MathJax script.
        Assert.DoesNotContain("class=\"flag", html);
        Assert.DoesNotContain("<textarea", html);
        Assert.DoesNotContain("__move(", html);
        Assert.DoesNotContain("<base", html);
        Assert.DoesNotContain("mathjax", html);
        Assert.True(html.IndexOf("<p>Shared</p>") < html.IndexOf("id=\"q3\""));
        Assert.True(html.IndexOf("id=\"q2\"") < html.IndexOf("<p>Shared</p>"));
        // In print the given size 16 is set on the html element.
        Assert.Contains("html{font-size:16px}", html);
    }
}
