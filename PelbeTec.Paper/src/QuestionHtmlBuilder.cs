/*
 * Builds one HTML document string from question view models for the WebHost page. BuildMany writes
 * the head (embedded CSS, font sizes, optional base tag and MathJax) and any page group text. It
 * then writes each question through AppendQuestion, which recurses into paragraph children and
 * hands choice and matching layouts to AppendOptions and AppendMatching. The embedded script
 * follows all question markup. Every control carries its question id in its handler, so posted
 * answers come back keyed by id.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Paper;

/// <summary>
/// Turns the question view models into the page that WebHost shows. The page posts through
/// <c>window.__post</c> the messages ExamView reads: <c>{"q":id,"v":answersText}</c> (in the form
/// each view model's Restore takes), <c>{"q":id,"f":bool}</c>, <c>{"q":id,"openFolder":1}</c> and
/// <c>{"q":id,"rec":"start|stop|play"}</c>; it defines <c>__scrollToQ</c>, <c>__setDraw</c> and
/// <c>VietnameseIME.setMode</c> (Assets/paper.js).
/// </summary>
public static class QuestionHtmlBuilder
{
    /// <summary>
    /// Both assets are read once, when the class is first used. A missing resource makes that first
    /// use throw.
    /// </summary>
    static readonly string Css = ReadAsset("paper.css");
    static readonly string Script = ReadAsset("paper.js");

    /// <summary>The base tag that makes relative and root URLs resolve against the local server ("" for none).</summary>
    public static string BaseTag(string? baseUrl)
        => string.IsNullOrEmpty(baseUrl) ? "" : $"<base href=\"{Enc(baseUrl.TrimEnd('/') + "/")}\">";

    /// <param name="qs">The questions, in page order.</param>
    /// <param name="fontSize">Font size of the questions, in px.</param>
    /// <param name="baseUrl">Local server URL: page base and the source of MathJax; null for neither.</param>
    /// <param name="groupFrame">Shared group text sits in a framed box rather than plain.</param>
    /// <param name="imeMode">Vietnamese typing in text answers: 0 off, 1 TELEX, 2 VNI.</param>
    /// <param name="currentPageGroup">Shared text (HTML) of the page's group, shown above its questions.</param>
    /// <param name="print">The print form: no controls, blank lines for written answers.</param>
    /// <param name="baseFontSize">Font size of the page around the questions; 0 or less follows fontSize.</param>
    /// <param name="groupHtml">Shared text (HTML) shown before the question whose id is the key.</param>
    public static string BuildMany(IReadOnlyList<QuestionViewModel> qs, double fontSize, string? baseUrl,
        bool groupFrame = false, int imeMode = 0, string? currentPageGroup = null, bool print = false,
        double baseFontSize = 16, IReadOnlyDictionary<int, string>? groupHtml = null)
    {
        var sb = new StringBuilder(16384);
        // With the defaults and fontSize 20, the root is 16px and questions are 20px. A
        // baseFontSize of 0 makes both 20px.
        var rootSize = baseFontSize > 0 ? baseFontSize : fontSize;
        // These size rules come after the embedded CSS, so they win over equally specific html and
        // .q sizes in it.
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">").Append(BaseTag(baseUrl))
          .Append("<style>").Append(Css)
          .Append("html{font-size:").Append(Px(rootSize)).Append("}.q{font-size:").Append(Px(fontSize)).Append('}')
          .Append("</style>");
        // MathJax loads only with a base URL, because its script path is root-relative and
        // resolves through the base tag. The config is written first so it exists before the async
        // script runs. The C# "\\\\(" becomes "\\(" in JS, which is the string \( at run time.
        // Textareas are skipped so typed answers are not typeset.
        if (!string.IsNullOrEmpty(baseUrl))
            sb.Append("<script>window.MathJax={tex:{inlineMath:[['$','$'],['\\\\(','\\\\)']],processEscapes:true},options:{skipHtmlTags:['script','noscript','style','textarea','select']}};</script>")
              .Append("<script src=\"/editor/mathjax/tex-mml-chtml.js\" id=\"MathJax-script\" async></script>");
        sb.Append("</head><body").Append(print ? " class=\"print\"" : "").Append('>');

        // The page group box and per-question group boxes share this class, with frame added when
        // groupFrame is set.
        var frame = groupFrame ? "grp frame" : "grp";
        // Group text is inserted unencoded because it is HTML. Blank or whitespace-only text
        // writes no box.
        if (!string.IsNullOrWhiteSpace(currentPageGroup))
            sb.Append("<div class=\"").Append(frame).Append("\">").Append(currentPageGroup).Append("</div>");
        foreach (var q in qs)
        {
            // A question with no entry, or a blank one, gets no box before it.
            if (groupHtml != null && groupHtml.TryGetValue(q.Id, out var g) && !string.IsNullOrWhiteSpace(g))
                sb.Append("<div class=\"").Append(frame).Append("\">").Append(g).Append("</div>");
            // top: true gives page-level questions a flag button; their children are written with
            // top: false.
            AppendQuestion(sb, q, print, top: true);
        }

        // Placed after the markup, so the question elements already exist when the script runs.
        sb.Append("<script>").Append(Script).Append("</script>");
        // Skipped in print form, where text answers are blank lines, not inputs. VietnameseIME
        // comes from the script just above.
        if (!print)
            sb.Append("<script>VietnameseIME.setMode(").Append(imeMode).Append(");</script>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one question's container, header and stem, then its answer controls chosen by view
    /// model type. The id appears as the element id ("q12") and as data-q, so the script can find
    /// the question.
    /// </summary>
    static void AppendQuestion(StringBuilder sb, QuestionViewModel q, bool print, bool top)
    {
        // The label is encoded, but the stem Html below is inserted raw.
        sb.Append("<div class=\"q").Append(q.IsCurrent ? " cur" : "").Append(q.IsLocked ? " locked" : "")
          .Append("\" id=\"q").Append(q.Id).Append("\" data-q=\"").Append(q.Id).Append("\">")
          .Append("<div class=\"qh\"><span class=\"qn\">").Append(Enc(q.DisplayLabel)).Append("</span>");
        if (top && !print)
            sb.Append("<button type=\"button\" class=\"flag").Append(q.IsFlagged ? " on" : "")
              .Append("\" onclick=\"__flag(this,").Append(q.Id).Append(")\">&#9873;</button>");
        sb.Append("</div><div class=\"stem\">").Append(q.Html).Append("</div>");
        // dis is either "" or " disabled" with a leading space, so it can be appended straight
        // into a tag. A locked question and the print form both disable the controls written with
        // it.
        var dis = q.IsLocked || print ? " disabled" : "";
        // Matching must be tested before the general paragraph case because both match
        // ParagraphQuestionViewModel. A type that matches no case writes only its header and stem.
        switch (q)
        {
            case ParagraphQuestionViewModel p when p.Type == QuestionType.Matching:
                AppendMatching(sb, p, dis);
                break;
            case ParagraphQuestionViewModel p:
                // ChildCols 2 gives grid-template-columns:repeat(2,1fr); 1 or less adds no style.
                sb.Append("<div class=\"children\"").Append(p.ChildCols > 1 ? $" style=\"grid-template-columns:repeat({p.ChildCols},1fr)\"" : "").Append('>');
                // Children keep their own ids but get no flag button.
                foreach (var c in p.Children) AppendQuestion(sb, c, print, top: false);
                sb.Append("</div>");
                break;
            case SingleChoiceQuestionViewModel s:
                AppendOptions(sb, q, s.Options, o => o == s.Selected, "radio", dis);
                break;
            case MultipleChoiceQuestionViewModel m:
                AppendOptions(sb, q, m.Options, o => o.IsChecked, "checkbox", dis);
                break;
            case YesNoQuestionViewModel y:
                // The empty first header cell sits above the statement column.
                sb.Append("<table class=\"yn\"><tr><th></th><th>&#10003;</th><th>&#10007;</th></tr>");
                foreach (var s in y.Statements)
                {
                    sb.Append("<tr><td>").Append(s.Html).Append("</td>");
                    // Each statement gets a yes ("1") and a no ("0") radio in one group named by
                    // the statement id. A null Value leaves both unchecked.
                    foreach (var (val, on) in new[] { ("1", s.Value == true), ("0", s.Value == false) })
                        sb.Append("<td><input type=\"radio\" name=\"yn").Append(s.Id).Append("\" data-s=\"").Append(s.Id)
                          .Append("\" value=\"").Append(val).Append('"').Append(on ? " checked" : "").Append(dis)
                          .Append(" onchange=\"__yesNo(").Append(q.Id).Append(")\"></td>");
                    sb.Append("</tr>");
                }
                sb.Append("</table>");
                break;
            case ArrangeQuestionViewModel a:
                // Order is a comma list of option ids, for example "3, 1,2" becomes ["3","1","2"]
                // after trimming.
                var order = a.Order.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Options sort by their position in that list. Ids not listed get int.MaxValue
                // and, because OrderBy is stable, stay in their original order at the end. With
                // order "3,1" and options 1,2,3, the result is 3,1,2.
                var items = a.Options.OrderBy(o => Array.IndexOf(order, o.Id.ToString()) is var i && i < 0 ? int.MaxValue : i);
                sb.Append("<ol class=\"arr\">");
                foreach (var o in items)
                {
                    sb.Append("<li data-o=\"").Append(o.Id).Append("\"><div class=\"oh\">").Append(o.Html).Append("</div>");
                    // When disabled, the move buttons are left out entirely rather than disabled.
                    if (dis == "")
                        sb.Append("<button type=\"button\" onclick=\"__move(this,-1,").Append(q.Id).Append(")\">&#9650;</button>")
                          .Append("<button type=\"button\" onclick=\"__move(this,1,").Append(q.Id).Append(")\">&#9660;</button>");
                    sb.Append("</li>");
                }
                sb.Append("</ol>");
                break;
            case FillTextQuestionViewModel f:
                // In print, FillText gets short lines and every other type here gets "lines long".
                // On screen, FillText is a one-line input and anything else is a six-row textarea,
                // both with encoded text.
                if (print)
                    sb.Append("<div class=\"lines").Append(f.Type == QuestionType.FillText ? "" : " long").Append("\"></div>");
                else if (f.Type == QuestionType.FillText)
                    sb.Append("<input type=\"text\" class=\"txt\" value=\"").Append(Enc(f.Text)).Append('"').Append(dis)
                      .Append(" oninput=\"__text(this,").Append(q.Id).Append(")\">");
                else
                    sb.Append("<textarea class=\"txt\" rows=\"6\"").Append(dis).Append(" oninput=\"__text(this,").Append(q.Id).Append(")\">")
                      .Append(Enc(f.Text)).Append("</textarea>");
                break;
            case AudioRecordingQuestionViewModel r:
                sb.Append("<div class=\"files\">");
                // Each button posts {q:id,rec:'start'}, 'stop' or 'play'. The tick reflects
                // HasFiles when the page was built.
                foreach (var (act, sign) in new[] { ("start", "&#9679;"), ("stop", "&#9632;"), ("play", "&#9654;") })
                    sb.Append("<button type=\"button\" class=\"rec-").Append(act).Append('"').Append(dis)
                      .Append(" onclick=\"__post({q:").Append(q.Id).Append(",rec:'").Append(act).Append("'})\">").Append(sign).Append("</button>");
                sb.Append(r.HasFiles ? "<span class=\"ok\">&#10003;</span>" : "").Append("</div>");
                break;
            case FileSubmissionQuestionViewModel fs:
                // The folder button posts {q:id,openFolder:1}.
                sb.Append("<div class=\"files\"><button type=\"button\"").Append(dis).Append(" onclick=\"__post({q:").Append(q.Id)
                  .Append(",openFolder:1})\"><svg viewBox=\"0 0 24 24\" width=\"1.2em\" height=\"1.2em\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M3 6h6l2 2h10v10H3z\"/></svg></button>").Append(fs.HasFiles ? "<span class=\"ok\">&#10003;</span>" : "").Append("</div>");
                break;
        }
        // Closes the question div opened at the top of this method.
        sb.Append("</div>");
    }

    /// <summary>Options lettered A, B, C…; ChildCols above 1 lays them out in that many columns.</summary>
    static void AppendOptions(StringBuilder sb, QuestionViewModel q, IEnumerable<OptionViewModel> options,
        Func<OptionViewModel, bool> isOn, string kind, string dis)
    {
        // The lr class comes from QDisplay for this type and display. ChildCols above 1 sets the
        // column count.
        sb.Append("<div class=\"opts").Append(QDisplay.IsChoiceLeftRight(q.Type, q.DisplayType) ? " lr" : "").Append('"')
          .Append(q.ChildCols > 1 ? $" style=\"grid-template-columns:repeat({q.ChildCols},1fr)\"" : "").Append('>');
        // Counts options for lettering, so the first option is A.
        var n = 0;
        foreach (var o in options)
        {
            // All options share the name o{id}, so radios form one group. The value is the option
            // id, not the letter.
            sb.Append("<label class=\"opt\"><input type=\"").Append(kind).Append("\" name=\"o").Append(q.Id)
              .Append("\" value=\"").Append(o.Id).Append('"').Append(isOn(o) ? " checked" : "").Append(dis)
              .Append(" onchange=\"__choice(this,").Append(q.Id).Append(")\"><span class=\"ol\">").Append(Letter(n++))
              .Append("</span><div class=\"oh\">").Append(o.Html).Append("</div></label>");
        }
        sb.Append("</div>");
    }

    /// <summary>Matching: the shared choices lettered once, then each child with a letter picker.</summary>
    static void AppendMatching(StringBuilder sb, ParagraphQuestionViewModel p, string dis)
    {
        // Letters come from the first single-choice child's options. With no such child, the
        // choice list is empty.
        var choices = p.Children.OfType<SingleChoiceQuestionViewModel>().FirstOrDefault()?.Options ?? [];
        sb.Append("<div class=\"mchoices\">");
        for (var i = 0; i < choices.Count; i++)
            sb.Append("<div class=\"opt\"><span class=\"ol\">").Append(Letter(i)).Append("</span><div class=\"oh\">").Append(choices[i].Html).Append("</div></div>");
        sb.Append("</div><table class=\"match\">");
        foreach (var c in p.Children.OfType<SingleChoiceQuestionViewModel>())
        {
            // Each row takes the child's id, so it can be found like a question. The select posts
            // {q:childId,v:optionId}, where +this.value makes it a number and the blank option
            // posts v:0.
            sb.Append("<tr id=\"q").Append(c.Id).Append("\"><td class=\"qn\">").Append(Enc(c.DisplayLabel)).Append("</td><td>").Append(c.Html)
              .Append("</td><td><select").Append(dis).Append(" onchange=\"__post({q:").Append(c.Id).Append(",v:+this.value})\"><option value=\"\"></option>");
            // Each child's own options are lettered by index, so a letter matches the shared list
            // only where the order is the same.
            for (var i = 0; i < c.Options.Count; i++)
                sb.Append("<option value=\"").Append(c.Options[i].Id).Append('"').Append(c.Options[i] == c.Selected ? " selected" : "")
                  .Append('>').Append(Letter(i)).Append("</option>");
            sb.Append("</select></td></tr>");
        }
        sb.Append("</table>");
    }

    /// <summary>
    /// Letter(0) is "A" and Letter(25) is "Z". From 26 on it gives the 1-based number, so
    /// Letter(26) is "27".
    /// </summary>
    static string Letter(int i) => i < 26 ? ((char)('A' + i)).ToString() : (i + 1).ToString();

    /// <summary>
    /// The invariant culture keeps a decimal point: 14.5 gives "14.5px", 16 gives "16px" and 13.333
    /// gives "13.33px".
    /// </summary>
    static string Px(double v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "px";

    /// <summary>
    /// Null becomes empty. It is used for labels, text values and the base URL, not for stems or
    /// option HTML.
    /// </summary>
    static string Enc(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Resources are looked up as "PelbeTec.Paper." plus the file name, for example
    /// "PelbeTec.Paper.paper.css".
    /// </summary>
    static string ReadAsset(string name)
    {
        using var stream = typeof(QuestionHtmlBuilder).Assembly.GetManifestResourceStream("PelbeTec.Paper." + name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
