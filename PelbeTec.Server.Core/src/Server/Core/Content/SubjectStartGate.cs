using PelbeTec.Shared;

namespace PelbeTec.Server.Core.Content;

/// <summary>Cổng kiểm tra "môn đã sẵn sàng để bắt đầu".</summary>
public static class SubjectStartGate
{
    /// <summary>OK nếu: môn tồn tại, có thí sinh cho môn, có đề có câu hỏi, và khi lịch của môn có
    /// nhiều hơn một ca (hoặc phòng) thì mọi thí sinh đều đã được xếp ca (phòng).</summary>
    public static (bool OK, string Reason) Evaluate(ExamCatalog catalog, int subjectId)
    {
        if (!catalog.Subjects.ContainsKey(subjectId))
            return (false, Loc.T("core.subject_not_found"));

        var candidates = catalog.CandidatesById.Values.Where(c => c.SubjectId == subjectId).ToList();
        if (candidates.Count == 0)
            return (false, Loc.T("core.no_candidates_yet"));

        if (!HasUsableTest(catalog, subjectId))
            return (false, Loc.T("core.no_tests_yet"));

        // Lịch có nhiều hơn một ca (hoặc phòng) → thí sinh nào chưa được xếp thì chưa thể bắt đầu.
        var schedRows = catalog.Schedules.Where(s => s.SubjectId == subjectId).ToList();
        // Schedule rows without a slot are ignored here, while rooms are counted as-is, so a null
        // room counts as one distinct value.
        var slotCount  = schedRows.Where(s => s.SlotId.HasValue).Select(s => s.SlotId.Value).Distinct().Count();
        var roomCount  = schedRows.Select(s => s.RoomId).Distinct().Count();

        // Checking only happens with more than one slot; with a single slot, unslotted candidates
        // may still start.
        if (slotCount > 1 && candidates.Count(c => c.SlotId == null) > 0)
        {
            var unSlotted = candidates.Count(c => c.SlotId == null);
            return (false, Loc.F("core.candidates_are_not_yet_assigned_to", unSlotted));
        }
        if (roomCount > 1 && candidates.Count(c => c.RoomId == null) > 0)
        {
            var unRoomed = candidates.Count(c => c.RoomId == null);
            return (false, Loc.F("core.candidates_are_not_yet_assigned_to_2", unRoomed));
        }

        return (true, "");
    }

    private static bool HasUsableTest(ExamCatalog catalog, int subjectId)
    {
        if (!catalog.TestsBySubject.TryGetValue(subjectId, out var ids) || ids.Count == 0) return false;
        // Có BẤT KỲ đề nào (gốc hoặc con) có câu hỏi → coi như đề có thể dùng.
        return ids.Any(id => catalog.Tests.TryGetValue(id, out var t) && t.QuestionIds.Count > 0);
    }
}
