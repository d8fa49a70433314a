namespace PelbeTec.Shared.Exam;

/// <summary>
/// This is byte-backed with implicit values in declaration order, so add new members only at the
/// end.
/// </summary>
public enum QuestionType : byte
{
    YesNo,
    SingleChoice,
    MultipleChoices,
    FillText,
    Essay,
    Matching,
    Paragraph,
    Choices,
    AllTypes
}

public enum ScoreRoundingRule : byte { Digits, Round25, Round50 }

/// <summary>How the exam screen lays out questions on the student's display.</summary>
public enum ExamDisplayMode : byte
{
    /// <summary>
    /// Declaration order fixes the numbers; append new modes last.
    /// </summary>
    All,
    ByPart,
    ByQuestion,
    ByPartTimed,
    ByQuestionTimed
}

/// <summary>Student-facing result visibility mode.</summary>
public enum ViewScoreMode
{
    /// <summary>Student sees nothing about their score.</summary>
    No = 0,
    /// <summary>Show total score only; never per-question.</summary>
    Total = 1,
    /// <summary>Show per-question breakdown.</summary>
    Detail = 2,
    /// <summary>Show per-question breakdown plus the student's own chosen answers.</summary>
    DetailWithAnswers = 3
}
