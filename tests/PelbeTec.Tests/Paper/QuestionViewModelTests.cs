/*
 * Checks how QuestionViewModel.Create picks a view model by question type and display kind. It
 * also checks that each model restores a saved answer, reports it through AnswerChanged in
 * normalized form, and says whether it counts as answered. The Q helper, shared with the HTML
 * builder tests, makes a DTO with fixed text, a C-prefixed code and options whose display order is
 * their list position. The paragraph test shows nesting: numbering from the parent's number, each
 * child's answer forwarded under the child's id, and the lock passed down.
 */
using PelbeTec.Paper;
using PelbeTec.Shared.Exam;
using Xunit;

namespace PelbeTec.Tests.Paper;

public class QuestionViewModelTests
{
    internal static QuestionDto Q(int id, QuestionType type, int displayType = 0, IReadOnlyList<QuestionDto>? children = null, params int[] options)
        => new(id, type, $"<p>Question {id}</p>", 1, 1,
            options.Select((o, i) => new AnswerOptionDto(o, $"<p>Option {o}</p>", i)).ToList(), children, $"C{id}", displayType);

    /// <summary>
    /// Each row gives the restored text and the form expected back; for example "21, 23" comes back
    /// as "21,23", and the numeric 0 as the string "0".
    /// </summary>
    public static TheoryData<QuestionDto, Type, string, string?> Answers => new()
    {
        { Q(1, QuestionType.SingleChoice, 0, null, 11, 12), typeof(SingleChoiceQuestionViewModel), "12", "12" },
        { Q(2, QuestionType.MultipleChoice, 0, null, 21, 22, 23), typeof(MultipleChoiceQuestionViewModel), "21, 23", "21,23" },
        { Q(3, QuestionType.YesNo, 0, null, 31, 32), typeof(YesNoQuestionViewModel), "{\"31\":\"1\",\"32\":0}", "{\"31\":\"1\",\"32\":\"0\"}" },
        { Q(4, QuestionType.MultipleChoice, QDisplay.Arrange, null, 41, 42), typeof(ArrangeQuestionViewModel), "42,41", "42,41" },
        { Q(5, QuestionType.FillBlank), typeof(FillTextQuestionViewModel), "x = 2", "x = 2" },
    };

    [Theory]
    [MemberData(nameof(Answers))]
    public void Each_type_restores_an_answer_and_reports_it(QuestionDto dto, Type kind, string restore, string? reported)
    {
        var q = QuestionViewModel.Create(1, dto);
        Assert.IsType(kind, q);
        (int Id, string? Text)? last = null;
        // Keeps only the latest report, which Restore should raise once with the question's id.
        q.AnswerChanged += (id, text) => last = (id, text);
        Assert.False(q.IsAnswered);
        q.Restore(restore);
        Assert.True(q.IsAnswered);
        Assert.Equal((dto.Id, reported), last);
    }

    [Fact]
    public void Files_and_recordings_count_as_answered_only_with_a_positive_count()
    {
        var file = Assert.IsType<FileSubmissionQuestionViewModel>(QuestionViewModel.Create(1, Q(6, QuestionType.Other, QDisplay.EssayFile)));
        Assert.IsType<AudioRecordingQuestionViewModel>(QuestionViewModel.Create(1, Q(7, QuestionType.Other, QDisplay.EssayAudio)));
        // A count of 2 counts as answered, and 0.5 afterwards is expected not to count.
        file.Restore("{\"count\":2}");
        Assert.True(file.IsAnswered);
        file.Restore("{\"count\":0.5}");
        Assert.False(file.IsAnswered);
    }

    [Fact]
    public void A_paragraph_numbers_its_children_passes_their_answers_on_and_mirrors_its_state()
    {
        var inner = Q(20, QuestionType.Paragraph, 0, [Q(21, QuestionType.SingleChoice, 0, null, 211, 212), Q(22, QuestionType.FillText)]);
        var p = Assert.IsType<ParagraphQuestionViewModel>(QuestionViewModel.Create(4, Q(10, QuestionType.Paragraph, 0,
            [Q(11, QuestionType.YesNo, 0, null, 111), inner])));
        // Leaves are 11, 21 and 22, so three numbers from 4: the label reads 4-6.
        Assert.Equal(3, p.LeafCount);
        Assert.Equal("4-6", p.DisplayLabel);
        // The inner paragraph starts at 5, the number after question 11.
        Assert.Equal([4, 5], p.Children.Select(c => c.Number));
        Assert.Equal([5, 6], ((ParagraphQuestionViewModel)p.Children[1]).Children.Select(c => c.Number));

        var reported = new List<(int, string?)>();
        p.AnswerChanged += (id, text) => reported.Add((id, text));
        // Answers are keyed by child id, with the inner paragraph's answers nested under its own
        // id 20.
        p.Restore("{\"11\":{\"111\":\"0\"},\"20\":{\"21\":\"212\"}}");
        Assert.Contains((11, (string?)"{\"111\":\"0\"}"), reported);
        Assert.Contains((21, (string?)"212"), reported);
        Assert.False(p.IsAnswered);   // 22 is still empty
        ((FillTextQuestionViewModel)((ParagraphQuestionViewModel)p.Children[1]).Children[1]).Text = "done";
        // Typing in a nested child is reported up through both paragraphs under the child's id.
        Assert.Contains((22, (string?)"done"), reported);
        Assert.True(p.IsAnswered);

        // The lock reaches a grandchild through the inner paragraph.
        p.IsLocked = true;
        Assert.True(((ParagraphQuestionViewModel)p.Children[1]).Children[0].IsLocked);
    }
}
