/*
 * Shows an HTML analysis report, compiled by the AnalysisViewModel held in DataContext, inside an
 * embedded web view. Loading or refreshing first shows a placeholder, then awaits the compile and
 * shows the result after it passes through the license copy guard. Print and Excel export each
 * await a license check first. Export asks for a save path and writes the outcome into the status
 * text. When the organisation config dialog reports a save, the view model reloads and the report
 * is rebuilt.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views;

public partial class AnalysisDialog : Window
{
    /// <summary>
    /// Null when DataContext is unset or of another type; the handlers that use it then return
    /// without doing anything.
    /// </summary>
    AnalysisViewModel? Vm => DataContext as AnalysisViewModel;

    public AnalysisDialog()
    {
        InitializeComponent();
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        await RefreshAsync();
    }

    async Task RefreshAsync()
    {
        var vm = Vm;
        if (vm == null)
        {
            return;
        }

        // Replaces the previous report while the compile is awaited.
        PreviewWeb.NavigateToString("<!DOCTYPE html><html><body style=\"font:14px 'Segoe UI';padding:20px;color:#6B7280\">" + Loc.T("srv.analyzing") + "</body></html>");
        string html = await vm.CompileAsync();
        PreviewWeb.NavigateToString(LicenseGate.ApplyCopyGuard(html));
    }

    async void OnRefresh(object? sender, RoutedEventArgs e)
        => await RefreshAsync();

    async void OnPrint(object? sender, RoutedEventArgs e)
    {
        if (!await LicenseGate.RequireExportReportAsync(this))
        {
            return;
        }

        // Rebuilds the report before printing it.
        await RefreshAsync();

        // Give the WebView a moment to lay out, then trigger print.
        await System.Threading.Tasks.Task.Delay(200);
        PreviewWeb.InvokeScript("window.print()");
    }

    async void OnExportExcel(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null)
        {
            return;
        }

        if (!await LicenseGate.RequireExportReportAsync(this))
        {
            return;
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("srv.export_data_table"),
            SuggestedFileName = vm.SuggestedExcelName,
            DefaultExtension = "xlsx",
            FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } }
        });
        // Null when the picker is cancelled, which ends the export.
        string? target = file?.Path.LocalPath;
        if (string.IsNullOrEmpty(target))
        {
            return;
        }

        Status.Text = Loc.T("srv.exporting_2");
        try
        {
            bool ok = await vm.ExportExcelAsync(target);
            // A false result shows the message that nothing has been submitted yet, not an error.
            Status.Text = ok ? Loc.T("srv.data_table_exported") : Loc.T("srv.no_candidate_has_submitted_yet_no");
        }
        catch (Exception ex)
        {
            // Caught here so the failure shows in the status text instead of escaping the async
            // void handler.
            Status.Text = Loc.F("srv.export_error", ex.Message);
        }
    }

    async void OnOrgConfig(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null)
        {
            return;
        }

        var dlgVm = new OrgConfigViewModel();
        await DialogTelemetry.ShowTracked(new OrgConfigDialog { DataContext = dlgVm }, this);
        // Closing the dialog without saving leaves the current report unchanged.
        if (dlgVm.Saved)
        {
            vm.ReloadOrg();
            await RefreshAsync();
        }
    }

    void OnClose(object? sender, RoutedEventArgs e)
        => Close();
}
