using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

/// <summary>
/// Excel import of candidates or students over <see cref="ExcelImportDialogViewModel"/>: sheet,
/// header row, column mapping, room/slot mapping and preview. (ExcelImportDialog.SubjectTargets.axaml.cs is
/// another dialog of the same name, written for an importer this app does not have.)
/// </summary>
public partial class ExcelImportDialog : Window
{
    public ExcelImportDialog() => InitializeComponent();

    /// <summary>
    /// Closes the dialog without saving.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        // The dialog stays open when SaveAsync returns false, or when DataContext is not an
        // ExcelImportDialogViewModel.
        if (DataContext is ExcelImportDialogViewModel vm && await vm.SaveAsync()) Close();
    }
}
