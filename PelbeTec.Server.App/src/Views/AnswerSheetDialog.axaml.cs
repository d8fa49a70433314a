using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Hosting;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

/// <summary>
/// Preview + print-to-PDF a generated answer sheet. Compiles the SAVED template and
/// shows it in the web view; "Print" runs window.print() (browser print dialog →
/// Save as PDF).
/// </summary>
public partial class AnswerSheetDialog : Window
{
    private AnswerSheetViewModel? Vm => DataContext as AnswerSheetViewModel;
    private TaskCompletionSource<bool> _loaded = new();

    public AnswerSheetDialog()
    {
        InitializeComponent();
        // The lambda reads _loaded when the event fires, so it completes whichever source Refresh
        // installed last.
        PreviewWeb.NavigationCompleted += (_, _) => _loaded.TrySetResult(true);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        Refresh();
    }

    private void Refresh()
    {
        if (Vm is not { } vm) return;
        // Swapped before navigating so a print waits on this page load, not an earlier one that
        // already completed.
        _loaded = new TaskCompletionSource<bool>();
        // Preview the SAVED template (unsaved template edits are designer-only).
        PreviewWeb.NavigateToString(LicenseGate.ApplyCopyGuard(vm.CompileSaved()));
    }

    private void OnRefresh(object? sender, RoutedEventArgs e) => Refresh();

    private async void OnPrint(object? sender, RoutedEventArgs e)
    {
        // Free tier may preview but not print/export the answer sheet.
        if (!await LicenseGate.RequireExportReportAsync(this)) return;
        // Capped at 8000 ms, so printing still goes ahead if navigation never reports completion.
        await Task.WhenAny(_loaded.Task, Task.Delay(8000));  // give the page a beat to render
        try { PreviewWeb.InvokeScript("window.print()"); } catch { }
    }

    private async void OnEditTemplate(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        await new AnswerSheetDesignerDialog { DataContext = new AnswerSheetViewModel() }.ShowTracked(this);
        // The designer works on its own view model, so this one rereads the saved template before
        // the preview.
        vm.ReloadTemplate();
        Refresh();
    }

    private async void OnOrgConfig(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        var ovm = new OrgConfigViewModel();
        await new OrgConfigDialog { DataContext = ovm }.ShowTracked(this);
        // Settings that were not saved leave the preview as it is.
        if (ovm.Saved)
        {
            vm.ReloadOrg();
            Refresh();
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
