/*
 * Avalonia dialog window code-behind where OK confirms the view model and closes but stays open
 * while it is invalid, and Cancel closes without confirming.
 */
using Avalonia.Controls;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

public partial class AdjustTimeDialog : Window
{
    public AdjustTimeDialog()
    {
        InitializeComponent();
    }

    private void OnOk(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // With any other DataContext type, validation and confirmation are skipped but the window
        // still closes.
        if (DataContext is AdjustTimeDialogViewModel vm)
        {
            if (!vm.IsValid)
            {
                return;
            }
            vm.Confirm();
        }
        Close();
    }

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }
}
