using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>
/// Dialog for adding rooms to the current exam — library rooms (tick, one or
/// many) or a newly created one. Sets Changed on success so the caller
/// refreshes, and reports a failure in the status line.
/// </summary>
public sealed partial class RoomPickerDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly HashSet<string> _memberNames;     // already in the exam
    private bool _resettingAll;

    /// <summary>Flipped only inside <see cref="AddSelectedAsync"/> (the caller's view
    /// refreshes).</summary>
    public bool Changed { get; private set; }

    private List<LibRoomPick> _all = new();
    public ObservableCollection<LibRoomPick> Items { get; } = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _allChecked;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;

    // Add a fresh room to the library
    [ObservableProperty] private string _newRoomName = "";
    [ObservableProperty] private string _newRoomCapacity = "40";
    public List<string> AddedNames { get; } = new();

    public RoomPickerDialogViewModel(AppState state, HashSet<string> memberNames)
    {
        _state = state; _memberNames = memberNames;
        // The load is not awaited, so Items stays empty until the library rooms arrive.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var rooms = await _state.Library.RoomsAsync();
        _all = rooms.Select(r => new LibRoomPick
        {
            Name = r.Name, Capacity = r.Capacity, Rows = r.Rows, Cols = r.Cols,
            Layout = r.Layout, AlreadyIn = _memberNames.Contains(r.Name),
        }).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var q = Search.Trim();
        Items.Clear();
        foreach (var r in _all)
            if (q.Length == 0 || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) Items.Add(r);
        // The select-all box resets on every filter without unticking any room; ticks on rooms
        // hidden by the search stay set and are still counted and added.
        _resettingAll = true;
        try { AllChecked = false; }
        finally { _resettingAll = false; }
        UpdateStatus();
    }
    partial void OnSearchChanged(string value) => ApplyFilter();

    partial void OnAllCheckedChanged(bool value)
    {
        if (_resettingAll) return;
        // Rooms already in the exam are never ticked.
        foreach (var r in Items.Where(r => !r.AlreadyIn)) r.IsSelected = value;
        UpdateStatus();
    }

    private void UpdateStatus() =>
        Status = Loc.F("srv.rooms_selected", Items.Count, _all.Count(r => r.IsSelected && !r.AlreadyIn));

    /// <summary>Add the ticked library rooms to the exam — one click can add many.
    /// Changed goes true only on success; a failure shows "Error: {0}".</summary>
    public async Task<bool> AddSelectedAsync()
    {
        // Blocks a second click while earlier adds are still being awaited.
        if (Busy) return false;
        var picked = _all.Where(r => r.IsSelected && !r.AlreadyIn).ToList();
        if (picked.Count == 0) { Status = Loc.T("srv.no_rooms_selected"); return false; }
        Busy = true;
        try
        {
            var examNames = _state.Server.Rooms().Select(r => r.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Rooms the exam already holds under the same name are not added again.
            foreach (var r in picked)
            {
                // Names are compared ignoring case here, so "Hall A" and "hall a" count as one
                // room.
                if (!examNames.Contains(r.Name))
                    await _state.Server.AddRoomAsync(r.Name, r.Capacity, null, r.Rows, r.Cols, r.Layout);
                // Rooms skipped as already present are still recorded in AddedNames.
                AddedNames.Add(r.Name);
            }
            // Reached only when no add threw.
            Changed = true;
            return true;
        }
        catch (Exception ex) { Status = Loc.F("common.error", ex.Message); return false; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task AddNew()
    {
        var name = (NewRoomName ?? "").Trim();
        if (name.Length == 0) { Status = Loc.T("srv.enter_a_room_name"); return; }
        // Empty, non-numeric, zero or negative input falls back to 40, so "abc" or "-3" gives 40.
        int cap = int.TryParse((NewRoomCapacity ?? "").Trim(), out var c) && c > 0 ? c : 40;
        // The new room starts with a 0 x 0 grid and no layout.
        await _state.Library.AddRoomIfMissingAsync(name, cap, 0, 0, null);
        NewRoomName = ""; NewRoomCapacity = "40";
        // Reloading builds new rows, so earlier ticks are cleared and the new room shows in the
        // list.
        await LoadAsync();
        Status = Loc.F("srv.added_to_the_library", name);
    }
}
