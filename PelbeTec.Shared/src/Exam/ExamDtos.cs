/*
 * Records carry exam questions with their answer options, and each saved answer as text keyed by
 * question id.
 */
namespace PelbeTec.Shared.Exam;

public sealed record AnswerOptionDto(int Id, string Html, int DisplayIndex);

/// <summary>
/// Children defaults to null, so a question without sub-questions needs no list.
/// </summary>
public sealed record QuestionDto(
    int Id,
    QuestionType Type,
    string Html,
    double Score,
    int AllowedChoices,
    IReadOnlyList<AnswerOptionDto> Options,
    IReadOnlyList<QuestionDto>? Children = null,
    string? Code = null,
    int DisplayType = 0,
    int ChildCols = 0,
    string? Group = null);

public sealed record SavedAnswerDto(int QuestionId, string AnswersText);
