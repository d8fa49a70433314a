/*
 * Lays out a room-by-slot grid from the schedule records and pre-fills a head count per cell so
 * that the counts add up to Total. The constructor builds slot headers and room rows in ascending
 * id order. Only room/slot pairs that have a scheduled slot become active cells, and those are
 * gathered slot by slot. AutoAllocate writes the starting counts, and each active cell's
 * CountChanged reruns Recompute. Recompute refreshes Assigned, which in turn drives SummaryText
 * and HasMismatch.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core.Content;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>科目卡片一键分配对话框的状态机与自动均分规则。</summary>
public sealed partial class SubjectDistributeDialogViewModel : ObservableObject
{
    /// <summary>
    /// Ascending slot ids; this sets the column order and decides which slots take the remainder.
    /// </summary>
    private readonly List<int> _slotOrder;
    /// <summary>
    /// Active cells ordered by slot, then by room row, which is the order AutoAllocate fills them.
    /// </summary>
    private readonly List<DistributeCellVm> _active = new();

    public int Total { get; }
    public ObservableCollection<string> SlotHeaders { get; } = new();
    public ObservableCollection<DistributeRoomRow> Rooms { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    [NotifyPropertyChangedFor(nameof(HasMismatch))]
    private int assigned;

    public bool Confirmed { get; private set; }
    public string SummaryText => Assigned == Total
        ? Loc.F("srv.candidates_in_total_all_allocated", Total, Assigned)
        : Loc.F("srv.candidates_in_total_allocated_difference", Total, Assigned, Assigned - Total);
    public bool HasMismatch => Assigned != Total;

    public SubjectDistributeDialogViewModel(
        IReadOnlyList<ScheduleRecord> schedules,
        IReadOnlyList<RoomRecord> allRooms,
        IReadOnlyList<SlotRecord> allSlots,
        int total)
    {
        Total = total;
        _slotOrder = schedules.Where(s => s.SlotId != null).Select(s => s.SlotId!.Value).Distinct().OrderBy(x => x).ToList();
        var roomOrder = schedules.Select(s => s.RoomId).Distinct().OrderBy(x => x).ToList();
        // ToDictionary throws if two records share an id.
        var slotById = allSlots.ToDictionary(s => s.Id);
        var roomById = allRooms.ToDictionary(r => r.Id);
        var active = new HashSet<(int R, int S)>(schedules.Where(s => s.SlotId != null).Select(s => (s.RoomId, s.SlotId!.Value)));

        foreach (int slotId in _slotOrder)
            SlotHeaders.Add(slotById.TryGetValue(slotId, out var slot)
                ? (string.IsNullOrWhiteSpace(slot.SlotTime) ? slot.Name : slot.Name + "\n" + slot.SlotTime)
                : Loc.F("common.slot_2", slotId));

        foreach (int roomId in roomOrder)
        {
            roomById.TryGetValue(roomId, out var room);
            // An unknown room gets capacity 0, which AutoAllocate treats as unlimited.
            int cap = room?.Capacity ?? 0;
            var row = new DistributeRoomRow { RoomName = room?.Name ?? Loc.F("srv.room_2", roomId), Capacity = cap };
            foreach (int slotId in _slotOrder)
            {
                bool isActive = active.Contains((roomId, slotId));
                var cell = new DistributeCellVm { RoomId = roomId, SlotId = slotId, IsActive = isActive, Capacity = cap };
                // Only active cells are subscribed, so inactive cells never affect Assigned.
                if (isActive) cell.CountChanged += Recompute;
                row.Cells.Add(cell);
            }
            Rooms.Add(row);
        }
        foreach (int slotId in _slotOrder)
            foreach (var row in Rooms)
                foreach (var cell in row.Cells)
                    if (cell.IsActive && cell.SlotId == slotId) _active.Add(cell);

        AutoAllocate();
        // Recomputes explicitly so Assigned matches the auto-filled counts before any edit.
        Recompute();
    }

    /// <summary>将总人数均分至各退试场次下的有效房间；上限 = 房间容量，余数按靠前场次优先 +1。</summary>
    private void AutoAllocate()
    {
        int slots = _slotOrder.Count;
        if (slots == 0) return;
        // For example, Total 10 over 3 slots gives base 3 and remainder 1, so the targets are 4,
        // 3, 3.
        int baseShare = Total / slots, rem = Total % slots;
        for (int si = 0; si < slots; si++)
        {
            int target = baseShare + (si < rem ? 1 : 0);
            var roomsInSlot = _active.Where(c => c.SlotId == _slotOrder[si]).ToList();
            if (roomsInSlot.Count == 0) continue;
            var counts = new int[roomsInSlot.Count];
            int assigned = 0;
            // Each pass adds one person per room that is not yet full. With capacities 1 and 5 and
            // a target of 4, the counts go 1,1, then 1,2, then 1,3.
            while (assigned < target)
            {
                bool progressed = false;
                for (int r = 0; r < roomsInSlot.Count && assigned < target; r++)
                {
                    if (roomsInSlot[r].Capacity <= 0 || counts[r] < roomsInSlot[r].Capacity)
                    {
                        counts[r]++; assigned++; progressed = true;
                    }
                }
                // A slot's shortfall is not moved to later slots; it shows up as HasMismatch.
                if (!progressed) break; // 当前退试场次所有房间均已达容量上限
            }
            for (int r = 0; r < roomsInSlot.Count; r++) roomsInSlot[r].Count = counts[r];
        }
    }

    private void Recompute() => Assigned = _active.Sum(c => c.Count);

    /// <summary>
    /// Leaves out cells with a count of 0.
    /// </summary>
    public IReadOnlyList<(int RoomId, int? SlotId, int Count)> Allocations()
        => _active.Where(c => c.Count > 0).Select(c => (c.RoomId, c.SlotId, c.Count)).ToList();

    public void Confirm() => Confirmed = true;
}
