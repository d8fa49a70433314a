/*
 * Modal window whose OK button confirms the view model's selection and closes, while Cancel closes
 * without confirming.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

public partial class AssignTestDialog : Window
{
    public AssignTestDialog()
    {
        InitializeComponent();
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AssignTestDialogViewModel vm)
        {
            // With nothing checked, OK returns early and the dialog stays open.
            if (!vm.HasChecked) return;
            vm.Confirm();
        }
        // Also reached when the DataContext is another type, which closes without confirming.
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
