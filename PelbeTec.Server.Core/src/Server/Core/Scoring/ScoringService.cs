using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelbeTec.Server.Core.Content;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core.Scoring;

/// <summary>
/// Grades answers as the client stores them: a choice is the option id (several: ids joined by commas,
/// an ordering: ids in the chosen order), a true/false question a JSON map of statement id to "1"/"0",
/// a fill-in the typed text. Essays and uploads are not graded automatically.
/// </summary>
public static class ScoringService
{
    /// <summary>Raw points and their maximum over the leaves of the candidate's test.</summary>
    public static (double raw, double rawMax) GradeAll(CandidateRecord c, IReadOnlyDictionary<int, string> answers, ExamCatalog catalog)
    {
        double raw = 0, max = 0;
        void Walk(QuestionRecord q, string? partScore)
        {
            var kids = catalog.ChildrenOf(q.Id);
            if (kids.Count > 0) { foreach (var k in kids) Walk(k, partScore); return; }
            raw += Grade(q, answers.GetValueOrDefault(q.Id), partScore);
            max += q.Score;
        }
        foreach (var q in catalog.QuestionsFor(c)) Walk(q, catalog.PartScoreFor(c.TestId, q.Group));
        return (raw, max);
    }

    /// <summary>
    /// Points earned on one question. A true/false question earns by its count of right statements: on
    /// its part's stepped scale when the part score lists one (e.g. "0.1 0.25 0.5 1", the last step for
    /// all right), else in proportion. Every other type earns all or nothing.
    /// </summary>
    public static double Grade(QuestionRecord q, string? ans, string? partScore)
    {
        var (right, of) = Count(q, ans);
        if (of == 0 || right == 0) return 0;
        if (q.Type != QuestionType.YesNo) return right == of ? q.Score : 0;
        var steps = Steps(partScore);
        if (steps is null) return q.Score * right / of;
        var i = steps.Length - 1 - (of - right);
        return i < 0 ? 0 : q.Score * steps[i];
    }

    /// <summary>How many parts of the answer are right, out of how many; (0, 0) for ungraded questions.</summary>
    internal static (int Right, int Of) Count(QuestionRecord q, string? ans)
    {
        switch (q.Type)
        {
            case QuestionType.YesNo:
                var map = TrueFalseMap(ans);
                return (q.Answers.Count(a => map.TryGetValue(a.Id, out var v) && v == a.IsCorrected), q.Answers.Count);
            case QuestionType.SingleChoice or QuestionType.MultipleChoices or QuestionType.Choices:
                var given = Ids(ans);
                if (q.DisplayType == QDisplay.Arrange)
                    return (given.SequenceEqual(q.Answers.OrderBy(a => a.Id).Select(a => a.Id)) ? 1 : 0, 1);
                var correct = q.Answers.Where(a => a.IsCorrected).Select(a => a.Id).ToHashSet();
                return correct.Count == 0 ? (0, 0) : (correct.SetEquals(given) ? 1 : 0, 1);
            case QuestionType.FillText:
                if (q.Answers.Count == 0) return (0, 0);
                var text = Plain(ans);
                return (text.Length > 0 && q.Answers.Any(a => Plain(a.Html) == text) ? 1 : 0, 1);
            default:
                return (0, 0);
        }
    }

    internal static List<int> Ids(string? csv) =>
        (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .Select(s => int.TryParse(s, out var id) ? id : -1).ToList();

    internal static Dictionary<int, bool> TrueFalseMap(string? json)
    {
        var map = new Dictionary<int, bool>();
        if (string.IsNullOrWhiteSpace(json)) return map;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return map;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var v = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
                if (int.TryParse(p.Name, out var id) && v is "1" or "0") map[id] = v == "1";
            }
        }
        catch (JsonException) { }
        return map;
    }

    /// <summary>Text without tags and entities, whitespace collapsed, lower case.</summary>
    private static string Plain(string? html) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<.*?>", " ")), @"\s+", " ").Trim().ToLowerInvariant();

    private static double[]? Steps(string? partScore)
    {
        var parts = (partScore ?? "").Split([' ', ',', ';', '/'], StringSplitOptions.RemoveEmptyEntries);
        var steps = new double[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out steps[i])) return null;
        return steps.Length > 1 ? steps : null;
    }
}
