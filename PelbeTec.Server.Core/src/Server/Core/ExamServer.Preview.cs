using System.Globalization;
using System.Net;
using System.Text;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core;

/// <summary>A test as one printable HTML page, for the proctor's previews.</summary>
public sealed partial class ExamServer
{
    /// <summary>The page of a stored test (root or variant), pictures served by the exam server.</summary>
    public string TestDocumentHtml(int testId, bool showAnswers)
        => TestModel(testId) is { } test ? BuildTestPreviewHtml(test, ExamBaseUri, showAnswers, false, 0) : "";

    /// <summary>The page of a parsed or edited test, pictures served by the exam server.</summary>
    public string BuildEditPreviewHtml(ImportTest test, bool showAnswers, bool editable, int fontSize)
        => BuildTestPreviewHtml(test, ExamBaseUri, showAnswers, editable, fontSize);

    /// <summary>
    /// The test as one page: each part's shared text before its first question, questions numbered in order
    /// with their options (A, B, …) or statements (a, b, …), sub-questions under their parent and points.
    /// With <paramref name="showAnswers"/> the key is marked; with <paramref name="editable"/> a click on a
    /// question posts <c>{"action":"editpart","n":N}</c> (N its 1-based position). Relative picture paths
    /// resolve against <paramref name="baseUrl"/>; MathJax typesets the maths. A font size of 0 is the default.
    /// </summary>
    public static string BuildTestPreviewHtml(ImportTest test, string baseUrl, bool showAnswers, bool editable, int fontSize)
    {
        var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in test.Parts.OrderBy(p => p.DisplayIndex))
            if (!string.IsNullOrWhiteSpace(p.GroupKey) && !string.IsNullOrWhiteSpace(p.Html)) parts[p.GroupKey.Trim()] = p.Html;

        var sb = new StringBuilder(4096);
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        if (!string.IsNullOrEmpty(baseUrl)) sb.Append("<base href=\"").Append(WebUtility.HtmlEncode(baseUrl)).Append("\">");
        sb.Append("<style>body{font:").Append(fontSize > 0 ? fontSize : 16).Append("px/1.5 'Segoe UI',Arial,sans-serif;margin:16px;color:#1F2937}")
          .Append("img{max-width:100%}.part{background:#F3F4F6;padding:8px;margin:12px 0;border-radius:4px}")
          .Append(".q{padding:6px;margin:6px 0;border-radius:4px}.q .q{margin-left:20px}.n{font-weight:600}.pt{color:#6B7280}")
          .Append(".opt{margin-left:20px}.ok{color:#2E7D32;font-weight:600}.key{color:#2E7D32}")
          .Append(editable ? ".top{cursor:pointer}.top:hover{background:#EEF2FF}" : "")
          .Append("</style><script async src=\"editor/mathjax/tex-mml-chtml.js\"></script>");
        if (editable)
            sb.Append("<script>function post(m){var s=JSON.stringify(m);if(window.chrome&&chrome.webview)chrome.webview.postMessage(s);")
              .Append("else if(window.invokeCSharpAction)invokeCSharpAction(s);}</script>");
        sb.Append("</head><body>");

        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < test.Questions.Count; i++)
        {
            var q = test.Questions[i];
            var group = q.QuestionGroup?.Trim() ?? "";
            if (group.Length > 0 && shown.Add(group) && parts.TryGetValue(group, out var partHtml))
                sb.Append("<div class=\"part\">").Append(partHtml).Append("</div>");
            AppendQuestion(sb, q, (i + 1).ToString(), showAnswers, editable ? i + 1 : 0);
        }
        return sb.Append("</body></html>").ToString();
    }

    private static void AppendQuestion(StringBuilder sb, ImportQuestion q, string number, bool showAnswers, int editOrdinal)
    {
        sb.Append(editOrdinal > 0 ? $"<div class=\"q top\" onclick=\"post({{action:'editpart',n:{editOrdinal}}})\">" : "<div class=\"q\">")
          .Append("<span class=\"n\">").Append(number).Append(".</span> <span class=\"pt\">(")
          .Append(q.Score.ToString("0.##", CultureInfo.InvariantCulture)).Append(")</span> ").Append(q.HtmlContent);
        var type = (QuestionType)(byte)q.QuestionType;
        var answers = q.Answers.OrderBy(a => a.DisplayIndex).ToList();
        if (type == QuestionType.FillText)
        {
            if (showAnswers && answers.Count > 0)
                sb.Append("<div class=\"opt key\">→ ").Append(string.Join(" | ", answers.Select(a => a.HtmlContent))).Append("</div>");
        }
        else
            for (int k = 0; k < answers.Count; k++)
            {
                var a = answers[k];
                bool yesNo = type == QuestionType.YesNo;
                var label = yesNo ? (char)('a' + k) + ")" : (char)('A' + k) + ".";
                var mark = !showAnswers ? "" : yesNo ? (a.IsCorrected ? " ✔" : " ✘") : a.IsCorrected ? " ✔" : "";
                sb.Append("<div class=\"opt").Append(showAnswers && a.IsCorrected ? " ok" : "").Append("\">").Append(label).Append(' ')
                  .Append(a.HtmlContent).Append(mark).Append("</div>");
            }
        for (int c = 0; c < q.InverseParent.Count; c++)
            AppendQuestion(sb, q.InverseParent[c], $"{number}.{c + 1}", showAnswers, 0);
        sb.Append("</div>");
    }
}
