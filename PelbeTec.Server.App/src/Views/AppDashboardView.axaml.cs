/*
 * Code-behind for the dashboard view, wiring clicks on the QR image, the upgrade button and the
 * help button to dialogs or external programs. Each handler looks up its host Window and reads the
 * dashboard view model from DataContext, doing nothing if they are missing. Help opens a bundled
 * PDF and falls back to an online guide.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;
using PelbeTec.Telemetry;
using System;
using System.Diagnostics;
using System.IO;

namespace PelbeTec.Server.App.Views;

public partial class AppDashboardView : UserControl
{

    private const string HelpDocFileName = "HuongDanToChucThi.pdf";

    private const string OnlineGuideUrl = "https://guide.example/vi/exam-guide";

    public AppDashboardView()
    {
        InitializeComponent();
    }

    private void OnQrTapped(object? sender, PointerPressedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window w && DataContext is AppDashboardViewModel vm)
            QrZoomDialog.Show(w, vm.QrImage, vm.ServerAddress);
    }

    private async void OnUpgrade(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window w)
            return;

        // Awaited so the license is refreshed only after the dialog has closed.
        await DialogTelemetry.ShowTracked(new LicenseDialog(), w);
        if (DataContext is AppDashboardViewModel vm)
            vm.RefreshLicense();
    }

    private async void OnOpenHelpDoc(object? sender, RoutedEventArgs e)
    {
        string pdf = Path.Combine(System.AppContext.BaseDirectory, "Docs", HelpDocFileName);
        // A missing local file sends the user to the online guide instead; the return keeps the
        // local open from being tried.
        if (!File.Exists(pdf))
        {
            try
            {
                // UseShellExecute lets the OS open the URL or PDF with its default handler rather
                // than running it as an executable.
                Process.Start(new ProcessStartInfo(OnlineGuideUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Failures are shown only when a host Window exists; otherwise they are silently
                // dropped.
                if (TopLevel.GetTopLevel(this) is Window win)
                    await ConfirmDialog.NotifyAsync(win, Loc.T("srv.could_not_open_the_document"), Loc.F("srv.could_not_open_the_online_guide", OnlineGuideUrl, ex.Message));
            }
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(pdf) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            if (TopLevel.GetTopLevel(this) is Window win)
                await ConfirmDialog.NotifyAsync(win, Loc.T("srv.could_not_open_the_document"), Loc.F("srv.could_not_open_the_guide_file", ex.Message));
        }
    }
}
