/*
 * A dialog for choosing, previewing, clearing and saving an organisation logo, which the view
 * model holds as a base64 data URI string. Picking a file reads it into memory, encodes it with a
 * MIME type guessed from its extension, stores it on the view model and refreshes the preview.
 * Clearing stores an empty string. The preview decodes whatever string the view model holds, so it
 * is refreshed on load and after each change.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;
using System;
using System.IO;

namespace PelbeTec.Server.App.Views;

public partial class OrgConfigDialog : Window
{
    /// <summary>
    /// Null when DataContext is unset or of another type, and the logo handlers then do nothing.
    /// </summary>
    private OrgConfigViewModel? Vm => DataContext as OrgConfigViewModel;

    public OrgConfigDialog() => InitializeComponent();

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        UpdateLogoPreview();
    }

    private void UpdateLogoPreview()
    {
        // The image is cleared first, so an empty, malformed or undecodable URI leaves no stale
        // image.
        LogoImg.Source = null;
        string uri = Vm?.LogoDataUri ?? "";
        int comma  = uri.IndexOf(',');
        // Everything after the first comma is treated as base64. For example,
        // "data:image/png;base64,iVBOR" decodes "iVBOR".
        if (!uri.StartsWith("data:") || comma < 0) return;
        try
        {
            byte[] bytes = Convert.FromBase64String(uri[(comma + 1)..]);
            using MemoryStream ms = new(bytes);
            // Bad base64 or bitmap data goes to the empty catch, leaving the preview blank.
            LogoImg.Source = new Bitmap(ms);
        }
        catch { }
    }

    private async void OnPickLogo(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title          = Loc.T("srv.choose_logo"),
            AllowMultiple  = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Loc.T("srv.images"))
                    { Patterns = ["*.png", "*.jpg", "*.jpeg"] }
            }
        });

        // Cancelling the picker returns an empty list.
        if (files.Count == 0) return;
        try
        {
            await using var stream = await files[0].OpenReadAsync();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            byte[] bytes = ms.ToArray();
            string name  = files[0].Name.ToLowerInvariant();
            // Any name not ending in .jpg or .jpeg, such as "Logo.PNG", is labelled image/png.
            string mime  = name.EndsWith(".jpg") || name.EndsWith(".jpeg")
                         ? "image/jpeg" : "image/png";

            Vm.LogoDataUri = $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
            UpdateLogoPreview();
        }
        catch { }
    }

    private void OnClearLogo(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        Vm.LogoDataUri = "";
        UpdateLogoPreview();
    }

    /// <summary>
    /// Save runs before Close, and the dialog still closes when there is no view model.
    /// </summary>
    private void OnSave(object? sender, RoutedEventArgs e) { Vm?.Save(); Close(); }
    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
