/*
 * Dialog window whose Save handler asks its view model to save and closes only on success, while
 * Cancel closes without saving.
 */
using System;
using PelbeTec.Hosting.Localization;
using PelbeTec.Server.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelbeTec.Server.App.Views;

public partial class TestTimingDialog : Window
{
    public TestTimingDialog()
    {
        InitializeComponent();
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        // A DataContext of another type, or a false result from SaveAsync, leaves the dialog open.
        if (DataContext is TestTimingDialogViewModel vm && await vm.SaveAsync())
            Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
