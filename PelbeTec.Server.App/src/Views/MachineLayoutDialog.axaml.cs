/*
 * Code-behind for a window that passes cell toggles and Save clicks to the
 * MachineLayoutDialogViewModel in its DataContext; Save commits and then closes, while Cancel
 * closes without committing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

public partial class MachineLayoutDialog : Window
{
    public MachineLayoutDialog() { InitializeComponent(); }

    private void OnCellToggle(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MachineLayoutDialogViewModel vm) vm.Toggled();
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // If the DataContext is not that view model, Save does nothing and the window stays open.
        if (DataContext is MachineLayoutDialogViewModel vm)
        {
            vm.Commit();
            Close();
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
