/*
 * Shows a subject's schedule as a list of checkboxes bound to Cells. A save command and two
 * buttons open the room picker and the slot dialog. After either dialog closes, the view model's
 * Load is called so the cells reflect new rooms or slots. The room picker searches library rooms,
 * creates a new room from a name and capacity, and closes only when its add step succeeds.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;
using static PelbeTec.Server.App.Views.UiKit;

namespace PelbeTec.Server.App.Views;

/// <summary>A subject's schedule: tick the rooms (and slots) it sits in; manage slots; add rooms from the library.</summary>
public sealed class SubjectScheduleView : UserControl
{
    public SubjectScheduleView()
    {
        // Local functions, so the DataContext and window are looked up at click time.
        SubjectScheduleViewModel? Vm() => DataContext as SubjectScheduleViewModel;
        Window? Owner() => TopLevel.GetTopLevel(this) as Window;
        // Load runs after the dialog closes whether or not rooms were added.
        var rooms = Button(Loc.T("srv.computer_rooms"), async () =>
        {
            if (Vm() is not { } vm || Owner() is not { } owner) return;
            await new RoomPickerDialog { DataContext = vm.BuildRoomPicker() }.ShowTracked(owner);
            vm.Load();
        });
        var slots = Button(Loc.T("srv.schedule"), async () =>
        {
            if (Vm() is not { } vm || Owner() is not { } owner) return;
            // The slot dialog shares this view's own view model rather than a separate one.
            await new AddSlotDialog { DataContext = vm }.ShowTracked(owner);
            vm.Load();
        });
        var cells = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Cells"),
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ScheduleCell>((c, _) => Check("IsChecked", c?.Label)),
        };
        // The Status text sits in the toolbar next to Save, so command results appear there.
        Content = new ScrollViewer { Content = Column(Row(rooms, slots, Command(Loc.T("srv.save"), "SaveCommand"), Text("Status")), cells) };
    }
}

/// <summary>Adds rooms of the library to the exam, or a new room to both.</summary>
public sealed class RoomPickerDialog : SimpleDialog
{
    public RoomPickerDialog() : base(Loc.T("srv.computer_rooms"), 560)
    {
        Body.Children.Add(Box("Search", Loc.T("common.search"), 260));
        Body.Children.Add(new ScrollViewer
        {
            MaxHeight = 320,
            Content = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Items"),
                ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<LibRoomPick>((r, _) => Check("IsSelected", r?.Display)),
            },
        });
        // The capacity box has no placeholder. The inline add creates a room through
        // AddNewCommand, separate from adding ticked rooms.
        Body.Children.Add(Row(Box("NewRoomName", Loc.T("srv.room_name"), 200), Box("NewRoomCapacity", null, 70), Command(Loc.T("srv.add"), "AddNewCommand")));
        Body.Children.Add(Text("Status"));
        AddButton(Loc.T("srv.add"), async () =>
        {
            // Closes only when adding the ticked rooms succeeds. Otherwise it stays open with
            // Status shown.
            if (DataContext is RoomPickerDialogViewModel vm && await vm.AddSelectedAsync()) Close();
        });
        AddButton(Loc.T("common.close"), Close);
    }
}
