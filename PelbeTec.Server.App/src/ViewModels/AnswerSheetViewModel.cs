using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.App.Reports;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>
/// Trạng thái màn hình Phiếu trả lời. Mỗi lần lưu hoặc đổi khổ giấy = build lại
/// <see cref="ReportDefinition"/> từ nguồn sự thật duy nhất, để cách xem TRƯỚC và cách
/// IN ra PDF không thể lệch nhau.
/// </summary>
public sealed partial class AnswerSheetViewModel : ViewModelBase
{
    /// <summary>
    /// This is fixed at construction. Reloading the template or org never changes which candidates
    /// are printed.
    /// </summary>
    private readonly AnswerSheetData _data;

    [ObservableProperty] private int _pageSizeIndex;
    [ObservableProperty] private string _title = AnswerSheetReport.Title;

    public OrgConfig Org { get; private set; }
    public IReadOnlyList<ReportVar> Variables => AnswerSheetReport.Variables;
    public int CandidateCount => _data.Candidates.Count;
    public string CountText => Loc.F("srv.candidates_submitted", CandidateCount);
    public string SuggestedFileName => "PhieuTraLoi.pdf";

    /// <summary>
    /// The order is significant: index 0 is portrait and index 1 is landscape, matching
    /// LoadDefinition and BuildDefinition.
    /// </summary>
    public ObservableCollection<string> PageSizes { get; } = new()
    {
        Loc.T("srv.a4_portrait"), Loc.T("srv.a4_landscape")
    };

    public AnswerSheetViewModel(AppState state, int subjectId, IReadOnlyList<long> candidateIds)
    {
        Org = ReportStore.LoadOrg();
        _data = BuildData(state, subjectId, candidateIds);
        Title = AnswerSheetReport.Title;
        // The saved definition is used when one exists, otherwise the built-in default.
        LoadDefinition(ReportStore.LoadDefinition("answer-sheet") ?? AnswerSheetReport.DefaultDefinition());
    }

    /// <summary>Chế độ xem mẫu: dùng dữ liệu thí sinh giả.</summary>
    public AnswerSheetViewModel()
    {
        Org = ReportStore.LoadOrg();
        _data = AnswerSheetReport.SampleData();
        // Title only labels the screen. BuildDefinition always saves AnswerSheetReport.Title, so
        // the template prefix never reaches disk.
        Title = Loc.F("srv.template", AnswerSheetReport.Title);
        LoadDefinition(ReportStore.LoadDefinition("answer-sheet") ?? AnswerSheetReport.DefaultDefinition());
    }

    private static AnswerSheetData BuildData(AppState state, int subjectId, IReadOnlyList<long> ids)
    {
        var data = new AnswerSheetData();
        var subject = state.Server.Subject(subjectId);
        // An unknown subject leaves MON empty.
        data.Vars["MON"] = subject?.Title ?? "";
        data.Vars["NGAY"] = DateTime.Now.ToString("dd/MM/yyyy");

        foreach (var id in ids)
        {
            // Ids keep their given order. Ids with no sheet or a status other than "Finished" are
            // dropped, so CandidateCount can be lower than ids.Count.
            var sheet = state.Server.AnswerSheet(id);
            // Chỉ đưa bài đã nộp (Finished) vào phiếu.
            if (sheet is null || sheet.Status != "Finished") continue;
            data.Candidates.Add(sheet);
        }
        return data;
    }

    private void LoadDefinition(ReportDefinition def)
    {
        // These hold the text as loaded; the editor's live text is passed in separately to Compile
        // and Save.
        InitialHeaderHtml = def.HeaderHtml;
        InitialFooterHtml = def.FooterHtml;
        // Any value other than "A4-landscape", including null, means portrait.
        PageSizeIndex = def.PageSize == "A4-landscape" ? 1 : 0;
    }

    public string InitialHeaderHtml { get; private set; } = "";
    public string InitialFooterHtml { get; private set; } = "";

    /// <summary>Định nghĩa đang có ở màn hình, gồm cả nội dung vùng tiêu đề/cuối trang.</summary>
    public ReportDefinition BuildDefinition(string headerHtml, string footerHtml) =>
        new()
        {
            Key = "answer-sheet",
            Title = AnswerSheetReport.Title,
            HeaderHtml = headerHtml,
            FooterHtml = footerHtml,
            PageSize = PageSizeIndex == 1 ? "A4-landscape" : "A4"
        };

    /// <summary>HTML báo cáo từ nguồn sự thật duy nhất = PDF khi in.</summary>
    public string Compile(string headerHtml, string footerHtml) =>
        AnswerSheetReport.Compile(BuildDefinition(headerHtml, footerHtml), _data, Org);

    /// <summary>Khung đã LƯU trên đĩa, để xem TRƯỚC khi sửa gì cả.</summary>
    public string CompileSaved() => Compile(InitialHeaderHtml, InitialFooterHtml);

    /// <summary>
    /// Save does not update InitialHeaderHtml or InitialFooterHtml, so CompileSaved keeps showing
    /// the text loaded earlier until ReloadTemplate runs.
    /// </summary>
    public void Save(string headerHtml, string footerHtml) =>
        ReportStore.SaveDefinition(BuildDefinition(headerHtml, footerHtml));

    /// <summary>Nạp lại từ đĩa — chỉ mất những gì CHƯA lưu.</summary>
    public void ReloadTemplate() =>
        LoadDefinition(ReportStore.LoadDefinition("answer-sheet") ?? AnswerSheetReport.DefaultDefinition());

    /// <summary>Phòng ban/logo nhập ở Cài đặt → nạp lại để in theo ngay, khỏi đóng mở màn này.</summary>
    public void ReloadOrg() => Org = ReportStore.LoadOrg();

    /// <summary>Trả mẫu mặc định; trả về bản mặc định để đổ vào khung nhập.</summary>
    public ReportDefinition ResetToDefault()
    {
        // The stored copy is removed first, then the defaults are loaded into the Initial*
        // properties and page size.
        ReportStore.ResetDefinition("answer-sheet");
        var def = AnswerSheetReport.DefaultDefinition();
        LoadDefinition(def);
        return def;
    }
}
