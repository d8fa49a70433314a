/*
 * Copies one test from the catalog into an ImportTest model. Name, timing and parts come from the
 * root test (the parent if one is recorded, otherwise the test itself), while the question list
 * comes from the chosen test. Each question is converted by ToImport, which recurses through
 * ChildrenOf so that nested sub-questions arrive as a tree under their parent.
 */
using PelbeTec.Server.Core.Persistence;

namespace PelbeTec.Server.Core.Content;

/// <summary>Đổi một đề đang nằm trong <see cref="ExamCatalog"/> thành model nhập
/// (<see cref="ImportTest"/>).</summary>
public static class TestModelReader
{
    public static ImportTest Read(ExamCatalog catalog, int testId)
    {
        var test = new ImportTest();

        // Tên đề và giờ thi nằm CHỈ ở cây gốc.
        var root = catalog.RootTestId(testId);
        // If the root has no recorded name, Name is left null.
        test.Name = catalog.TestNames.GetValueOrDefault(root);
        // Passing testId rather than root is enough, because TimingForTest resolves the root
        // itself and yields TestTimingInfo.None when the root has no timing entry.
        var timing = catalog.TimingForTest(testId);
        test.TimingScope = timing.Scope;
        test.PartTimes   = timing.PartTimes;
        test.QuestionSec = timing.QuestionSec;

        // Câu hỏi: dùng đúng danh sách của cây được chọn.
        foreach (var q in catalog.QuestionsOf(testId))
            test.Questions.Add(ToImport(catalog, q));

        // Phần & Thời gian phần: lấy từ cây gốc.
        if (catalog.PartsByTest.TryGetValue(root, out var parts))
        foreach (var p in parts.OrderBy(p => p.DisplayIndex))
        {
            test.Parts.Add(new ImportPart
            {
                DisplayIndex = p.DisplayIndex,
                GroupKey     = p.GroupKey,
                Html         = p.Html,
                Score        = p.Score,
                Duration     = (float)p.Duration,
                QuestionType = (sbyte)p.QuestionType,
                LayoutCols   = p.LayoutCols,
                FixedOrder   = p.FixedOrder,
            });
        }

        return test;
    }

    private static ImportQuestion ToImport(ExamCatalog catalog, QuestionRecord q)
    {
        var node = new ImportQuestion
        {
            Id          = q.Id,
            QuestionType= (sbyte)q.Type,
            HtmlContent = q.Html,
            Score       = (float)q.Score,
            Code        = q.Code,
            AllowedChoices = (sbyte)q.AllowedChoices,
            DisplayType    = (sbyte)q.DisplayType,
            ChildCols      = q.ChildCols,
            MixChildren    = q.MixChildren,
            QuestionGroup  = q.Group,
            Note           = q.Note,
        };
        // Answers are emitted in DisplayIndex order, the same order ToDto uses for the client.
        foreach (var a in q.Answers.OrderBy(a => a.DisplayIndex))
            node.Answers.Add(new ImportAnswer
            {
                Id = a.Id, HtmlContent = a.Html, IsCorrected = a.IsCorrected,
                IsFixed = a.IsFixed, Score = (float)a.Score, DisplayIndex = a.DisplayIndex,
                Note = a.Note,
            });

        // Children keep the order ChildrenOf returns, and each is converted recursively with its
        // own answers and children.
        foreach (var c in catalog.ChildrenOf(q.Id))
            node.InverseParent.Add(ToImport(catalog, c));

        return node;
    }
}
