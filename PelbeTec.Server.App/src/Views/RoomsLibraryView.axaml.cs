/*
 * Code-behind for a list of rooms, where each row's buttons either open a layout editor dialog or
 * ask to confirm deletion, and then pass the result to the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

public partial class RoomsLibraryView : UserControl
{
    public RoomsLibraryView()
    {
        InitializeComponent();
    }

    private async void OnManage(object? sender, RoutedEventArgs e)
    {
        // The click does nothing unless the button's row, this view's view model and an owning
        // window are all present.
        if (sender is Button b
            && b.DataContext is RoomLibRow row
            && DataContext is RoomsLibraryViewModel vm
            && TopLevel.GetTopLevel(this) is Window owner)
        {
            // Seeds the dialog with the row's current name, size and layout.
            var dvm = new MachineLayoutDialogViewModel(row.Name, row.Rows, row.Cols, row.Layout);
            var dlg = new MachineLayoutDialog { DataContext = dvm };
            await DialogTelemetry.ShowTracked(dlg, owner);
            // Applies the edited values only when the dialog reports a save. Closing without
            // saving leaves the row unchanged.
            if (dvm.Saved)
                await vm.ApplyLayoutAsync(row, dvm.ResultRows, dvm.ResultCols, dvm.ResultLayout);
        }
    }

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b
            && b.DataContext is RoomLibRow row
            && DataContext is RoomsLibraryViewModel vm
            && TopLevel.GetTopLevel(this) is Window owner)
        {
            bool ok = await ConfirmDialog.AskAsync(owner,
                PelbeTec.Shared.Loc.F("srv.delete_room", row.Name),
                PelbeTec.Shared.Loc.T("srv.the_room_will_be_deleted_from"));
            // Deletion goes through the view model's command, with the row as its parameter, and
            // only after the user confirms.
            if (ok) vm.DeleteCommand.Execute(row);
        }
    }
}
