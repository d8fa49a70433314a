/*
 * Click handlers that open a license or account dialog through DialogTelemetry.ShowTracked, owned
 * by the window hosting this control.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

public partial class AppShellView : UserControl
{
    public AppShellView() { InitializeComponent(); }

    private async void OnLicense(object? sender, RoutedEventArgs e)
    {
        // If the control isn't hosted in a Window, the click opens nothing.
        if (TopLevel.GetTopLevel(this) is Window w)
            await DialogTelemetry.ShowTracked(new LicenseDialog(), w);
    }

    private async void OnAccount(object? sender, RoutedEventArgs e)
    {
        // The account dialog needs the shell view model's current user, so it opens only when one
        // is set.
        if (DataContext is not AppShellViewModel vm || vm.CurrentUser is null) return;
        if (TopLevel.GetTopLevel(this) is Window w)
            await DialogTelemetry.ShowTracked(new AccountDialog(vm.Accounts, vm.CurrentUser, vm.IsAdmin), w);
    }
}
