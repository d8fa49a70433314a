using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>A slot of the exam in the slot manager.</summary>
public sealed record SlotMgmtRow(int Id, string Label);

/// <summary>One room × slot place a subject may sit in.</summary>
public sealed partial class ScheduleCell : ObservableObject
{
    public int RoomId { get; init; }
    public int? SlotId { get; init; }
    public string Label { get; init; } = "";
    [ObservableProperty] private bool _isChecked;
}

/// <summary>
/// A subject's schedule: which of the exam's rooms it sits in, in which slots; and the exam's
/// slots (add, remove) and rooms (added from the library).
/// </summary>
public sealed partial class SubjectScheduleViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;

    public ObservableCollection<SlotMgmtRow> Slots { get; } = new();
    public ObservableCollection<ScheduleCell> Cells { get; } = new();
    [ObservableProperty] private string _newSlotName = "";
    [ObservableProperty] private string _newSlotTime = "";
    [ObservableProperty] private string _status = "";

    public SubjectScheduleViewModel(AppState state, int subjectId)
    {
        _state = state; _subjectId = subjectId;
        Load();
    }

    /// <summary>Rooms × slots (or rooms alone while the exam has no slot), ticked where the subject sits.</summary>
    public void Load()
    {
        var slots = _state.Server.Slots();
        Slots.Clear();
        foreach (var s in slots)
            Slots.Add(new SlotMgmtRow(s.Id, string.IsNullOrWhiteSpace(s.SlotTime) ? s.Name : $"{s.Name} · {s.SlotTime}"));
        var taken = _state.Server.SchedulesOf(_subjectId).Select(x => (x.RoomId, x.SlotId)).ToHashSet();
        Cells.Clear();
        foreach (var r in _state.Server.Rooms())
        {
            if (slots.Count == 0)
                Cells.Add(new ScheduleCell { RoomId = r.Id, Label = r.Name, IsChecked = taken.Contains((r.Id, null)) });
            foreach (var s in slots)
                Cells.Add(new ScheduleCell { RoomId = r.Id, SlotId = s.Id, Label = $"{r.Name} · {s.Name}", IsChecked = taken.Contains((r.Id, s.Id)) });
        }
    }

    [RelayCommand]
    private async Task AddSlot()
    {
        var name = NewSlotName.Trim();
        if (name.Length == 0) return;
        await _state.Server.AddSlotAsync(name, "", NewSlotTime.Trim());
        NewSlotName = ""; NewSlotTime = "";
        Load();
    }

    [RelayCommand]
    private async Task RemoveSlot(SlotMgmtRow? row)
    {
        if (row is null) return;
        await _state.Server.DeleteSlotAsync(row.Id);
        Load();
    }

    [RelayCommand]
    private async Task Save()
    {
        var items = Cells.Where(c => c.IsChecked).Select(c => (c.RoomId, c.SlotId, "")).ToList();
        await _state.Server.SaveSchedulesAsync(_subjectId, items);
        Status = Loc.T("srv.saved");
    }

    public RoomPickerDialogViewModel BuildRoomPicker() =>
        new(_state, _state.Server.Rooms().Select(r => r.Name).ToHashSet());
}
