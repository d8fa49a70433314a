/*
 * Windows for working with tests. A preview shows each version as the paper, a trial run shows the
 * paper as a candidate sees it, and a picker adds library tests to a subject. The two viewers
 * render their view model's DocumentHtml into a WebHost against the view model's base URI. They
 * render again each time the view model raises a change for DocumentHtml, so switching tab or font
 * size refreshes the page. The trial window disposes its view model when it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using PelbeTec.Hosting;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views;

/// <summary>A test and its versions, one tab each, shown as the paper.</summary>
public sealed class TestPreviewDialog : Window
{
    private readonly WebHost _web = new();

    public TestPreviewDialog()
    {
        Width = 980; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The selection is two-way, so picking a tab sets SelectedTab on the view model. That is
        // what triggers the new DocumentHtml.
        var tabs = new ComboBox { Width = 320, Margin = new Thickness(0, 0, 0, 8),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Tabs"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTab") { Mode = BindingMode.TwoWay },
            ItemTemplate = new FuncDataTemplate<TestTabVm>((t, _) => new TextBlock { Text = t?.Name }) };
        var top = UiKit.Row(tabs, UiKit.Button(Loc.T("common.close"), Close));
        DockPanel.SetDock(top, Dock.Top);
        Content = new DockPanel { Margin = new Thickness(12), Children = { top, _web } };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not TestPreviewDialogViewModel vm) return;
        Show(vm);
        // The page is redrawn only when the view model announces a new DocumentHtml. Other
        // property changes are ignored.
        vm.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(vm.DocumentHtml)) Show(vm); };
    }

    private void Show(TestPreviewDialogViewModel vm)
    {
        // Empty HTML is skipped, leaving the previous page in place. The base URI lets relative
        // links in the paper resolve.
        if (vm.DocumentHtml.Length > 0) _web.NavigateToString(vm.DocumentHtml, new Uri(vm.BaseUri));
    }
}

/// <summary>A trial run of a test: the paper as a candidate sees it, with the font size.</summary>
public sealed class TrialExamDialog : Window
{
    private readonly WebHost _web = new();

    public TrialExamDialog()
    {
        Width = 980; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Font size runs from 12 to 28, written back to FontSize on the view model.
        var size = new Slider { Minimum = 12, Maximum = 28, Width = 200, [!RangeBase.ValueProperty] = new Binding("FontSize") { Mode = BindingMode.TwoWay } };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 0, 0, 8),
            Children = { new TextBlock { [!TextBlock.TextProperty] = new Binding("Summary"), VerticalAlignment = VerticalAlignment.Center }, size, UiKit.Button(Loc.T("common.close"), Close) } };
        DockPanel.SetDock(top, Dock.Top);
        Content = new DockPanel { Margin = new Thickness(12), Children = { top, _web } };
        // Disposes the view model, if it is disposable, once the window has closed.
        Closed += (_, _) => (DataContext as IDisposable)?.Dispose();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not TrialExamDialogViewModel vm) return;
        Title = vm.TestName;
        Show(vm);
        vm.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(vm.DocumentHtml)) Show(vm); };
    }

    /// <summary>
    /// Navigates on every call, against the view model's BaseUrl.
    /// </summary>
    private void Show(TrialExamDialogViewModel vm) => _web.NavigateToString(vm.DocumentHtml, new Uri(vm.BaseUrl));
}

/// <summary>Tick tests of the library and add them to the subject.</summary>
public sealed class TestPickerDialog : Window
{
    /// <summary>
    /// Built from plain controls rather than the shared dialog base. Item checkboxes bind
    /// IsSelected and Display on each LibTestPick.
    /// </summary>
    public TestPickerDialog()
    {
        Width = 620; Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var search = new TextBox { Watermark = Loc.T("common.search"), Margin = new Thickness(0, 0, 0, 8), [!TextBox.TextProperty] = new Binding("Search") { Mode = BindingMode.TwoWay } };
        var list = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Items"),
            ItemTemplate = new FuncDataTemplate<LibTestPick>((_, _) => new CheckBox {
                [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected") { Mode = BindingMode.TwoWay },
                [!ContentControl.ContentProperty] = new Binding("Display") }) };
        var add = new Button { Content = Loc.T("srv.add"), IsDefault = true };
        var close = new Button { Content = Loc.T("common.close"), IsCancel = true };
        // Closes only when the view model reports the add succeeded. Otherwise Status shows the
        // reason.
        add.Click += async (_, _) => { if (DataContext is TestPickerDialogViewModel vm && await vm.AddSelectedAsync()) Close(); };
        close.Click += (_, _) => Close();
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0),
            Children = { new TextBlock { [!TextBlock.TextProperty] = new Binding("Status"), VerticalAlignment = VerticalAlignment.Center }, add, close } };
        DockPanel.SetDock(search, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // Search is docked top and buttons bottom, so the scrolling list fills the middle.
        Content = new DockPanel { Margin = new Thickness(12), Children = { search, bottom, new ScrollViewer { Content = list } } };
    }
}
