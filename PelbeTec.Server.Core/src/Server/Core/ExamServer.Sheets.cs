using PelbeTec.Server.Core.Scoring;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core;

public sealed partial class ExamServer
{
    /// <summary>
    /// A candidate's answer sheet: who, where and which test, each leaf question's answer and points as the
    /// grading counts them, the score (and the score after any penalty) on the subject's scale.
    /// Null when the candidate is unknown.
    /// </summary>
    public AnswerSheetDto? AnswerSheet(long candidateId)
    {
        var cat = _catalog;
        if (cat is null || !cat.CandidatesById.TryGetValue(candidateId, out var c) || cat.SubjectFor(c) is not { } s) return null;
        var walk = new SheetWalk { answers = AnswersForView(State, _repo, c.Id), rows = new() };
        foreach (var q in cat.QuestionsFor(c)) SheetNode(q, cat.PartScoreFor(c.TestId, q.Group)!, ref walk);

        var room = c.RoomId is int rid ? cat.Rooms.GetValueOrDefault(rid) : null;
        var slot = c.SlotId is int sid ? cat.Slots.GetValueOrDefault(sid) : null;
        var student = c.StudentId is int stid ? cat.Students.GetValueOrDefault(stid) : null;
        return new AnswerSheetDto(c.Id, c.Sbd, c.FullName, c.StudentCode, student?.Birthday, s.Title, room?.Name, slot?.Name,
            SeatFormat.Display(c.SeatNo, room?.Cols ?? 0), cat.TestNames.GetValueOrDefault(c.TestId) ?? "",
            cat.TestCodes.GetValueOrDefault(c.TestId) ?? "", c.Status, c.Score,
            ScoreFormula.ApplyPenalty(c.Score, c.Penalty, s),
            s.MaxScore > 0 ? s.MaxScore : walk.max, walk.answered, walk.leafCount,
            ScoreRounding.DisplayDigits(s.RoundRule, s.RoundDigit), c.Penalty, c.FinishedUtc, walk.rows);
    }

    /// <summary>
    /// The essays a subject's candidates wrote in the paper's editor (file questions aside), blank ones left
    /// out: the candidate, the question's number on the paper and the text.
    /// </summary>
    public IReadOnlyList<(long CandidateId, int No, string Text)> EssayAnswers(int subjectId)
    {
        var cat = _catalog;
        if (cat is null) return [];
        var result = new List<(long, int, string)>();
        foreach (var c in cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId).OrderBy(c => c.Id))
        {
            var leaves = cat.EssayEditorLeavesFor(c);
            if (leaves.Count == 0) continue;
            var answers = AnswersForView(State, _repo, c.Id);
            foreach (var (q, no) in leaves)
                if (answers.GetValueOrDefault(q.Id) is { } text && !string.IsNullOrWhiteSpace(text)) result.Add((c.Id, no, text));
        }
        return result;
    }
}
