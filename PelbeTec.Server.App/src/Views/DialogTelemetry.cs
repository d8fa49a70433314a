using Avalonia.Controls;

namespace PelbeTec.Server.App.Views;

/// <summary>Shows a dialog modally and reports which dialog was opened (its name only).</summary>
public static class DialogTelemetry
{
    public static Task ShowTracked(this Window dialog, Window owner)
    {
        Report(dialog);
        return dialog.ShowDialog(owner);
    }

    public static Task<T> ShowTracked<T>(Window dialog, Window owner)
    {
        Report(dialog);
        return dialog.ShowDialog<T>(owner);
    }

    private static void Report(Window dialog)
    {
        try { Telemetry.Track.Feature(dialog.GetType().Name); } catch { }
    }
}
