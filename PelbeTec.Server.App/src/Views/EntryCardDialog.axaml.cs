/*
 * Shows a web view preview of the HTML that the view model compiles, and rebuilds it on load, on
 * request, or when one of three layout options changes. It listens to the view model's
 * PropertyChanged between load and unload, and printing runs the page's own print script.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

public partial class EntryCardDialog : Window
{
    /// <summary>
    /// Null when DataContext is missing or of another type, and then each handler below does
    /// nothing.
    /// </summary>
    private EntryCardViewModel? Vm => DataContext as EntryCardViewModel;

    public EntryCardDialog() => InitializeComponent();

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (Vm is not null) Vm.PropertyChanged += OnOptionChanged;
        Refresh();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        if (Vm is not null) Vm.PropertyChanged -= OnOptionChanged;
        base.OnUnloaded(e);
    }

    private void OnOptionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any other property change leaves the preview as it is.
        if (e.PropertyName is nameof(EntryCardViewModel.CardsPerRowIndex)
            or nameof(EntryCardViewModel.OnlyWithPassword)
            or nameof(EntryCardViewModel.Landscape))
            Refresh();
    }

    private void Refresh()
    {
        if (Vm is null) return;
        PreviewWeb.NavigateToString(Vm.Compile());
    }

    private void OnRefresh(object? sender, RoutedEventArgs e) => Refresh();

    private async void OnPrint(object? sender, RoutedEventArgs e)
    {
        Refresh();
        // Waits 200 ms after the new preview starts loading before the print script runs.
        await System.Threading.Tasks.Task.Delay(200);
        // Any error from the script call is swallowed, so a failed print closes nothing and shows
        // nothing.
        try { PreviewWeb.InvokeScript("window.print()"); } catch { /* best effort */ }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
