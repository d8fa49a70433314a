using System;
using System.Collections.Generic;
using System.Linq;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core.Preview;

/// <summary>
/// Biến một bài import thành danh sách <c>QuestionDto</c>/<c>AnswerOptionDto</c> dùng chung với máy thi,
/// để phần xem trước dùng đúng hình dạng dữ liệu của runtime.
/// </summary>
public static class PaperPreviewMapper
{
    /// <summary>
    /// Positions start at 1, so a question with no Id still gets a nonzero fallback id.
    /// </summary>
    public static IReadOnlyList<QuestionDto> ToDtos(ImportTest test) =>
        test.Questions.Select((q, i) => ToDto(q, i + 1)).ToList();

    /// <summary>
    /// Gom nội dung HTML của các phần theo khóa nhóm (<c>GroupKey</c>) và gắn vào câu đầu tiên của
    /// mỗi nhóm (<c>Group</c>) trong danh sách câu.
    /// </summary>
    public static IReadOnlyDictionary<int, string> GroupHtmlByQuestionId(ImportTest test, IReadOnlyList<QuestionDto> dtos)
    {
        var contentByGroup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Parts are applied in display order, so for a repeated GroupKey the part with the highest
        // DisplayIndex wins.
        foreach (var part in test.Parts.OrderBy(p => p.DisplayIndex))
        {
            if (!string.IsNullOrWhiteSpace(part.GroupKey))
            {
                contentByGroup[part.GroupKey] = part.Html;
            }
        }

        var atTopLevel = new Dictionary<int, string>();
        if (contentByGroup.Count == 0)
        {
            return atTopLevel;
        }

        // Chỉ câu/cụm ở CẤP GỐC mới lấy nội dung — con của cụm thì không.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var q in dtos)
        {
            var g = q.Group;
            // taken.Add succeeds only for the first question seen in each group, so only that
            // question gets the group HTML.
            if (!string.IsNullOrWhiteSpace(g) && taken.Add(g) && contentByGroup.TryGetValue(g, out var html))
            {
                atTopLevel[q.Id] = html;
            }
        }

        return atTopLevel;
    }

    private static QuestionDto ToDto(ImportQuestion q, int fallbackId = 0)
    {
        // Câu/đáp án thiếu Id thì dựng Id thay thế từ vị trí để các option vẫn có Id phân biệt.
        var id = q.Id > 0 ? q.Id : fallbackId;
        var answers = q.Answers
            .OrderBy(a => a.DisplayIndex)
            .Select((a, i) => new AnswerOptionDto(
                a.Id > 0 ? a.Id : id * 100 + i + 1,
                a.HtmlContent,
                a.DisplayIndex))
            .ToList();

        var children = q.InverseParent.Count == 0
            ? null
            : q.InverseParent.Select((c, i) => ToDto(c, id * 1000 + i + 1)).ToList();

        return new QuestionDto(
            id,
            (QuestionType)(byte)q.QuestionType,
            q.HtmlContent,
            (double)q.Score,
            (int)q.AllowedChoices,
            answers,
            children,
            q.Code,
            (int)q.DisplayType,
            q.ChildCols,
            q.QuestionGroup);
    }
}
