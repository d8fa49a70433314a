using System;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace PelbeTec.Server.App.Views;

public partial class ShutdownProgressDialog : Window
{
    private bool _done;

    public ShutdownProgressDialog()
    {
        InitializeComponent();
        Closing += (_, e) =>
        {
            // The user cannot close it manually during shutdown.
            if (!_done) e.Cancel = true;
        };
    }

    /// <summary>Show the dialog, run the given shutdown work, then close.</summary>
    public static async Task RunAsync(Window owner, string title, string message,
        Func<Task> work)
    {
        var dlg = new ShutdownProgressDialog();
        dlg.TitleText.Text = title;
        dlg.MsgText.Text = message;
        dlg.Show(owner);
        // Let the window actually paint before we start blocking work.
        await Task.Yield();
        try
        {
            // Any exception from the work is swallowed, so shutdown continues and the dialog
            // always closes.
            await work();
        }
        catch
        {
            // best-effort; continue to exit
        }
        finally
        {
            // Set this before Close, or the Closing handler cancels the close and the window stays
            // open.
            dlg._done = true;
            dlg.Close();
        }
    }
}
