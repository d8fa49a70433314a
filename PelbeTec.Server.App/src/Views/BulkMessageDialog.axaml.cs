/*
 * Code-behind for a dialog whose OK button confirms the bound view model only when its input is
 * valid, while Cancel closes without confirming.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

public partial class BulkMessageDialog : Window
{
    public BulkMessageDialog() => InitializeComponent();

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BulkMessageDialogViewModel vm)
        {
            // Invalid input keeps the dialog open; with no matching DataContext, OK just closes.
            if (!vm.IsValid) return;
            vm.Confirm();
        }
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
