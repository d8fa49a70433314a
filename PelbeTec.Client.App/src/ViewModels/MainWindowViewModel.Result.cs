/*
 * Turns the server's result detail into the text, percentages and flags the result screen binds
 * to, and opens a past subject's result on request. A null ResultDetail means no score to show, so
 * the submitted card takes its place, with an answered count when a submission result exists.
 * Scores are formatted with the invariant culture and percentages are guarded against a zero or
 * missing maximum.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Client.App.ViewModels;

/// <summary>The result screen: the score the server shows (ResultDetail) or the "submitted" card.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Set by FinishExamAsync and cleared when a result is opened from the subject list;
    /// ShowScoreSummary needs it.
    /// </summary>
    private SubmitExamResult? _submitResult;

    [ObservableProperty] private bool _isMachineLocked;
    [ObservableProperty] private string _machineLockedMessage = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResultQuestions), nameof(HasScore), nameof(HasReviewQuestions), nameof(ShowSubmittedCard),
        nameof(ShowScoreSummary), nameof(ScoreSummaryText))]
    private ResultDetailDto? _resultDetail;

    public IReadOnlyList<ResultQuestionDto> ResultQuestions => ResultDetail?.Questions ?? [];
    public bool HasScore => ResultDetail is not null;
    /// <summary>The review page shows whenever the server lets the candidate see a result.</summary>
    public bool HasReviewQuestions => HasScore;
    public bool ShowSubmittedCard => !HasScore;
    public bool ShowScoreSummary => !HasScore && _submitResult is not null;
    /// <summary>
    /// Counts the questions of the paper just left, which EndExam does not clear.
    /// </summary>
    public string ScoreSummaryText => Loc.F("common.answered", Questions.Count(q => q.IsAnswered), Questions.Count);

    /// <summary>
    /// A suspended subject counts as done just like a finished one.
    /// </summary>
    private int FinishedCount => SubjectList.Subjects.Count(s => s.CandidateStatus is "Finished" or "Suspension");
    public string CompletedSubjectsSummary => Loc.F("cli.completed_subjects", FinishedCount, SubjectList.Subjects.Count);
    /// <summary>
    /// An empty subject list is never all completed.
    /// </summary>
    public bool AllSubjectsCompleted => SubjectList.Subjects.Count > 0 && FinishedCount == SubjectList.Subjects.Count;
    public bool HasRemainingSubjects => !AllSubjectsCompleted;

    public bool ShowChoiceEssaySplit => ResultDetail is { ChoiceTotal: > 0, EssayTotal: > 0 };
    public bool ShowPassFail => ResultDetail is { PassScore: > 0 };
    public bool ResultPassed => ResultDetail?.IsPassed == true;
    public bool HasResultPenalty => ResultDetail is { Penalty: > 0 };
    public string ResultPenaltyText => Loc.F("cli.penalty", ResultDetail?.Penalty ?? 0);
    /// <summary>The share of the maximum that the headline score (after any deduction) stands for.</summary>
    public double ResultRingPercent => Math.Clamp(Percent(ResultHeadlineScore, ResultDetail?.MaxScore), 0, 100);
    public double ResultHeadlineScore => ResultDetail?.FinalScore ?? 0;

    public string ChoiceAnsweredText => $"{ResultDetail?.ChoiceCount}/{ResultDetail?.ChoiceTotal}";
    public string ChoiceScoreText => Pair(ResultDetail?.ChoiceScore, ResultDetail?.ChoiceMaxScore);
    public double ChoicePercent => Percent(ResultDetail?.ChoiceScore, ResultDetail?.ChoiceMaxScore);
    public string EssayAnsweredText => $"{ResultDetail?.EssayCount}/{ResultDetail?.EssayTotal}";
    public string EssayScoreText => Pair(ResultDetail?.EssayScore, ResultDetail?.EssayMaxScore);
    public double EssayPercent => Percent(ResultDetail?.EssayScore, ResultDetail?.EssayMaxScore);
    public string TotalAnsweredText => $"{ResultDetail?.AnsweredCount}/{ResultDetail?.TotalCount}";
    public string TotalRawScoreText => Pair(ResultDetail?.RawScore, ResultDetail?.RawMaxScore);

    private static string Pair(double? earned, double? max)
        => $"{(earned ?? 0).ToString("0.##", CultureInfo.InvariantCulture)} / {(max ?? 0).ToString("0.##", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// A missing or zero maximum gives 0; 7.5 of 10 gives 75.
    /// </summary>
    private static double Percent(double? earned, double? max) => max > 0 ? 100 * (earned ?? 0) / max.Value : 0;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task ViewResult(SubjectListItemDto? item)
    {
        if (item is null) return;
        try
        {
            var r = await _hub.GetMyResultAsync(item.SubjectId);
            // A refusal or a null reply is shown on the subject list and the screen stays.
            if (r is not { Ok: true, Detail: { } d })
            {
                (SubjectList.HasError, SubjectList.StatusText) = (true, r?.Message ?? Loc.T("cli.connection_to_the_server_lost_retrying_3"));
                return;
            }
            (_submitResult, IsMachineLocked) = (null, false);
            ResultDetail = d;
            Screen = AppScreen.Result;
        }
        catch (Exception ex) { (SubjectList.HasError, SubjectList.StatusText) = (true, ex.Message); }
    }
}
