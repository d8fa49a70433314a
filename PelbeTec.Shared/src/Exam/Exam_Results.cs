/*
 * Immutable records that carry one exam candidate's result: a detail record with identity, score
 * totals, pass state, per-question entries and an optional score breakdown, plus a wrapper that
 * pairs that detail with an outcome flag and message.
 */
using System;
using System.Collections.Generic;

namespace PelbeTec.Shared.Exam
{
    /// <summary>
    /// The breakdown parameters at the end have defaults of zero or null, so callers can omit them.
    /// Record equality compares the two lists by reference, not by their contents.
    /// </summary>
    public sealed record ResultDetailDto(
        long CandidateId,
        string SubjectTitle,

        string FullName,
        string Code,
        string Sbd,

        // Điểm tổng (hiển thị / trạng thái đạt)
        double TotalScore,
        double MaxScore,
        double Percent,
        double PassScore,
        bool IsPassed,

        int AnsweredCount,
        int TotalCount,
        DateTime? FinishedUtc,

        int ViewScore,

        IReadOnlyList<ResultQuestionDto> Questions,

        // ===== Bổ sung (optional) để hiển thị “Điểm chi tiết” đúng như Client =====
        double RawScore        = 0,
        double RawMaxScore     = 0,
        int Penalty            = 0,
        double FinalScore      = 0,
        IReadOnlyList<PartScoreDto>? Parts = null,

        int ChoiceCount        = 0,
        int ChoiceTotal        = 0,
        double ChoiceScore     = 0,
        double ChoiceMaxScore  = 0,

        int EssayCount         = 0,
        int EssayTotal         = 0,
        double EssayScore      = 0,
        double EssayMaxScore   = 0,

        int DurationSec        = 0
    );

    /// <summary>
    /// Detail is nullable, so callers must check it before reading the result.
    /// </summary>
    public sealed record ResultDetailResult(
        bool Ok,
        string Message,
        ResultDetailDto? Detail
    );
}
