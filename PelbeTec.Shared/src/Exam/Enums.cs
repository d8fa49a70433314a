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
    AllTypes,

    // Other names the callers use for the same values (no new values).
    TrueFalse = YesNo, DUNGSAI = YesNo, Judgement = YesNo,
    PHANTUAN_OR = SingleChoice, IMAGE = SingleChoice, GraphicChoice = SingleChoice,
    MultipleChoice = MultipleChoices, PHANTUAN_MANY = MultipleChoices, MultiSelect = MultipleChoices,
    MultiChoiceMixed = MultipleChoices, Ordering = MultipleChoices,
    Fill = FillText, FILL = FillText, FillBlank = FillText, ShortAnswer = FillText,
    TUDUAN = Essay, Other = Essay,
    GHEPCAU = Matching, MatchSource = Matching, MatrixChoice = Matching,
    DOANVAN = Paragraph, Group = Paragraph, MatrixWithChildren = Paragraph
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
    ByQuestionTimed,

    // Names the server's catalog uses for the same values.
    FreeAcrossParts = All, Sequential = ByPart, AdoptFull = ByQuestion,
    PartTimed = ByPartTimed, StepAcross = ByQuestionTimed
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
