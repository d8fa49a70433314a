/*
 * Window code-behind whose Save awaits the view model's save, closing on success or showing the
 * returned or localized fallback error; Cancel just closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

public partial class CandidateDialog : Window
{
    public CandidateDialog() => InitializeComponent();

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CandidateDialogViewModel vm) return;
        // Clears any earlier message so a stale error isn't shown after a retry.
        vm.Error = "";
        var r = await vm.SaveAsync();
        if (r.Ok)
        {
            Close();
        }
        else
        {
            vm.Error = r.Error ?? PelbeTec.Shared.Loc.T("srv.could_not_save");
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
