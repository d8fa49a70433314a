/*
 * Login view that loads its markup and can open a fixed web page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PelbeTec.Server.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shell execution lets the default browser open the URL; launch failures are ignored.
    /// </summary>
    private void OnWebsite(object? sender, RoutedEventArgs e)
    { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.exam-site.example") { UseShellExecute = true }); } catch { } }
}
