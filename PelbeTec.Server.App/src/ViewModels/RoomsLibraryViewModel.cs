/*
 * Keeps an observable list of saved exam rooms in step with the library held by AppContext. Each
 * change (adding, applying an edited layout, deleting) is written to the library first, and the
 * list is then rebuilt from it by ReloadAsync.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.Core.Library;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>The saved exam-room library.</summary>
public sealed partial class RoomsLibraryViewModel : ViewModelBase
{
    public ObservableCollection<RoomLibRow> Rooms { get; } = new();
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private int _newRows = 5;
    [ObservableProperty] private int _newCols = 6;
    [ObservableProperty] private string _status = "";

    private readonly AppContext _app;

    public RoomsLibraryViewModel(AppContext app)
    {
        _app = app;
        // The load is started without being awaited, so Rooms fills in after construction
        // finishes.
        _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        Rooms.Clear();
        foreach (var r in await _app.Library.RoomsAsync())
            Rooms.Add(new RoomLibRow { Id = r.Id, Name = r.Name, Rows = r.Rows, Cols = r.Cols, Layout = r.Layout });
    }

    [RelayCommand]
    private async Task Add()
    {
        if (string.IsNullOrWhiteSpace(NewName)) return;
        // Non-positive sizes become 0, which then gives a null layout.
        int rows = NewRows > 0 ? NewRows : 0, cols = NewCols > 0 ? NewCols : 0;
        string? layout = rows > 0 && cols > 0 ? PelbeTec.Server.Core.Seating.RoomLayout.AllOn(rows, cols) : null;   // all machines on
        int cap = PelbeTec.Server.Core.Seating.RoomLayout.Count(layout, rows, cols);
        // When no seats can be counted, for example with 0 rows, the capacity stored is 40.
        if (cap <= 0) cap = 40;
        await _app.Library.AddRoomAsync(NewName.Trim(), cap, rows, cols, layout);
        NewName = "";
        await ReloadAsync();
    }

    /// <summary>Applies an edited machine layout back to the library.</summary>
    public async Task ApplyLayoutAsync(RoomLibRow row, int rows, int cols, string layout)
    {
        // Capacity is recounted from the edited layout rather than kept from the old row.
        int cap = PelbeTec.Server.Core.Seating.RoomLayout.Count(layout, rows, cols);
        await _app.Library.UpdateRoomAsync(row.Id, row.Name, cap, rows, cols, layout);
        Status = Loc.F("srv.saved_layout_of_room_machines", row.Name, cap, rows, cols);
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task Delete(RoomLibRow? r)
    {
        if (r is null) return;
        await _app.Library.DeleteRoomAsync(r.Id);
        await ReloadAsync();
    }
}
