using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core.Content;

public sealed class ExamCatalog
{
    /// <summary>
    /// Test id 0 marks "no test assigned"; EffectiveTestId also treats 0 from FirstOrDefault as
    /// "none found", so no real test may use id 0.
    /// </summary>
    public const int UnassignedTestId = 0;

    public Dictionary<int, string> TestNames { get; } = new();
    public Dictionary<int, string> TestCodes { get; } = new();
    /// <summary>
    /// Null or missing parent means the test is a root; a child maps to its root, and RootTestId
    /// follows only one level.
    /// </summary>
    public Dictionary<int, int?> TestParent { get; } = new();

    /// <summary>Nhóm thời gian của đề (gốc): cả đề / từng câu / từng phần.</summary>
    public Dictionary<int, TestTimingInfo> TestTimings { get; } = new();

    /// <summary>Id đề gốc: đề cha nếu có, không thì chính đề đó.</summary>
    public int RootTestId(int testId) =>
        TestParent.TryGetValue(testId, out var parent) && parent is int p ? p : testId;

    /// <summary>
    /// Timing is stored only for roots, so child tests inherit their root's timing; a missing entry
    /// yields TestTimingInfo.None.
    /// </summary>
    public TestTimingInfo TimingForTest(int testId) =>
        TestTimings.TryGetValue(RootTestId(testId), out var t) ? t : TestTimingInfo.None;

    /// <summary>HTML mô tả của phần (theo nhóm) — null nếu đề không có phần / không có mô tả.</summary>
    public string? PartHtml(int testId, string? groupKey)
    {
        if (string.IsNullOrWhiteSpace(groupKey)) return null;
        if (!PartsByTest.TryGetValue(RootTestId(testId), out var parts)) return null;
        // Keys are compared trimmed and case-sensitive, so " A" matches "A" but "a" does not.
        var key = groupKey.Trim();
        foreach (var p in parts)
            if (!string.IsNullOrWhiteSpace(p.GroupKey) && p.GroupKey!.Trim() == key)
                return string.IsNullOrWhiteSpace(p.Html) ? null : p.Html;
        return null;
    }

    /// <summary>Trọng số (% / ghi chú) do GV đặt cho phần; null nếu không có.</summary>
    public string? PartScoreFor(int testId, string? groupKey)
    {
        if (!PartsByTest.TryGetValue(RootTestId(testId), out var parts)) return null;
        // Unlike PartHtml, a blank key is looked up as "" so a part with null or blank GroupKey
        // can supply the score for ungrouped questions.
        var key = string.IsNullOrWhiteSpace(groupKey) ? "" : groupKey.Trim();
        foreach (var p in parts)
            if ((p.GroupKey ?? "").Trim() == key) return p.Score;
        return null;
    }

    /// <summary>Các câu con trực tiếp của một câu (rỗng nếu không có).</summary>
    public IReadOnlyList<QuestionRecord> ChildrenOf(int questionId) =>
        ChildrenByParent.TryGetValue(questionId, out var list) ? list : Array.Empty<QuestionRecord>();

    /// <summary>Số câu-lá dưới một câu (câu không có con tính là 1).</summary>
    public int LeafCountOf(QuestionRecord q)
    {
        var kids = ChildrenOf(q.Id);
        // Recursive with no cycle guard: a question that is its own descendant would recurse
        // without end.
        return kids.Count == 0 ? 1 : kids.Sum(LeafCountOf);
    }

    public Dictionary<int, SubjectRecord> Subjects { get; } = new();
    public Dictionary<int, TestPaper> Tests { get; } = new();
    public Dictionary<int, List<int>> TestsBySubject { get; } = new();
    public Dictionary<int, QuestionRecord> Questions { get; } = new();
    public Dictionary<int, List<TestPartRecord>> PartsByTest { get; } = new();
    public Dictionary<int, List<QuestionRecord>> ChildrenByParent { get; } = new();
    /// <summary>
    /// Candidate numbers are matched case-insensitively, so "a01" and "A01" are the same key.
    /// </summary>
    public Dictionary<string, CandidateRecord> CandidatesBySbd { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<long, CandidateRecord> CandidatesById { get; } = new();
    public Dictionary<int, RoomRecord> Rooms { get; } = new();
    public Dictionary<int, SlotRecord> Slots { get; } = new();
    public List<ScheduleRecord> Schedules { get; } = new();

    public IReadOnlyList<CandidateRecord> CandidatesForStudent(int studentId) =>
        CandidatesById.Values
            .Where(c => c.StudentId == studentId)
            .OrderBy(c => c.SubjectId)   // ổn định, không lệ thuộc Dictionary
            .ToList();

    public CandidateRecord? CandidateFor(int studentId, int subjectId) =>
        CandidatesById.Values.FirstOrDefault(c => c.StudentId == studentId && c.SubjectId == subjectId);

    public SubjectRecord? SubjectFor(CandidateRecord c) => Subjects.TryGetValue(c.SubjectId, out var s) ? s : null;

    /// <summary>Giờ thi dự kiến (UTC) — lấy từ ca của thí sinh nếu có, rơi về giờ nền của môn.</summary>
    public DateTime? ScheduledStartUtcFor(CandidateRecord c)
    {
        if (c.SlotId is int slotId && Slots.TryGetValue(slotId, out var slot)
            && !string.IsNullOrWhiteSpace(slot.SlotDate))
        {
            // A slot with a date but no time starts at midnight, e.g. "2024-05-01" becomes
            // "2024-05-01 00:00".
            var text = (slot.SlotDate + " " + (string.IsNullOrWhiteSpace(slot.SlotTime) ? "00:00" : slot.SlotTime)).Trim();
            // The slot text is read as server local time, then converted to UTC; if it fails to
            // parse, the subject's base start time is used instead.
            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var local))
                return local.ToUniversalTime();
        }
        return SubjectFor(c)?.Time.ScheduledStartUtc;
    }

    public IReadOnlyList<QuestionRecord> QuestionsFor(CandidateRecord c) => QuestionsOf(c.TestId);

    /// <summary>Đề THỰC TẾ thí sinh làm — có thể khác <c>c.TestId</c> khi đề gán cho thí sinh
    /// không có câu nào và môn có nhiều đề con. The hub makes it the candidate's TestId when the candidate begins.</summary>
    public int EffectiveTestId(CandidateRecord c)
    {
        // Đề được gán đã có câu → dùng nguyên đề đó.
        if (Tests.TryGetValue(c.TestId, out var main) && main.QuestionIds.Count > 0) return c.TestId;

        // Fallback order: a child test with questions picked by the candidate's seat position,
        // then a root with questions, then any test with questions, else the assigned id.
        if (!TestsBySubject.TryGetValue(c.SubjectId, out var ids)) return c.TestId;
        // Sorting by id keeps the variant choice stable across reloads; e.g. 7 candidates over 3
        // children get variants 0,1,2,0,1,2,0.
        var nonEmpty   = ids.Where(id => !IsRootTest(id) && HasQuestions(id)).OrderBy(id => id).ToList();
        if (nonEmpty.Count > 0) return nonEmpty[VariantSlot(c) % nonEmpty.Count];                 // chia đề con theo thí sinh
        var stub = ids.FirstOrDefault(id => IsRootTest(id) && HasQuestions(id));                  // đề gốc có câu
        if (stub != UnassignedTestId) return stub;
        var anyChild = ids.FirstOrDefault(HasQuestions);
        return anyChild != UnassignedTestId ? anyChild : c.TestId;
    }

    /// <summary>Vị trí của thí sinh TRONG môn (theo thứ tự Phòng → Số ghế → SBD) — dùng để
    /// chia mỗi thí sinh một đề con.</summary>
    private int VariantSlot(CandidateRecord c)
    {
        // Candidates without a room sort last and a missing seat sorts as ""; adding or moving a
        // candidate can shift everyone after them who has not begun to another variant.
        var hasList = CandidatesById.Values
            .Where(x => x.SubjectId == c.SubjectId)
            .OrderBy(x => x.RoomId ?? int.MaxValue).ThenBy(x => x.SeatNo ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Sbd, StringComparer.OrdinalIgnoreCase);
        var slot = 0;
        foreach (var x in hasList) { if (x.Id == c.Id) return slot; slot++; }
        // Only reached if the candidate is not in CandidatesById; it then gets the first variant.
        return 0;
    }

    public IReadOnlyList<QuestionRecord> QuestionsOf(int testId)
    {
        if (!Tests.TryGetValue(testId, out var t)) return Array.Empty<QuestionRecord>();
        var list = new List<QuestionRecord>(t.QuestionIds.Count);
        foreach (var qid in t.QuestionIds)
            if (Questions.TryGetValue(qid, out var q)) list.Add(q);
        return list;
    }

    public static QuestionDto ToDto(QuestionRecord q) => new(
        q.Id,
        q.Type,
        q.Html,
        q.Score,
        q.AllowedChoices,
        q.Answers.OrderBy(a => a.DisplayIndex)
                 .Select(a => new AnswerOptionDto(a.Id, a.Html, a.DisplayIndex))
                 .ToList(),
        null,
        q.Code,
        q.DisplayType,
        q.ChildCols,
        q.Group);

    /// <summary>Như <see cref="ToDto"/> nhưng lấy cả các câu con (cây lồng nhau).</summary>
    public QuestionDto ToDtoTree(QuestionRecord q)
    {
        var answers = q.Answers.OrderBy(a => a.DisplayIndex)
                               .Select(a => new AnswerOptionDto(a.Id, a.Html, a.DisplayIndex))
                               .ToList();
        var kids = ChildrenOf(q.Id);
        var childDtos = kids.Count == 0 ? null : kids.Select(ToDtoTree).ToList();
        return new QuestionDto(q.Id, q.Type, q.Html, q.Score, q.AllowedChoices, answers, childDtos, q.Code, q.DisplayType, q.ChildCols, q.Group);
    }

    /// <summary>Tổng điểm các câu của đề cho thí sinh.</summary>
    public double MaxAutoScoreFor(CandidateRecord c) => QuestionsFor(c).Sum(q => q.Score);

    /// <summary>Câu thực hành (nộp file) trong đề, kèm số thứ tự câu-lá (đánh số phẳng).</summary>
    public IReadOnlyList<(QuestionRecord Q, int No)> PracticalLeavesFor(CandidateRecord c) =>
        LeavesFor(c, q => QDisplay.IsPracticalFile(q.Type, q.DisplayType));

    /// <summary>Câu tự luận loại Essay mở THẲNG editor (lá của cây — không tính câu cha gom).
    /// Câu thực hành nộp file không lặp ở đây.</summary>
    public IReadOnlyList<(QuestionRecord Q, int No)> EssayEditorLeavesFor(CandidateRecord c) =>
        LeavesFor(c, q => q.Type == QuestionType.Essay && !QDisplay.IsPracticalFile(q.Type, q.DisplayType));

    private List<(QuestionRecord Q, int No)> LeavesFor(CandidateRecord c, Func<QuestionRecord, bool> pick)
    {
        var result = new List<(QuestionRecord, int)>();
        var i = 0;
        void Walk(QuestionRecord q)
        {
            var kids = ChildrenOf(q.Id);
            // Grouping parents get no number; only leaves advance the counter, so numbering runs
            // flat across the whole tree.
            if (kids.Count > 0) { foreach (var k in kids) Walk(k); return; }   // bỏ qua câu cha gom
            i++;
            // The counter advances before filtering, so No is the leaf's position among all
            // leaves, not among the picked ones.
            if (pick(q)) result.Add((q, i));
        }
        foreach (var q in QuestionsFor(c)) Walk(q);
        return result;
    }

    /// <summary>Các phần của đề: gom câu theo thẻ <see cref="QuestionRecord.Group"/>.
    /// Đề không chia phần → 1 phần “cả đề”; câu chưa gắn nhóm → một phần “Phần …”.
    /// Nhãn là chuỗi dịch được: dùng làm TIÊU ĐỀ phần nên phải đọc được mọi ngôn ngữ.</summary>
    /// <returns>Tên hiển thị; khóa nhóm thô ("" = chưa gắn nhóm); Id câu, theo đúng thứ tự hiển thị.</returns>
    public IReadOnlyList<(string Name, string Part, IReadOnlyList<int> Ids)> PartsOf(int testId)
    {
        var qs = QuestionsOf(testId);
        // Gom thành đoạn liền nhau: mỗi lần đổi nhóm thì mở một phần mới.
        var raw = new List<(string Part, List<int> Ids)>();
        foreach (var q in qs)
        {
            var part = string.IsNullOrWhiteSpace(q.Group) ? "" : q.Group!.Trim();
            // Only adjacent questions merge: groups A, B, A give three parts, not two.
            if (raw.Count == 0 || raw[^1].Part != part) raw.Add((part, new List<int>()));
            raw[^1].Ids.Add(q.Id);
        }
        if (raw.Count == 0) raw.Add(("", new List<int>()));   // đề rỗng — vẫn có một phần

        var result = new List<(string, string, IReadOnlyList<int>)>(raw.Count);
        for (var i = 0; i < raw.Count; i++)
        {
            // Named groups keep their key as the title; a lone unnamed part is "whole test",
            // otherwise unnamed parts are numbered by position from 1.
            var name = raw[i].Part is { Length: > 0 } p   ? p
                     : raw.Count == 1                     ? Loc.T("common.whole_test")
                     : Loc.F("common.part", i + 1);
            result.Add((name, raw[i].Part, raw[i].Ids));
        }
        return result;
    }

    /// <summary>Hồ sơ hiển thị-khi-thi + danh sách phần cho client.</summary>
    public ExamDisplayDto BuildDisplay(SubjectRecord subj, CandidateRecord c)
    {
        int LeafCount(QuestionRecord q)
        {
            var kids = ChildrenOf(q.Id);
            return kids.Count == 0 ? 1 : kids.Sum(LeafCount);
        }

        // Parts and timing use the assigned TestId, not EffectiveTestId, while the leaf total
        // comes from QuestionsFor.
        var parts = PartsOf(c.TestId);
        var timing = TimingForTest(c.TestId);

        var total = QuestionsFor(c).Sum(LeafCount);   // đếm từng câu-lá
        var dur = subj.Time.DurationSec;
        // Integer division: 3600 s over 7 parts gives 514 s each, with the remainder dropped.
        var equalPart = parts.Count > 0 ? dur / parts.Count : dur;
        // Without a set per-question time, the duration is split over leaves, e.g. 3600 s over 40
        // leaves gives 90 s.
        var perQ = timing.QuestionSec > 0 ? timing.QuestionSec
                 : (total > 0 ? dur / total : dur);

        var partSec = ParseSecCsv(timing.PartTimes);
        var list = new List<ExamPartDto>(parts.Count);
        for (var i = 0; i < parts.Count; i++)
        {
            var (_, part, ids) = parts[i];
            // A per-part time is used only if present and positive; missing, zero or unparsable
            // entries fall back to the equal share.
            var sec = partSec is not null && i < partSec.Length && partSec[i] > 0
                ? partSec[i] : equalPart;
            list.Add(new ExamPartDto(parts[i].Name, sec, ids, PartHtml(c.TestId, part)));
        }

        return new ExamDisplayDto(EffectiveMode(subj.DisplayLayout, timing.Scope), perQ, list);
    }

    /// <summary>Chế độ hiển thị thực tế trên màn hình thí sinh.</summary>
    public static ExamDisplayMode EffectiveMode(int layout, int timingScope) => timingScope switch
    {
        1 => ExamDisplayMode.PartTimed,                          // giờ theo phần
        2 => ExamDisplayMode.StepAcross,                         // giờ theo câu
        _ => layout switch                                       // theo cột Layout
        {
            1 => ExamDisplayMode.Sequential,        // Next part only
            2 => ExamDisplayMode.AdoptFull,         // Adopt Full Stack
            _ => ExamDisplayMode.FreeAcrossParts,   // mặc định
        },
    };

    private static int[]? ParseSecCsv(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = s.Split(',', StringSplitOptions.TrimEntries);
        var arr = new int[parts.Length];
        // Unparsable entries stay 0, which the caller treats as "use the equal share"; positions
        // still line up with parts.
        for (var i = 0; i < parts.Length; i++) int.TryParse(parts[i], out arr[i]);
        return arr;
    }

    /// <summary>Thống kê nội dung: số môn, đề, câu, đáp án và tổng độ dài HTML.</summary>
    public CatalogContentStats ContentStats()
    {
        long htmlChars = 0;
        var answers = 0;
        foreach (var q in Questions.Values)
        {
            // Counts UTF-16 characters, not encoded bytes.
            htmlChars += q.Html?.Length ?? 0;
            foreach (var a in q.Answers)
            {
                answers++;
                htmlChars += a.Html?.Length ?? 0;
            }
        }
        return new CatalogContentStats(Subjects.Count, Tests.Count, Questions.Count, answers, htmlChars);
    }

    public Dictionary<int, StudentRecord> Students { get; } = new();
    public Dictionary<string, StudentRecord> StudentsByCode { get; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<(int TestId, int SlotId)> TestSlotLinks { get; } = new();

    private bool HasQuestions(int id) => Tests.TryGetValue(id, out var t) && t.QuestionIds.Count > 0;

    /// <summary>
    /// A test absent from TestParent counts as a root.
    /// </summary>
    private bool IsRootTest(int id) => !TestParent.TryGetValue(id, out var parent) || !parent.HasValue;
}
