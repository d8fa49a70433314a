/*
 * Shows a small modal question or notice, built in code. It returns which button closed it, and
 * closing it any other way counts as Cancel. Callers use one of three entry points: a yes/no
 * question, a three-way choice, or a notice with only an OK button. Each opening is reported to
 * telemetry by the dialog's name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views;

/// <summary>
/// The result of a ConfirmDialog; Cancel is also what a window closed without a button yields.
/// </summary>
public enum ConfirmResult { Cancel, Ok, Alt }

/// <summary>A small modal question or notice, built in code.</summary>
public sealed class ConfirmDialog : Window
{
    private ConfirmDialog(string title, string message, string? okText, string? cancelText, string? altText, bool danger)
    {
        Title = title;
        Width = 460; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // The buttons run alternative, then cancel, then OK, which leaves OK at the far right.
        if (altText != null) buttons.Children.Add(Make(altText, ConfirmResult.Alt));
        if (cancelText != null) buttons.Children.Add(Make(cancelText, ConfirmResult.Cancel));
        // A null OK text falls back to the literal "OK".
        var ok = Make(okText ?? "OK", ConfirmResult.Ok);
        // IsDefault lets Enter pick OK.
        ok.IsDefault = true;
        // A dangerous action gets a red OK button with white text.
        if (danger) { ok.Background = Brushes.Firebrick; ok.Foreground = Brushes.White; }
        buttons.Children.Add(ok);
        Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 14,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 16, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                buttons,
            },
        };
    }

    private Button Make(string text, ConfirmResult result)
    {
        var b = new Button { Content = text, MinWidth = 90 };
        b.Click += (_, _) => Close(result);
        return b;
    }

    /// <summary>
    /// Only an OK click gives true; cancelling or closing the window gives false.
    /// </summary>
    public static async Task<bool> AskAsync(Window owner, string title, string message, string? confirmText = null, bool danger = false)
        => await Show(owner, new ConfirmDialog(title, message, confirmText ?? Loc.T("srv.ok"), Loc.T("common.cancel"), null, danger)) == ConfirmResult.Ok;

    /// <summary>Three ways out: confirm, the alternative action, or cancel.</summary>
    public static Task<ConfirmResult> AskAsync(Window owner, string title, string message, string? confirmText, bool danger, string altText)
        => Show(owner, new ConfirmDialog(title, message, confirmText, Loc.T("common.cancel"), altText, danger));

    /// <summary>
    /// A null cancel text and a null alternative text leave OK as the only button.
    /// </summary>
    public static Task NotifyAsync(Window owner, string title, string message)
        => Show(owner, new ConfirmDialog(title, message, Loc.T("srv.ok"), null, null, false));

    private static async Task<ConfirmResult> Show(Window owner, ConfirmDialog d)
    {
        Telemetry.Track.Feature(nameof(ConfirmDialog));
        // A window closed without any button returns null, which is turned into Cancel.
        return await d.ShowDialog<ConfirmResult?>(owner) ?? ConfirmResult.Cancel;
    }
}
