using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>One room × slot cell of the distribute grid: how many candidates go there.</summary>
public sealed partial class DistributeCellVm : ObservableObject
{
    public int RoomId { get; init; }
    public int? SlotId { get; init; }
    /// <summary>False where the room has no schedule in this slot.</summary>
    public bool IsActive { get; init; }
    public int Capacity { get; init; }
    [ObservableProperty] private int _count;
    public event Action? CountChanged;
    partial void OnCountChanged(int value) => CountChanged?.Invoke();
}

/// <summary>One room row of the distribute grid.</summary>
public sealed class DistributeRoomRow
{
    public string RoomName { get; init; } = "";
    public int Capacity { get; init; }
    public ObservableCollection<DistributeCellVm> Cells { get; } = new();
}

/// <summary>One slot checkbox of a test in the question bank.</summary>
public sealed partial class SlotToggle : ObservableObject
{
    public int? SlotId { get; init; }
    public string Name { get; init; } = "";
    [ObservableProperty] private bool _isChecked;
}
