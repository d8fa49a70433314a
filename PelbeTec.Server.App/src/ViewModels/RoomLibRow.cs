/*
 * Holds one library room's grid size and seat layout, deriving a seat count and a localized grid
 * summary from them; each change to rows, columns or layout raises notifications for both derived
 * values so bound views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core.Seating;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>One library room row with its grid size and seat layout.</summary>
public sealed partial class RoomLibRow : ObservableObject
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    // Observable so Capacity and GridText refresh when the layout changes
    [ObservableProperty] private int _rows;
    [ObservableProperty] private int _cols;
    [ObservableProperty] private string? _layout;

    /// <summary>
    /// Recomputed on every read; nothing is cached.
    /// </summary>
    public int Capacity => RoomLayout.Count(Layout, Rows, Cols);

    /// <summary>
    /// If either dimension is zero or negative, the no-layout text is shown instead of the machine
    /// count.
    /// </summary>
    public string GridText => Rows <= 0 || Cols <= 0
        ? Loc.T("srv.no_machine_layout_set") : Loc.F("srv.machines", Rows, Cols, Capacity);

    partial void OnRowsChanged(int value)
    {
        OnPropertyChanged(nameof(Capacity));
        OnPropertyChanged(nameof(GridText));
    }

    partial void OnColsChanged(int value)
    {
        OnPropertyChanged(nameof(Capacity));
        OnPropertyChanged(nameof(GridText));
    }

    partial void OnLayoutChanged(string? value)
    {
        OnPropertyChanged(nameof(Capacity));
        OnPropertyChanged(nameof(GridText));
    }
}
