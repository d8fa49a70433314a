/*
 * Window code-behind whose save handler closes the dialog only after the view model's save
 * succeeds, while cancel closes it at once.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

public partial class StudentDialog : Window
{
    public StudentDialog()
    {
        InitializeComponent();
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // Stays open when DataContext is not that view model or SaveAsync returns false.
        if (DataContext is StudentDialogViewModel vm && await vm.SaveAsync()) Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
