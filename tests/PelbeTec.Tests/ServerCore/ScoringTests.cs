/*
 * Grades answers the way the scoring services do: a whole paper from the seeded exam, then single
 * questions built by Q, then the subject-level formula with rounding and penalty, and finally
 * classical test statistics on a small matrix whose expected values can be worked by hand.
 */
using PelbeTec.Server.Core.Analysis;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared.Exam;
using PelbeTec.Shared.Time;
using Xunit;

namespace PelbeTec.Tests.ServerCore;

public class ScoringTests
{
    private static QuestionRecord Q(QuestionType type, double score, int displayType = 0, params (int Id, bool Correct)[] answers)
    {
        var q = new QuestionRecord { Id = 100, Type = type, Score = score, DisplayType = displayType };
        // DisplayIndex runs backwards, so the first answer is shown last and display order differs
        // from id order, which the ordering case relies on.
        for (int i = 0; i < answers.Length; i++)
            q.Answers.Add(new AnswerRecord { Id = answers[i].Id, DisplayIndex = answers.Length - i, IsCorrected = answers[i].Correct, Html = $"<b>{answers[i].Id}</b>" });
        return q;
    }

    [Fact]
    public async Task A_paper_is_graded_over_every_question_type_of_the_seeded_test()
    {
        using var repo = await ExamRepositoryTests.SeededAsync();
        var cat = await repo.LoadCatalogAsync();
        var c = cat.CandidatesById[1];
        var answers = new Dictionary<int, string>
        {
            [1] = """{"1":"1","2":"0"}""",   // true/false: both statements right
            [2] = "3",                       // single choice, right
            [3] = "8,6",                     // multiple choice, the exact set in any order
            [4] = "  Mười   LĂM ",           // fill-in, case and spacing ignored
            [5] = "13",                      // wrong option
        };

        // Every question but the wrong option on question 5 scores, giving 5 raw points out of 6.
        Assert.Equal((5d, 6d), ScoringService.GradeAll(c, answers, cat));
        // Picking only one of the two correct options scores nothing: multiple choice needs the
        // exact set.
        Assert.Equal(0, ScoringService.GradeAll(c, new Dictionary<int, string> { [3] = "6" }, cat).raw);
        Assert.True(CheckerService.Correct(cat.Questions[3], "6,8"));
        Assert.False(CheckerService.Correct(cat.Questions[3], "6"));
    }

    [Fact]
    public void True_false_steps_ordering_essay_and_penalty_follow_their_rules()
    {
        var tf = Q(QuestionType.YesNo, 1, 0, (1, true), (2, false), (3, true), (4, true));
        var threeRight = """{"1":"1","2":"0","3":"1","4":"0"}""";
        // Statements 1 to 3 match and 4 does not: three right picks the third step, 0.5, while a
        // lone step of 1 gives three quarters of the score.
        Assert.Equal(0.5, ScoringService.Grade(tf, threeRight, "0.1 0.25 0.5 1"), 9);
        Assert.Equal(0.75, ScoringService.Grade(tf, threeRight, "1"), 9);
        Assert.Equal(0, ScoringService.Grade(tf, """{"1":"0"}""", "0.1 0.25 0.5 1"));

        // An ordering is right in the order the options were written (by id), whatever their display order.
        var order = Q(QuestionType.MultipleChoices, 2, QDisplay.Arrange, (7, true), (8, true), (9, true));
        // The displayed order is 9,8,7 because of the reversed DisplayIndex, yet only the id order
        // 7,8,9 earns the score.
        Assert.Equal(2, ScoringService.Grade(order, "7,8,9", null));
        Assert.Equal(0, ScoringService.Grade(order, "9,8,7", null));
        Assert.Equal(0, ScoringService.Grade(Q(QuestionType.Essay, 3, 0, (1, true)), "an essay", null));

        var subject = new SubjectRecord { Id = 1, Title = "T", Status = "Testing", Time = new SubjectTimeInfo(TimeMode.Flexible, 60),
                                          MaxScore = 10, RoundRule = (int)ScoreRoundingRule.Round50 };
        // 7.3 of 10 rounds to the nearest half, 7.5, while the percentage 73 comes from the raw
        // 7.3.
        Assert.Equal((7.5, true, 73), ScoreFormula.Evaluate(7.3, 10, subject) is var (s, p, pc) ? (s, p, Math.Round(pc)) : default);
        // A 25 percent penalty takes 8 to 6; 150 percent would go below zero and stops at 0.
        Assert.Equal(6, ScoreFormula.ApplyPenalty(8, 25, subject));
        Assert.Equal(0, ScoreFormula.ApplyPenalty(8, 150, subject));
    }

    [Fact]
    public void Ctt_statistics_of_a_small_answer_matrix()
    {
        // Rows are candidates, columns items; totals 3,2,1,0 give mean 1.5 and sample variance
        // 5/3. Item variances 0.25, 1/3 and 0.25 sum to 5/6, so alpha = 3/2 × (1 − (5/6)/(5/3)) =
        // 0.75; without the first item alpha = 2 × (1 − (7/12)/(11/12)) = 8/11.
        double[][] rows = [[1, 1, 1], [1, 1, 0], [1, 0, 0], [0, 0, 0]];
        var rel = CttStatistics.Reliability(rows, 3);

        Assert.Equal(0.75, rel.Alpha!.Value, 9);
        Assert.Equal(1.5, rel.TotalMean, 9);
        Assert.Equal(Math.Sqrt(5.0 / 3), rel.TotalSd, 9);
        Assert.Equal(8.0 / 11, rel.AlphaIfDeleted[0]!.Value, 9);
        // First item against the totals: cross-product sum 1.5 over √(0.75 × 5) gives about
        // 0.7746.
        Assert.Equal(0.7746, CttStatistics.Pearson([1, 1, 1, 0], [3, 2, 1, 0])!.Value, 4);
        // t = 0.5·√8/√0.75 ≈ 1.633 with n − 2 = 8 degrees of freedom; 0.0706 is the one-sided
        // tail.
        var (t, p) = CttStatistics.CorrelationTTest(0.5, 10)!.Value;
        Assert.Equal(1.633, t, 3);
        Assert.Equal(0.07056, p, 4);
        Assert.Equal((DifficultyBand.Easy, DiscriminationBand.VeryGood, ItemQuality.Good),
            (CttStatistics.Difficulty(0.75), CttStatistics.Discrimination(0.77), CttStatistics.Quality(0.75, 0.25)));
    }
}
