/*
 * Shows the student library as a page. It has a search box, an add row, a bulk row acting on
 * ticked students, and one card per student. Most actions are bindings or calls into the view
 * model. Edit and Excel import open modal dialogs on the owning window and then ask the view model
 * to reload.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;
using static PelbeTec.Server.App.Views.UiKit;

namespace PelbeTec.Server.App.Views;

/// <summary>The students library: search, add, edit, delete, class group, Excel import.</summary>
public sealed class StudentsLibraryView : UserControl
{
    /// <summary>
    /// Both are read at the moment of each action, not captured when the view is built.
    /// </summary>
    private StudentsLibraryViewModel? Vm => DataContext as StudentsLibraryViewModel;
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    public StudentsLibraryView()
    {
        var add = Row(Box("NewCode", Loc.T("common.code"), 140), Box("NewName", Loc.T("common.full_name"), 220),
            Box("NewGroup", Loc.T("srv.group"), 120), Command(Loc.T("srv.add"), "AddCommand"),
            Button(Loc.T("srv.import_excel"), ImportExcel));
        // The bulk tasks are started and discarded. Their outcome shows up only through bound
        // properties such as Status.
        var bulk = Row(Check("AllSelected"), Text("SelectedCount"), Box("BulkGroup", Loc.T("srv.group"), 140),
            Button(Loc.T("srv.save"), () => _ = Vm?.ApplyBulkGroupAsync()),
            Button(Loc.T("srv.delete_selected"), () => _ = Vm?.DeleteSelectedAsync()), Text("Status"));
        Content = Page(Loc.T("srv.candidates_2"), Column(Box("Search", Loc.T("common.search"), 320), add, bulk),
            List<StudentRow>("Students", s => Row(Check("IsSelected"), Label(s.Code, 13, FontWeight.SemiBold), Label(s.FullName),
                Label(s.Group ?? ""), Label(s.Birthday ?? ""), Label(GenderText.Display(s.Gender)),
                Button(Loc.T("srv.edit_3"), () => Edit(s)), Button(Loc.T("srv.delete_2"), () => _ = Vm?.DeleteAsync(s)))));
    }

    /// <summary>
    /// Reloads the list only when the edit dialog reports a change. A dialog closed without changes
    /// costs no reload.
    /// </summary>
    private async void Edit(StudentRow s)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        var d = new StudentDialogViewModel(vm.Library, s.Model);
        await new StudentDialog { DataContext = d }.ShowTracked(owner);
        if (d.Changed) await vm.ReloadAsync();
    }

    /// <summary>
    /// Cancelling the picker, or picking a file without a local path, returns before any dialog
    /// opens.
    /// </summary>
    private async void ImportExcel()
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            FileTypeFilter = [new FilePickerFileType("Excel") { Patterns = ["*.xlsx"] }],
        });
        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path) return;
        await new ExcelImportDialog { DataContext = vm.BuildImportDialog(path) }.ShowTracked(owner);
        // Refreshes after the import dialog closes, whatever happened inside it.
        await vm.RefreshAfterImport();
    }
}
