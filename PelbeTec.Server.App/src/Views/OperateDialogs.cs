/*
 * Dialogs for working on one subject, each built in code and bound by property path to whatever
 * view model is set as its DataContext. Pickers close themselves with a chosen key, or after their
 * view model's add or confirm step. The report windows share a WebHost and a top button bar. They
 * render HTML whenever their DataContext changes, and they ask LicenseGate before printing or
 * exporting. Options, counts and status text all come from bindings, so a view model must expose
 * the property names used here.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using PelbeTec.Hosting;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;
using static PelbeTec.Server.App.Views.UiKit;

namespace PelbeTec.Server.App.Views;

/// <summary>A list of choices; closes with the key of the one picked (null when closed).</summary>
public sealed class ActionPickerDialog : SimpleDialog
{
    /// <summary>
    /// Each choice becomes a full-width button that closes the dialog with its key. The extra close
    /// button at the end closes it with null, so callers can tell a pick from a dismissal.
    /// </summary>
    private ActionPickerDialog(string title, IEnumerable<(string Key, string Label)> choices) : base(title, 420)
    {
        foreach (var (key, label) in choices)
        {
            var b = Button(label, () => Close(key));
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            Body.Children.Add(b);
        }
        AddButton(Loc.T("common.close"), () => Close(null));
    }

    /// <summary>
    /// Keys keep their given order. A key that matches none of the listed report names falls
    /// through to the practical-task essay ZIP export label.
    /// </summary>
    public static ActionPickerDialog Reports(IReadOnlyList<string> keys) => new(Loc.T("srv.reports"), keys.Select(k => (k, k switch
    {
        "entry-card" => Loc.T("srv.entry_card"),
        "candidate-list" => Loc.T("srv.candidate_list"),
        "score-sheet" => Loc.T("srv.score_sheet"),
        "answer-sheet" => Loc.T("srv.answer_sheet"),
        "stats" => Loc.T("srv.score_distribution"),
        "analysis" => Loc.T("srv.item_analysis"),
        "student-analysis" => Loc.T("srv.student_analysis"),
        _ => Loc.T("srv.export_practical_task_essay_work_zip"),
    })));

    /// <summary>
    /// The caller gets back "manual", "library", "excel" or null, and branches on that string.
    /// </summary>
    public static ActionPickerDialog AddCandidate() => new(Loc.T("srv.add_candidate"),
        [("manual", Loc.T("srv.add_candidate")), ("library", Loc.T("srv.candidate_library")), ("excel", Loc.T("srv.import_excel"))]);
}

/// <summary>A page of HTML (a report) with print.</summary>
public class HtmlReportDialog : Window
{
    /// <summary>
    /// Protected so derived dialogs render into the same host and add their own buttons to the bar.
    /// </summary>
    protected readonly WebHost Web = new();
    protected readonly StackPanel Bar = Row();

    public HtmlReportDialog()
    {
        Width = 1000; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Bar.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        // The print script runs only when the licence gate allows export. A refusal leaves the
        // page as it is.
        Bar.Children.Add(Button(Loc.T("srv.print"), async () => { if (await LicenseGate.RequireExportReportAsync(this)) await Web.InvokeScript("window.print()"); }));
        Bar.Children.Add(Button(Loc.T("common.close"), Close));
        DockPanel.SetDock(Bar, Dock.Top);
        Content = new DockPanel { Margin = new Avalonia.Thickness(12), Children = { Bar, Web } };
    }

    /// <summary>
    /// Every page goes through the copy guard before it is shown. Derived dialogs should call this
    /// rather than navigating the host directly, or the guard is skipped.
    /// </summary>
    protected void Show(string html) => Web.NavigateToString(LicenseGate.ApplyCopyGuard(html));
}

/// <summary>Score statistics of a subject (its compiled HTML).</summary>
public sealed class SubjectStatsDialog : HtmlReportDialog
{
    public SubjectStatsDialog() => Title = Loc.T("srv.score_distribution");

    /// <summary>
    /// Only a string DataContext is shown. Any other value leaves the page blank.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is string html) Show(html);
    }
}

/// <summary>A table report (candidate list, score sheet) from its saved template, with Excel export.</summary>
public sealed class TableReportViewDialog : HtmlReportDialog
{
    public TableReportViewDialog()
    {
        // Inserting at index 1 places Excel between Print and Close.
        Bar.Children.Insert(1, Button("Excel", async () =>
        {
            // Does nothing when the DataContext is not the designer view model or when the licence
            // gate refuses.
            if (DataContext is not ReportDesignerViewModel vm || !await LicenseGate.RequireExportReportAsync(this)) return;
            var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = vm.SuggestedFileName, DefaultExtension = "xlsx" });
            // A cancelled picker gives a null file, and a non-local file gives no path. In both
            // cases nothing is exported.
            if (f?.TryGetLocalPath() is { } path) vm.ExportExcel(path);
        }));
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The title and page are rebuilt from the saved template each time a view model is
        // assigned.
        if (DataContext is ReportDesignerViewModel vm) { Title = vm.Title; Show(vm.CompileSaved()); }
    }
}

/// <summary>Tick students of the library and add them to the subject.</summary>
public sealed class StudentPickerDialog : SimpleDialog
{
    public StudentPickerDialog() : base(Loc.T("srv.candidate_library"), 600)
    {
        Body.Children.Add(Row(Box("Search", Loc.T("common.search"), 240),
            new ComboBox { [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Groups"), [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = Two("SelectedGroup"), Width = 140 },
            Check("AllChecked")));
        Body.Children.Add(new ScrollViewer
        {
            MaxHeight = 380,
            Content = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Items"),
                ItemTemplate = new FuncDataTemplate<LibStudentPick>((s, _) => Row(Check("IsSelected", s?.Display), new TextBlock { Text = s?.AlreadyText })),
            },
        });
        Body.Children.Add(Text("Status"));
        // The dialog closes only when adding reports success. Otherwise it stays open so the bound
        // Status line can explain why.
        AddButton(Loc.T("srv.add"), async () => { if (DataContext is StudentPickerDialogViewModel vm && await vm.AddSelectedAsync()) Close(); });
        AddButton(Loc.T("common.close"), Close);
    }
}

/// <summary>Split the subject's candidates over its rooms and slots.</summary>
public sealed class SubjectDistributeDialog : SimpleDialog
{
    public SubjectDistributeDialog() : base(Loc.T("srv.distribute"), 640)
    {
        Body.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Rooms"),
            ItemTemplate = new FuncDataTemplate<DistributeRoomRow>((r, _) => Row(Label(r?.RoomName ?? "", 13, Avalonia.Media.FontWeight.SemiBold),
                new ItemsControl
                {
                    ItemsSource = r?.Cells,
                    ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }),
                    ItemTemplate = new FuncDataTemplate<DistributeCellVm>((c, _) =>
                    {
                        var n = Number("Count", 110);
                        // A cell that is not active gets a disabled count box. Its Count binding
                        // still resolves against the cell, because the template's DataContext is
                        // that cell.
                        n.IsEnabled = c?.IsActive == true;
                        return n;
                    }),
                })),
        });
        Body.Children.Add(Text("SummaryText"));
        // If the DataContext is not this view model, OK just closes without confirming.
        AddButton(Loc.T("srv.ok"), () => { (DataContext as SubjectDistributeDialogViewModel)?.Confirm(); Close(); });
        AddButton(Loc.T("common.cancel"), Close);
    }
}

/// <summary>Pick one option (a room, a slot) for the selected candidates.</summary>
public sealed class PickOneDialog : SimpleDialog
{
    /// <summary>
    /// Starts with an empty title. The heading comes from the view model once it is assigned.
    /// </summary>
    public PickOneDialog() : base("", 420)
    {
        Body.Children.Add(Text("ScopeText"));
        Body.Children.Add(new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Options"),
            [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = Two("SelectedOption"),
            ItemTemplate = new FuncDataTemplate<PickOption>((o, _) => new TextBlock { Text = o?.Label }),
            Width = 300,
        });
        AddButton(Loc.T("srv.ok"), () => { (DataContext as PickOneDialogViewModel)?.Confirm(); Close(); });
        AddButton(Loc.T("common.cancel"), Close);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is PickOneDialogViewModel vm) Title = vm.Heading;
    }
}
