/*
 * Code-behind for a dialog that manages test versions: buttons and keys forward to the
 * VariantsDialogViewModel bound as DataContext. Deletions ask for confirmation first, and viewing
 * opens a separate preview window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views;

public partial class VariantsDialog : Window
{
    public VariantsDialog() { InitializeComponent(); }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    // Enter en el campo "Número de variantes"  ⇒  generar.
    private void OnNumVariantsKey(object? sender, KeyEventArgs e)
    {
        // Enter is consumed only when generation can run; otherwise the key passes on unhandled.
        if (e.Key == Key.Enter && DataContext is VariantsDialogViewModel vm
            && vm.GenerateCommand.CanExecute(null))
        {
            e.Handled = true;
            vm.GenerateCommand.Execute(null);
        }
    }

    private async void OnDeleteVariant(object? sender, RoutedEventArgs e)
    {
        // Each row button's DataContext is its VariantRowVm, which identifies the version to act
        // on.
        if (sender is not Button b || b.DataContext is not VariantRowVm row) return;
        if (DataContext is not VariantsDialogViewModel vm) return;
        // Declining the confirmation returns without deleting anything.
        if (!await ConfirmDialog.AskAsync(this, Loc.F("srv.delete_test_version", row.Name),
                                          Loc.T("srv.this_test_version_will_be_deleted")))
            return;
        vm.DeleteVariantCommand.Execute(row);
    }

    private async void OnDeleteSelected(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not VariantsDialogViewModel vm) return;
        if (!await ConfirmDialog.AskAsync(this, Loc.T("srv.delete_the_selected_test_versions"),
                                          Loc.T("srv.the_checked_test_versions_will_be")))
            return;
        // Which versions are checked is read from the view model, not from this handler.
        vm.DeleteSelectedCommand.Execute(null);
    }

    private async void OnViewVariant(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.DataContext is not VariantRowVm row) return;
        if (DataContext is not VariantsDialogViewModel vm) return;
        // The preview gets its own view model, built from the row's TestId.
        var win = new TestPreviewDialog { DataContext = vm.BuildPreview(row.TestId) };
        await win.ShowTracked(this);
    }
}
