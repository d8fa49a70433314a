using Avalonia.Controls;
using PelbeTec.Server.App.Views;
using PelbeTec.Server.Core;
using PelbeTec.Shared;

namespace PelbeTec.Server.App;

/// <summary>
/// Report export and printing need a licensed plan; the free tier may only preview, with copying
/// and printing of the preview blocked.
/// </summary>
public static class LicenseGate
{
    public static bool CanExportReport
    {
        get { LicenseService.Shared.RefreshIfExpired(); return LicenseService.Shared.IsLicensed; }
    }

    /// <summary>True when export is allowed; otherwise tells the user why and offers the licence dialog.</summary>
    public static async Task<bool> RequireExportReportAsync(Window? owner)
    {
        if (CanExportReport) return true;
        if (owner == null) return false;
        if (await ConfirmDialog.AskAsync(owner, Loc.T("srv.the_current_license_plan_does_not"),
                Loc.F("srv.the_current_license_plan_does_not_2", LicenseService.Shared.PlanName), Loc.T("srv.upgrade_plan_2")))
            await new LicenseDialog().ShowTracked(owner);
        return CanExportReport;
    }

    /// <summary>Without export rights a report preview can be read but not selected, copied or printed.</summary>
    public static string ApplyCopyGuard(string html)
    {
        if (CanExportReport) return html;
        const string guard = "<style>body{user-select:none;-webkit-user-select:none}@media print{body{display:none}}</style>"
            + "<script>document.addEventListener('copy',e=>e.preventDefault());document.addEventListener('contextmenu',e=>e.preventDefault());</script>";
        var i = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? html.Insert(i, guard) : guard + html;
    }
}
