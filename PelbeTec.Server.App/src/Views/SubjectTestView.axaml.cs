/*
 * Code-behind for a subject's test list that opens the dialogs for each action. Every handler
 * first gets the SubjectTestViewModel from this view's DataContext and the owning Window, and
 * returns without acting if either is missing. The view model builds the dialog's view model, and
 * DialogTelemetry.ShowTracked shows the dialog over the owner. When the dialog reports Saved or
 * Changed, RefreshAfterDialog reloads the list. Row actions take their test from the clicked
 * button's DataContext.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views;

public partial class SubjectTestView : UserControl
{
    public SubjectTestView() => InitializeComponent();

    /// <summary>
    /// The three import buttons share one flow and differ only in the ImportSource they pass.
    /// </summary>
    private void OnImportWord(object? sender, RoutedEventArgs e) => OpenImportAsync(ImportSource.Word);
    private void OnImportTpk(object? sender, RoutedEventArgs e) => OpenImportAsync(ImportSource.Tpk);
    private void OnImportQti(object? sender, RoutedEventArgs e) => OpenImportAsync(ImportSource.Qti);

    private async Task OpenImportAsync(ImportSource source)
    {
        // The dialog needs a Window to show over, so a view that is not hosted in one skips the
        // import.
        if (DataContext is not SubjectTestViewModel vm
            || TopLevel.GetTopLevel(this) is not Window owner) return;
        var dvm = vm.BuildImport(source);
        await DialogTelemetry.ShowTracked(new ImportTestDialog { DataContext = dvm }, owner);
        // A dialog closed without saving leaves the list as it is, with no reload.
        if (dvm.Saved)
            vm.RefreshAfterDialog();
    }

    private async void OnViewTest(object? sender, RoutedEventArgs e)
    {
        // The row is the button's own DataContext, a SubjectTestPaperVm from the list item, not
        // this view's DataContext.
        if (sender is Button { DataContext: SubjectTestPaperVm row }
            && DataContext is SubjectTestViewModel vm
            && TopLevel.GetTopLevel(this) is Window owner)
            await DialogTelemetry.ShowTracked(new TestPreviewDialog
            {
                DataContext = vm.BuildPreview(row.TestId)
            }, owner);
    }

    private async void OnEditTest(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: SubjectTestPaperVm row }
            && DataContext is SubjectTestViewModel vm
            && TopLevel.GetTopLevel(this) is Window owner)
        {
            // Edit gets the whole row, while timing and variants get only the TestId (and the name
            // for timing).
            var dvm = vm.BuildEdit(row);
            await DialogTelemetry.ShowTracked(new EditTestDialog { DataContext = dvm }, owner);
            if (dvm.Saved) vm.RefreshAfterDialog();
        }
    }

    private async void OnEditTiming(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: SubjectTestPaperVm row }
            && DataContext is SubjectTestViewModel vm
            && TopLevel.GetTopLevel(this) is Window owner)
        {
            var dvm = vm.BuildTiming(row.TestId, row.Name);
            await DialogTelemetry.ShowTracked(new TestTimingDialog { DataContext = dvm }, owner);
            if (dvm.Saved) vm.RefreshAfterDialog();
        }
    }

    private async void OnManageVariants(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: SubjectTestPaperVm row }
            && DataContext is SubjectTestViewModel vm
            && TopLevel.GetTopLevel(this) is Window owner)
        {
            var dvm = vm.BuildVariants(row.TestId);
            await DialogTelemetry.ShowTracked(new VariantsDialog { DataContext = dvm }, owner);
            // The variants dialog reports Changed instead of Saved, because it may change things
            // before it closes.
            if (dvm.Changed) vm.RefreshAfterDialog();
        }
    }

    private async void OnTrial(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: SubjectTestPaperVm row }
            || DataContext is not SubjectTestViewModel vm
            || TopLevel.GetTopLevel(this) is not Window owner) return;
        // A trial run never triggers a refresh, since its result is not checked.
        await DialogTelemetry.ShowTracked(
            new TrialExamDialog { DataContext = vm.BuildTrial(row) }, owner);
    }

    private async void OnPickFromLibrary(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SubjectTestViewModel vm
            || TopLevel.GetTopLevel(this) is not Window owner) return;
        var dvm = vm.BuildLibraryPicker();
        await DialogTelemetry.ShowTracked(new TestPickerDialog { DataContext = dvm }, owner);
        if (dvm.Changed)
            vm.RefreshAfterDialog();
    }

    private async void OnSaveToLibrary(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: SubjectTestPaperVm row }
            || DataContext is not SubjectTestViewModel vm
            || TopLevel.GetTopLevel(this) is not Window owner) return;

        // The prompt's third string is the hint text for the library name field.
        var name = await TextPromptDialog.AskAsync(
            owner, Loc.T("srv.save_test_to_library"),
            Loc.F("srv.test_will_be_copied_to_the", row.Name),
            Loc.T("srv.e_g_math_12"));
        // A null name means the prompt was cancelled, so nothing is copied.
        if (name is null) return;

        var ok = await vm.SaveToLibraryAsync(row, name);
        // The notice uses ok to pick its title and shows vm.Status as the body in both cases.
        await ConfirmDialog.NotifyAsync(
            owner,
            ok ? Loc.T("srv.saved_to_library") : Loc.T("srv.could_not_save_2"),
            vm.Status);
    }

    private async void OnDeleteTest(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: SubjectTestPaperVm row }
            || DataContext is not SubjectTestViewModel vm
            || TopLevel.GetTopLevel(this) is not Window owner) return;
        // DeleteTestCommand runs only after the user confirms, and danger: true marks the prompt
        // as destructive.
        if (await ConfirmDialog.AskAsync(owner, Loc.F("srv.delete_test", row.Name),
                Loc.T("srv.the_master_test_and_all_its"), danger: true))
            vm.DeleteTestCommand.Execute(row);
    }
}
