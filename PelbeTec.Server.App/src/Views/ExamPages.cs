/*
 * Builds the exam pages in code with UiKit helpers. They are the subjects list, a subject's
 * settings form, seating grids per room, the schedule summary and the candidate passwords page,
 * plus the password-mode dialog. Named paths bind to each page's view model. Button handlers look
 * up the view model through DataContext when clicked, then call its commands or methods.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PelbeTec.Hosting.Localization;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;
using static PelbeTec.Server.App.Views.UiKit;

namespace PelbeTec.Server.App.Views;

/// <summary>The exam's subjects with live counts; add one, open one.</summary>
public sealed class ExamSubjectsView : UserControl
{
    public ExamSubjectsView()
    {
        // The view model is read at click time, so it can be assigned after the view is built.
        ExamSubjectsViewModel? Vm() => DataContext as ExamSubjectsViewModel;
        Content = Page(Loc.T("common.subject_2"),
            Row(Box("NewTitle", Loc.T("srv.subject_name"), 320), Command(Loc.T("srv.add"), "AddSubjectCommand"), Text("Status")),
            List<SubjectRowViewModel>("Subjects", row => Row(
                Text("Data.Title", 15, FontWeight.SemiBold),
                new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Data.Status") { Converter = new StatusLabelConverter() }, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "", [!TextBlock.TextProperty] = new Avalonia.Data.MultiBinding
                {
                    StringFormat = Loc.T("srv.subject_counts"),
                    Bindings = { new Avalonia.Data.Binding("Data.Total"), new Avalonia.Data.Binding("Data.Testing"), new Avalonia.Data.Binding("Data.Finished"),
                                 new Avalonia.Data.Binding("Data.Online"), new Avalonia.Data.Binding("Data.DurationMin") },
                }, VerticalAlignment = VerticalAlignment.Center },
                Button(Loc.T("srv.open"), () => Vm()?.OpenCommand.Execute(row)))));
    }
}

/// <summary>A subject's configuration form.</summary>
public sealed class SubjectInfoView : UserControl
{
    public SubjectInfoView()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("200,*"), RowSpacing = 8, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        void Field(string label, Control input)
        {
            // Each call adds a row, using the current row count as its index.
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var t = Label(label);
            Grid.SetRow(t, r); Grid.SetRow(input, r); Grid.SetColumn(input, 1);
            grid.Children.Add(t); grid.Children.Add(input);
        }
        Field(Loc.T("srv.subject_name"), Box("Title"));
        // The combo box binds the selected index, not the item, so TimeMode follows the position
        // within TimeModes.
        Field(Loc.T("srv.time_mode"), new ComboBox { [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("TimeModes"), [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedIndexProperty] = Two("TimeMode"), Width = 220 });
        Field(Loc.T("srv.duration_minutes"), Number("DurationMinutes"));
        Field(Loc.T("srv.display_mode"), new ComboBox { [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("DisplayModes"), [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedIndexProperty] = Two("DisplayLayout"), Width = 220 });
        Field(Loc.T("srv.kiosk_mode"), Check("KioskMode"));
        Field(Loc.T("srv.max_score"), Number("MaxScore"));
        Field(Loc.T("srv.pass_score"), Number("PassScore"));
        Field(Loc.T("srv.round_rule"), Choice(new[] { Loc.T("srv.round_decimal_places"), Loc.T("srv.round_quarter"), Loc.T("srv.round_half") }, "RoundRule"));
        Field(Loc.T("srv.decimal_places"), Number("RoundDigit"));
        Field(Loc.T("srv.result_view"), Choice(new[] { Loc.T("srv.result_none"), Loc.T("srv.result_total"), Loc.T("srv.result_detail"), Loc.T("srv.result_detail_answers") }, "ViewScore"));
        Content = new ScrollViewer { Content = Column(grid, Row(Command(Loc.T("srv.save"), "SaveCommand"), Text("Status"))) };
    }
}

/// <summary>Seating of a subject: each room's grid, arrange (shuffle + versions), export.</summary>
public sealed class SubjectSeatingView : UserControl
{
    public SubjectSeatingView()
    {
        SubjectSeatingViewModel? Vm() => DataContext as SubjectSeatingViewModel;
        var export = Button(Loc.T("srv.export"), async () =>
        {
            // Export needs both a top-level window and the seating view model, and does nothing
            // without them.
            if (TopLevel.GetTopLevel(this) is not { } top || Vm() is not { } vm) return;
            var f = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { DefaultExtension = "xlsx", SuggestedFileName = "seating.xlsx" });
            // Nothing is exported when the picker is cancelled or the chosen file has no local
            // path.
            if (f?.TryGetLocalPath() is { } path) vm.ExportTo(path);
        });
        Content = new ScrollViewer { Content = Column(
            Row(Command(Loc.T("srv.arrange"), "ArrangeCommand"), export, Text("Status")),
            List<RoomGridVm>("Rooms", room => Column(
                Row(Label(room.RoomName, 15, FontWeight.SemiBold), Text("GridText"), Number("Rows", 110), Label("×"), Number("Cols", 110),
                    Button(Loc.T("srv.save"), () => Vm()?.SaveGridCommand.Execute(room))),
                new ItemsControl
                {
                    ItemsSource = room.Cells,
                    ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new Avalonia.Controls.Primitives.UniformGrid { Columns = Math.Max(1, room.Cols) }),
                    ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<SeatCellVm>((c, _) => new Border
                    {
                        Background = c?.Background, Margin = new Avalonia.Thickness(2), Padding = new Avalonia.Thickness(4), MinHeight = 34,
                        BorderBrush = Brushes.LightGray, BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(4),
                        Child = new TextBlock { Text = c is null ? "" : c.Sbd + "\n" + c.Code, FontSize = 11 },
                    }),
                }))) };
    }
}

/// <summary>Each subject's rooms and candidate count.</summary>
public sealed class SchedulesView : UserControl
{
    public SchedulesView() => Content = Page(Loc.T("srv.schedule"), new Panel(),
        List<ScheduleSummary>("Items", s => Row(Label(s.Subject, 15, FontWeight.SemiBold), Label(s.Rooms), Label(s.StudentCount.ToString()))));
}

/// <summary>The exam's candidates with their passwords: one at a time or all by a mode.</summary>
public sealed class StudentsPasswordView : UserControl
{
    public StudentsPasswordView()
    {
        StudentsPasswordViewModel? Vm() => DataContext as StudentsPasswordViewModel;
        var byMode = Button(Loc.T("srv.password"), async () =>
        {
            // The password dialog needs a Window as owner, so nothing happens without one.
            if (TopLevel.GetTopLevel(this) is not Window owner || Vm() is not { } vm) return;
            var d = vm.BuildPasswordDialog();
            await new PasswordModeDialog { DataContext = d }.ShowTracked(owner);
            // The chosen mode is applied only when the dialog view model reports Confirmed, so a
            // cancel changes nothing.
            if (d.Confirmed) await vm.ApplyPasswordModeAsync(d);
        });
        Content = Page(Loc.T("srv.candidates_2"), Row(Box("Search", Loc.T("common.search"), 260), byMode, Text("Status")),
            List<StudentPwRow>("Students", r => Row(
                Label(r.Code, 13, FontWeight.SemiBold), Label(r.FullName), Label(r.SubjectCount.ToString()),
                new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("HasPassword") { Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, string>(b => Loc.T(b ? "srv.password_is_set" : "srv.no_password_set")) }, VerticalAlignment = VerticalAlignment.Center },
                Box("NewPassword", Loc.T("srv.password"), 160),
                Button(Loc.T("srv.save"), () => Vm()?.SavePasswordCommand.Execute(r)))));
    }
}

/// <summary>Sets passwords by a mode: by code, date of birth, one fixed value, or random.</summary>
public sealed class PasswordModeDialog : SimpleDialog
{
    public PasswordModeDialog() : base(Loc.T("srv.password"))
    {
        Body.Children.Add(Text("ScopeText"));
        Body.Children.Add(new ComboBox { [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Modes"), [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = Two("SelectedMode"),
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<PasswordModeItem>((m, _) => new TextBlock { Text = m?.Label }), Width = 300 });
        Body.Children.Add(Text("Hint"));
        var fixedBox = Box("FixedValue");
        // The fixed-value box is shown only while IsFixed is true.
        fixedBox.Bind(IsVisibleProperty, new Avalonia.Data.Binding("IsFixed"));
        Body.Children.Add(fixedBox);
        var overwrite = Check("Overwrite", Loc.T("srv.overwrite"));
        // The overwrite check box is shown only while ShowOverwriteOption is true.
        overwrite.Bind(IsVisibleProperty, new Avalonia.Data.Binding("ShowOverwriteOption"));
        Body.Children.Add(overwrite);
        // OK calls Confirm on the dialog view model before closing, while Cancel closes without
        // calling it.
        AddButton(Loc.T("srv.ok"), () => { (DataContext as PasswordModeDialogViewModel)?.Confirm(); Close(); });
        AddButton(Loc.T("common.cancel"), Close);
    }
}
