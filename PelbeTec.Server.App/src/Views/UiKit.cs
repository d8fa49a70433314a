/*
 * Factory helpers that build the controls used across the app's code-built views. Most return a
 * control bound by path to the DataContext it inherits, so the same helper works with any view
 * model that has that property. Editable controls use the two-way binding from Two. Display text
 * uses the default binding. Row, Column, List and Page compose these into the standard layouts.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PelbeTec.Server.App.Views;

/// <summary>Bound controls for the pages and dialogs this app builds in code.</summary>
internal static class UiKit
{
    /// <summary>
    /// Two-way, so edits in the control are written back to the view model property.
    /// </summary>
    public static Binding Two(string path) => new(path) { Mode = BindingMode.TwoWay };

    /// <summary>
    /// Uses the default binding mode and wraps long text, unlike Label, which shows fixed text on
    /// one line.
    /// </summary>
    public static TextBlock Text(string path, double size = 13, FontWeight weight = FontWeight.Normal) =>
        new() { [!TextBlock.TextProperty] = new Binding(path), FontSize = size, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    public static TextBlock Label(string text, double size = 13, FontWeight weight = FontWeight.Normal) =>
        new() { Text = text, FontSize = size, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// A width of NaN leaves the box auto-sized. Left alignment stops it stretching across its
    /// container.
    /// </summary>
    public static TextBox Box(string path, string? placeholder = null, double width = double.NaN) =>
        new() { [!TextBox.TextProperty] = Two(path), PlaceholderText = placeholder, Width = width, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// The lower bound is 0 and no upper bound is set.
    /// </summary>
    public static NumericUpDown Number(string path, double width = 140) =>
        new() { [!NumericUpDown.ValueProperty] = Two(path), Width = width, Minimum = 0 };

    public static CheckBox Check(string path, string? text = null) =>
        new() { [!ToggleButton.IsCheckedProperty] = Two(path), Content = text };

    /// <summary>
    /// The items are a fixed list, and only the selected index is bound. The view model stores a
    /// position, not the item.
    /// </summary>
    public static ComboBox Choice(IEnumerable items, string indexPath, double width = 220) =>
        new() { ItemsSource = items, [!SelectingItemsControl.SelectedIndexProperty] = Two(indexPath), Width = width };

    /// <summary>
    /// Wires a plain click handler. Use Command instead when the view model exposes an ICommand.
    /// </summary>
    public static Button Button(string text, Action onClick)
    {
        var b = new Button { Content = text };
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Button Command(string text, string commandPath, object? parameter = null) =>
        new() { Content = text, [!Avalonia.Controls.Button.CommandProperty] = new Binding(commandPath), CommandParameter = parameter };

    /// <summary>
    /// Horizontal with 8 units between children. Column stacks vertically with 10.
    /// </summary>
    public static StackPanel Row(params Control[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        p.Children.AddRange(children);
        return p;
    }

    public static StackPanel Column(params Control[] children)
    {
        var p = new StackPanel { Spacing = 10 };
        p.Children.AddRange(children);
        return p;
    }

    /// <summary>A list bound to <paramref name="itemsPath"/>, each item drawn by <paramref name="build"/>, in a card.</summary>
    public static ItemsControl List<T>(string itemsPath, Func<T, Control> build) =>
        new() { [!ItemsControl.ItemsSourceProperty] = new Binding(itemsPath),
                ItemTemplate = new FuncDataTemplate<T>((item, _) => new Border
                {
                    Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.Parse("#E2E6ED")), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8), Margin = new Thickness(0, 0, 0, 6),
                    Child = item is null ? null : build(item),
                }) };

    /// <summary>A page: a title, a toolbar, then its scrolling body.</summary>
    public static Control Page(string title, Control toolbar, Control body)
    {
        var head = Column(Label(title, 20, FontWeight.SemiBold), toolbar);
        head.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(head, Dock.Top);
        return new DockPanel { Margin = new Thickness(24, 20), Children = { head, new ScrollViewer { Content = body } } };
    }
}
