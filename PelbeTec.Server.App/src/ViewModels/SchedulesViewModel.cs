using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using PelbeTec.Server.Core;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>One scheduled exam on the Schedules screen.</summary>
/// <param name="Subject">The exam's subject title.</param>
/// <param name="Rooms">The rooms it runs in.</param>
/// <param name="StudentCount">How many candidates are entered on the dashboard for this subject.</param>
public sealed record ScheduleSummary(string Subject, string Rooms, int StudentCount);

/// <summary>Every exam feeding the dashboard, and which rooms each one runs in.</summary>
public sealed class SchedulesViewModel : SectionViewModel
{
    public ObservableCollection<ScheduleSummary> Items { get; } = new();

    public SchedulesViewModel(AppState state) : base(state) => StartTimer(2000);

    protected override void Refresh()
    {
        // Id-to-name map built once per tick so each schedule lookup is a dictionary hit.
        var rooms = State.Server.Rooms().ToDictionary(r => r.Id, r => r.Name);
        var snap = State.Snapshot();

        Items.Clear();
        foreach (var s in State.Server.SubjectList())
        {
            var sch = State.Server.SchedulesOf(s.Id);
            // Rooms missing from the map show as "#id"; Distinct keeps a room listed once when
            // several schedules share it.
            string roomNames = string.Join(", ", sch.Select(x => rooms.TryGetValue(x.RoomId, out var n) ? n : $"#{x.RoomId}").Distinct());
            // Counted from one snapshot taken before the loop, so all rows reflect the same
            // moment.
            int students = snap.Candidates.Count(c => c.SubjectId == s.Id);
            // A subject with no schedules shows a localized placeholder instead of an empty room
            // list.
            Items.Add(new ScheduleSummary(s.Title, sch.Count == 0 ? Loc.T("srv.no_room_assigned") : roomNames, students));
        }
    }
}
