/*
 * Builds the Settings page in code, with the organisation panel on top. Below it is a grid of
 * numeric and check inputs bound two-way to the view model's DurationMinutes and its Defaults
 * object, then a save button with a status text. Labels and the button text are bound through
 * TExtension rather than set once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using PelbeTec.Hosting.Localization;

namespace PelbeTec.Server.App.Views;

/// <summary>The Settings page: the organisation panel, then the defaults of a new subject.</summary>
public sealed class ConfigView : UserControl
{
    public ConfigView()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("220,200"), RowSpacing = 8 };
        // Labels follow the language picked on this page without leaving it.
        void Row(string key, Control input)
        {
            // The new row's index is the current row count, so fields stack in the order Row is
            // called.
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // ProvideValue returns a binding rather than a fixed string.
            var t = new TextBlock { [!TextBlock.TextProperty] = (BindingBase)new TExtension(key).ProvideValue(null!), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(t, r); Grid.SetRow(input, r); Grid.SetColumn(input, 1);
            grid.Children.Add(t); grid.Children.Add(input);
        }
        // Values cannot go below 0, and changes flow back to the bound property.
        NumericUpDown Num(string path) => new() { Minimum = 0, [!NumericUpDown.ValueProperty] = new Binding(path) { Mode = BindingMode.TwoWay } };
        Row("srv.duration_minutes", Num("DurationMinutes"));
        Row("srv.max_score", Num("Defaults.MaxScore"));
        Row("srv.pass_score", Num("Defaults.PassScore"));
        Row("srv.decimal_places", Num("Defaults.RoundDigit"));
        Row("srv.kiosk_mode", new CheckBox { [!CheckBox.IsCheckedProperty] = new Binding("Defaults.KioskMode") { Mode = BindingMode.TwoWay } });
        var save = new Button { [!ContentProperty] = (BindingBase)new TExtension("srv.save").ProvideValue(null!), [!Button.CommandProperty] = new Binding("SaveDefaultsCommand") };
        Content = new ScrollViewer { Content = new StackPanel { Margin = new Thickness(20), Spacing = 16, Children =
        {
            new OrgConfigView { [!DataContextProperty] = new Binding("Org") },
            grid,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { save, new TextBlock { [!TextBlock.TextProperty] = new Binding("Status") } } },
        } } };
    }
}
