/*
 * Shows a candidate analysis as HTML in an embedded web view, and recompiles it on load, on
 * refresh, before printing and after a saved org config change. Each refresh shows a localized
 * placeholder page, then awaits the view model's compiled HTML and displays it through
 * LicenseGate.ApplyCopyGuard. Nothing happens when DataContext is not a StudentAnalysisViewModel.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Hosting;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

/// <summary>Candidate analysis dialog (PreviewWeb + reanalyse).</summary>
public partial class StudentAnalysisDialog : Window
{
    private StudentAnalysisViewModel? Vm => DataContext as StudentAnalysisViewModel;
    public StudentAnalysisDialog() => InitializeComponent();

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        var vm = Vm; if (vm == null) return;
        // The placeholder stays visible while CompileAsync runs.
        PreviewWeb.NavigateToString("<!DOCTYPE html><html><body style=\"font:14px 'Segoe UI';padding:20px;color:#6B7280\">" + PelbeTec.Shared.Loc.T("srv.analyzing") + "</body></html>", null);
        var html = await vm.CompileAsync();
        PreviewWeb.NavigateToString(LicenseGate.ApplyCopyGuard(html), null);
    }
    private async void OnRefresh(object? sender, RoutedEventArgs e) => await RefreshAsync();
    private async void OnPrint(object? sender, RoutedEventArgs e)
    {
        if (!await LicenseGate.RequireExportReportAsync(this)) return;
        // Printing needs the export licence check first, then waits 200 ms after the new HTML is
        // handed to the view before calling window.print().
        await RefreshAsync(); await Task.Delay(200); PreviewWeb.InvokeScript("window.print()");
    }
    private async void OnOrgConfig(object? sender, RoutedEventArgs e)
    {
        var vm = Vm; if (vm == null) return;
        var ovm = new OrgConfigViewModel();
        await DialogTelemetry.ShowTracked(new OrgConfigDialog { DataContext = ovm }, this);
        // Org data is reloaded and the preview recompiled only when the config dialog saved.
        if (ovm.Saved) { vm.ReloadOrg(); await RefreshAsync(); }
    }
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
