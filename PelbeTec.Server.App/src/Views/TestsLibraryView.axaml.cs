/*
 * Code-behind for a test library view. Its handlers take the test row from the clicked control's
 * DataContext and the view model from the view's own DataContext, pass the work to the view model,
 * and show dialogs owned by the enclosing window. Export asks for a password before the save
 * location. Import opens a dialog and reloads the list only when that dialog reports a save. Each
 * handler returns quietly if the row, view model or window is missing.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views;

public partial class TestsLibraryView : UserControl
{
    /// <summary>
    /// File-type filter for .tpk packages, offered as the only choice in the export save picker.
    /// </summary>
    private static readonly FilePickerFileType TpkType = new(Loc.T("srv.test_package"))
    {
        Patterns = new[] { "*.tpk" }
    };

    public TestsLibraryView()
    {
        InitializeComponent();
    }

    private async void OnInfoChanged(object? sender, RoutedEventArgs e)
    {
        // Acts only when both the row and the view model are present; otherwise the change is
        // ignored.
        if (sender is Control { DataContext: LibTestRow row } &&
            DataContext is TestsLibraryViewModel vm)
            await vm.ApplyInfoAsync(row);
    }

    private async void OnTrial(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibTestRow row }) return;
        if (DataContext is not TestsLibraryViewModel vm) return;
        // Dialogs need a Window owner, so nothing happens if the view is not hosted in one.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var trial = await vm.BuildTrialAsync(row);
        // A null result means the view model built no trial, so no dialog opens.
        if (trial is null) return;
        await DialogTelemetry.ShowTracked(new TrialExamDialog { DataContext = trial }, owner);
    }

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibTestRow row } ||
            DataContext is not TestsLibraryViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // Deletion runs only when the confirmation returns true.
        if (await ConfirmDialog.AskAsync(
                owner, Loc.F("srv.delete_test", row.Name),
                Loc.T("srv.the_test_will_be_deleted_from")))
            vm.DeleteCommand.Execute(row);
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibTestRow row } ||
            DataContext is not TestsLibraryViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;

        var password = await TextPromptDialog.AskExportPasswordAsync(owner, row.Name);
        // Null means the prompt was cancelled; an empty string means no password and is passed on
        // as null.
        if (password is null) return;

        var file = await owner.StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = Loc.T("srv.export_test_as_tpk_package"),
                SuggestedFileName = SanitizeFileName(row.Name),
                DefaultExtension = "tpk",
                FileTypeChoices = new[] { TpkType }
            });
        // Export is skipped if the picker was cancelled or gave no local path.
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path))
            await vm.ExportAsync(row, path, string.IsNullOrEmpty(password) ? null : password);
    }

    /// <summary>
    /// The returned task is discarded, so these handlers do not wait for the import to finish.
    /// </summary>
    private void OnImportWord(object? sender, RoutedEventArgs e) =>
        OpenImportAsync(ImportSource.Word);

    private void OnImportTpk(object? sender, RoutedEventArgs e) =>
        OpenImportAsync(ImportSource.Tpk);

    private void OnImportQti(object? sender, RoutedEventArgs e) =>
        OpenImportAsync(ImportSource.Qti);

    private async Task OpenImportAsync(ImportSource source)
    {
        if (DataContext is not TestsLibraryViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var dvm = vm.BuildImport(source);
        await DialogTelemetry.ShowTracked(new ImportTestDialog { DataContext = dvm }, owner);
        // Reloads only if the dialog's view model reports a save.
        if (dvm.Saved) await vm.ReloadAsync();
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '_', then the ends are trimmed: where ':' is invalid,
        // "Unit: 1" becomes "Unit_ 1".
        var safe = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        // A name that is empty after trimming gets a fixed fallback name.
        return string.IsNullOrEmpty(safe) ? "de-thi" : safe;
    }
}
