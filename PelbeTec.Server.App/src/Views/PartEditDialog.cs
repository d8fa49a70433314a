/*
 * Edits one question's HTML text and score in a window whose fields bind to Html and Score on its
 * view model. Save calls the view model's Confirm and closes. Cancel closes without calling
 * Confirm.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views;

/// <summary>Edits one question of a test: its content (HTML) and score.</summary>
public sealed class PartEditDialog : Window
{
    public PartEditDialog()
    {
        Width = 640; Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var html = new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, [!TextBox.TextProperty] = new Binding("Html") };
        // Scores cannot go below 0, and the arrows step by a quarter point, for example 1.00 to
        // 1.25.
        var score = new NumericUpDown { Width = 140, Minimum = 0, Increment = 0.25m, [!NumericUpDown.ValueProperty] = new Binding("Score") };
        var ok = new Button { Content = Loc.T("srv.save"), IsDefault = true };
        var cancel = new Button { Content = Loc.T("common.cancel"), IsCancel = true };
        // IsDefault and IsCancel let Enter and Escape trigger these two handlers.
        ok.Click += (_, _) => { (DataContext as PartEditDialogViewModel)?.Confirm(); Close(); };
        cancel.Click += (_, _) => Close();
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0), Children = { score, ok, cancel } };
        DockPanel.SetDock(bottom, Dock.Bottom);
        // The bottom bar is docked first, so the HTML box, as the last child, fills the rest.
        Content = new DockPanel { Margin = new Thickness(16), Children = { bottom, html } };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is PartEditDialogViewModel vm) Title = $"#{vm.Ordinal}";
    }
}
