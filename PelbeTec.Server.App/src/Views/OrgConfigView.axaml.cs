/*
 * Lets the user pick, clear and preview an organisation logo held on the view model as a base64
 * data URI, and passes saving to the view model. Picking reads one PNG or JPEG file into a data
 * URI, stores it and refreshes the preview. The preview is rebuilt from that string when the data
 * context changes and after each edit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PelbeTec.Server.App.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using PelbeTec.Server.App.Reports;

namespace PelbeTec.Server.App.Views;

public partial class OrgConfigView : UserControl
{
    /// <summary>
    /// Null when the data context is not an OrgConfigViewModel, which turns the pick, clear and
    /// save handlers into no-ops.
    /// </summary>
    private OrgConfigViewModel? Vm => DataContext as OrgConfigViewModel;

    public OrgConfigView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        UpdateLogoPreview();
    }

    private void UpdateLogoPreview()
    {
        // Cleared first, so an empty, malformed or undecodable URI shows no image rather than the
        // previous one.
        LogoImg.Source = null;
        string? uri = Vm?.LogoDataUri;
        if (string.IsNullOrEmpty(uri)) return;
        int comma = uri.IndexOf(',');
        // Only strings that start with "data:" and contain a comma are decoded, and only the part
        // after the first comma is read as base64.
        if (!uri.StartsWith("data:") || comma < 0) return;
        try
        {
            byte[] bytes = Convert.FromBase64String(uri.Substring(comma + 1));
            using var ms = new MemoryStream(bytes);
            LogoImg.Source = new Bitmap(ms);
        }
        catch { }
    }

    private async void OnPickLogo(object? sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = global::PelbeTec.Shared.Loc.T("srv.choose_logo"),
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType(global::PelbeTec.Shared.Loc.T("srv.images"))
                {
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg" }
                }
            }
        });
        if (files.Count == 0) return;
        try
        {
            await using var s = await files[0].OpenReadAsync();
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            byte[] bytes = ms.ToArray();
            string name = files[0].Name.ToLowerInvariant();
            // The name is lowercased before matching, so "Logo.JPEG" gives image/jpeg, and any
            // other name is labelled image/png.
            string mime = (name.EndsWith(".jpg") || name.EndsWith(".jpeg")) ? "image/jpeg" : "image/png";
            string dataUri = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
            // The URI is passed through ImageUtil.ShrinkPngDataUri with 256 before it reaches the
            // view model.
            Vm.LogoDataUri = ImageUtil.ShrinkPngDataUri(dataUri, 256);
            Vm.StatusText = "";
            UpdateLogoPreview();
        }
        catch { }
    }

    private void OnClearLogo(object? sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        // UpdateLogoPreview treats an empty string as no logo.
        Vm.LogoDataUri = "";
        UpdateLogoPreview();
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        Vm?.Save();
    }
}
