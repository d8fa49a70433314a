using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Paper;

/// <summary>
/// A question with children (a passage, a matching question): it holds no answer of its own; each
/// child answers under its own id and its answers are passed on through AnswerChanged.
/// </summary>
public sealed class ParagraphQuestionViewModel : QuestionViewModel
{
    /// <summary>The child questions, numbered on from this question's number.</summary>
    public IReadOnlyList<QuestionViewModel> Children { get; }

    public override int LeafCount => Children.Sum(c => c.LeafCount);

    /// <summary>Answered once every child is.</summary>
    public override bool IsAnswered => Children.Count > 0 && Children.All(c => c.IsAnswered);

    public ParagraphQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        var children = new List<QuestionViewModel>();
        var no = number;
        foreach (var dto in q.Children ?? [])
        {
            var child = QuestionViewModel.Create(no, dto);
            no += child.LeafCount;
            child.AnswerChanged += (id, text) =>
            {
                RaiseAnswer(id, text);
                OnPropertyChanged(nameof(IsAnswered));
            };
            children.Add(child);
        }
        Children = children;
    }

    protected override void MirrorStateToChildren()
    {
        foreach (var c in Children)
        {
            c.IsCurrent = IsCurrent;
            c.IsLocked = IsLocked;
        }
    }

    /// <summary>
    /// Takes a JSON object of child id to that child's answersText (a string, or raw JSON for a
    /// nested object) and restores each child; a child missing from it gets null.
    /// </summary>
    public override void Restore(string? answersText)
    {
        var map = new Dictionary<int, string?>();
        try
        {
            if (!string.IsNullOrWhiteSpace(answersText))
            {
                using var doc = JsonDocument.Parse(answersText);
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (int.TryParse(p.Name, out var id))
                        map[id] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
            }
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
        foreach (var c in Children)
            c.Restore(map.GetValueOrDefault(c.Id));
    }
}
