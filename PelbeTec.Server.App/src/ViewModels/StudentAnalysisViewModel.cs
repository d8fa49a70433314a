/*
 * Builds the HTML for one subject's student analysis report. The org config is read at
 * construction and re-read by ReloadOrg. CompileAsync fetches the analysis data from the server
 * for the fixed subject id, then passes it to the report compiler with the org config and the
 * current local time.
 */
using System;
using System.Threading.Tasks;
using PelbeTec.Server.App.Reports;
using PelbeTec.Server.Core;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>ViewModel cửa sổ "Phân tích học sinh" — render báo cáo đa-ngữ cảnh của một môn.</summary>
public sealed class StudentAnalysisViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;
    private OrgConfig _org;

    public StudentAnalysisViewModel(AppState state, int subjectId)
    {
        _state = state;
        _subjectId = subjectId;
        _org = ReportStore.LoadOrg();
    }

    public void ReloadOrg() => _org = ReportStore.LoadOrg();

    public async Task<string> CompileAsync()
    {
        var dto = await _state.Server.BuildStudentAnalysisAsync(_subjectId);
        // If the server returns null or no finished candidates, a small grey placeholder page with
        // a localized message is returned instead of a report.
        if (dto is null || dto.FinishedCount == 0)
            return "<!DOCTYPE html><html><body style=\"font:14px 'Segoe UI';padding:20px;color:#6B7280\">" + Loc.T("srv.no_candidates_have_submitted_yet_nothing") + "</body></html>";
        return StudentAnalysisReport.Compile(dto, _org, DateTime.Now);
    }
}
