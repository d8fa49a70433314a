using System.Collections.ObjectModel;

using Avalonia.Media;

using PelbeTec.Server.Core;
using PelbeTec.Shared;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>One seat cell, pre-rendered for the grid.</summary>
/// <remarks>Plain strings + a brush. <see cref="Occupied"/> drives which panel shows; <see cref="Background"/> is the
/// candidate’s version-code colour.</remarks>
public sealed class SeatCellVm
{
    public bool Occupied { get; init; }
    public bool HasMachine { get; init; } = true;        // false = a seat without a machine
    public string Sbd { get; init; } = "";
    public string Code { get; init; } = "";
    public IBrush Background { get; init; } = Brushes.Transparent;
}

/// <summary>A rooms grid: header + editable rows/cols + a rendered last result.</summary>
public sealed partial class RoomGridVm : ObservableObject
{
    public int RoomId { get; init; }
    public string RoomName { get; init; } = "";
    /// <summary>‘Rows × Columns: 8 × 10’, or a hint when not set yet.</summary>
    public string GridText => Rows <= 0 || Cols <= 0 ? Loc.T("srv.no_grid_set_set_it_in") : Loc.F("srv.grid_2", Rows, Cols);

    [ObservableProperty] private int _rows;
    [ObservableProperty] private int _cols;

    /// <summary>Row-major cells (Rows×Cols) from the stored placements — the rendered grid.</summary>
    public ObservableCollection<SeatCellVm> Cells { get; } = new();
}

/// <summary>Seating, per subject (which covers all of its rooms): each room’s Rows×Cols layout with
/// placements rendered (version code, xếp máy trước/sau). Arranging does a fresh shuffle.</summary>
public sealed partial class SubjectSeatingViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;

    public ObservableCollection<RoomGridVm> Rooms { get; } = new();

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;

    /// <summary>A qualitative palette so each version code is a distinct, readable colour.</summary>
    private static readonly string[] Palette =
        { "#E3F2FD", "#FFF3E0", "#E8F5E9", "#F3E5F5", "#FFEBEE", "#E0F7FA", "#FCE4EC", "#F9FBE7", "#EDE7F6", "#E0F2F1" };
    private static readonly IBrush EmptyBrush = new SolidColorBrush(Color.Parse("#F5F5F5"));
    /// <summary>Grey marker for a seat without a machine.</summary>
    private static readonly IBrush NoMachineBrush = new SolidColorBrush(Color.Parse("#ECEFF1"));

    public SubjectSeatingViewModel(AppState state, int subjectId)
    {
        _state = state;
        _subjectId = subjectId;
        Load();
    }

    /// <summary>Rebuild the grids from the stored placements (colours stay stable per version code).</summary>
    private void Load()
    {
        var rooms = _state.Server.SubjectSeating(_subjectId);
        var codeBrush = new Dictionary<string, IBrush>();
        int next = 0;
        // Brushes are handed out in the order codes are first met across all rooms, so one code
        // keeps one colour across every room grid. Past the tenth distinct code the palette wraps:
        // the 11th code reuses the first colour.
        IBrush BrushFor(string code) =>
            codeBrush.TryGetValue(code, out var b) ? b
            : codeBrush[code] = new SolidColorBrush(Color.Parse(Palette[next++ % Palette.Length]));

        // Rooms is rebuilt from scratch after every save or arrange, so edited Rows and Cols that
        // were not saved are discarded.
        Rooms.Clear();
        foreach (var s in rooms)
        {
            var vm = new RoomGridVm { RoomId = s.RoomId, RoomName = s.RoomName, Rows = s.Rows, Cols = s.Cols };
            foreach (var c in s.Cells)
            {
                // A seat counts as occupied only when it has a candidate number. A code with no
                // number still renders with the empty brush.
                bool occupied = !string.IsNullOrEmpty(c.Sbd);
                vm.Cells.Add(new SeatCellVm
                {
                    Occupied = occupied,
                    HasMachine = c.HasMachine,
                    Sbd = c.Sbd ?? "",
                    Code = c.Code ?? "",
                    Background = !c.HasMachine ? NoMachineBrush
                                : occupied && !string.IsNullOrEmpty(c.Code) ? BrushFor(c.Code) : EmptyBrush,
                });
            }
            Rooms.Add(vm);
        }
        // With no rooms the status explains the empty view. Otherwise the previous status message
        // is kept.
        if (Rooms.Count == 0) Status = Loc.T("srv.this_subject_has_no_rooms_yet");
    }

    /// <summary>Save one room’s defined Rows × Columns (no reshuffle).</summary>
    [RelayCommand]
    private async Task SaveGrid(RoomGridVm? room)
    {
        // Busy guards against a second save or arrange starting while one is in flight. The
        // finally block always clears it, even when the save throws.
        if (room is null || Busy) return;
        Busy = true;
        try
        {
            // Negative rows or columns are clamped to 0 before saving, which leaves the room in
            // the unset state that GridText reports. The status line still shows the values as
            // typed.
            await _state.Server.SetRoomGridAsync(room.RoomId, Math.Max(0, room.Rows), Math.Max(0, room.Cols));
            Status = Loc.F("srv.saved_grid_for_room", room.Rows, room.Cols, room.RoomName);
            Load();
        }
        finally { Busy = false; }
    }

    public void ExportTo(string path)
    {
        _state.Server.ExportSeating(_subjectId, path);
        Status = Loc.F("srv.layout_exported", Path.GetFileName(path));
    }

    /// <summary>Arrange the subject's seating and assign test versions across its rooms.</summary>
    [RelayCommand]
    private async Task Arrange()
    {
        if (Busy) return;
        Busy = true;
        // The progress text is set before the await so it shows during the shuffle. Afterwards it
        // is replaced by the server's message or by the error.
        Status = Loc.T("srv.arranging_seating_and_assigning_test_ver");
        try
        {
            var result = await _state.Server.ArrangeSubjectAsync(_subjectId);
            Status = result.Message;
            Load();
        }
        catch (Exception ex) { Status = Loc.F("srv.seating_error", ex.Message); }
        finally { Busy = false; }
    }
}
