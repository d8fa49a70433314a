using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.App.Reports;

using PelbeTec.Shared;
using System;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>
/// Màn Phân tích câu hỏi: báo cáo HTML tại chỗ + xuất Excel.
/// Cả hai cùng dựng từ <see cref="ExamAnalysisDto"/>.
/// </summary>
public sealed partial class AnalysisViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;
    /// <summary>
    /// This field is not readonly because ReloadOrg replaces it after the settings change.
    /// </summary>
    private OrgConfig _org;

    public AnalysisViewModel(AppState state, int subjectId)
    {
        _state = state;
        _subjectId = subjectId;
        _org = ReportStore.LoadOrg();
    }

    /// <summary>Nạp lại thông tin đơn vị sau khi sửa ở Cài đặt.</summary>
    public void ReloadOrg() => _org = ReportStore.LoadOrg();

    /// <summary>Dựng báo cáo HTML; chưa ai nộp bài thì trả về trang thông báo.</summary>
    public async Task<string> CompileAsync()
    {
        var data = await _state.Server.BuildExamAnalysisAsync(_subjectId);
        // With no data or no finished candidates, a plain notice page is returned instead of a
        // report.
        if (data is null || data.FinishedCount == 0)
            return "<!DOCTYPE html><html><body style=\"font:14px 'Segoe UI';padding:20px;color:#6B7280\">" + Loc.T("srv.no_candidates_have_submitted_yet_nothing") + "</body></html>";
        return AnalysisReport.Compile(data, _org, DateTime.Now);
    }

    /// <summary>Tên Excel mặc định: "Phan-tich-cau-hoi - tên đề.xlsx".</summary>
    public string SuggestedExcelName
    {
        get
        {
            var title = _state.Server.Subject(_subjectId)?.Title ?? "";
            // Characters that are not allowed in file names become '_', so "Toan 10/A" turns into
            // "Toan 10_A".
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
                title = title.Replace(c, '_');
            return string.IsNullOrWhiteSpace(title)
                ? "Phan-tich-cau-hoi.xlsx"
                : "Phan-tich-cau-hoi - " + title.Trim() + ".xlsx";
        }
    }

    public async Task<bool> ExportExcelAsync(string path)
    {
        // The data is rebuilt here instead of reused from CompileAsync, so the export counts
        // submissions as of now.
        var data = await _state.Server.BuildExamAnalysisAsync(_subjectId);
        // False means no file was written; this is the same empty rule as CompileAsync.
        if (data is null || data.FinishedCount == 0) return false;
        // Writing the workbook runs off the UI thread.
        await Task.Run(() => ExcelHelper.ExportItemAnalysis(path, data));
        return true;
    }
}
