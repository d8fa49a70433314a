/*
 * Code-behind for a window that imports a test from a Word, TPK or QTI file and previews it in a
 * WebView. It also converts a free-form Word test into table layout. The view model holds all
 * state and does the loading, saving and conversion. This window only shows the platform file
 * pickers and passes the chosen local paths to it. While the window is loaded it listens for
 * PreviewHtml changes to refresh the preview, and it closes after saving only when the view model
 * reports Saved.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;
using System;
using System.ComponentModel;
using System.Linq;

namespace PelbeTec.Server.App.Views;

/// <summary>Dialog nhập đề: Word (.docx) / gói TPK / gói QTI. Preview bằng WebView.</summary>
public partial class ImportTestDialog : Window
{
    public ImportTestDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null whenever DataContext is not an ImportTestDialogViewModel, and every handler then
    /// returns without doing anything.
    /// </summary>
    private ImportTestDialogViewModel? Vm => DataContext as ImportTestDialogViewModel;

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // The subscription is made against whatever DataContext holds at load time. A view model
        // assigned after loading is not subscribed.
        if (Vm != null) Vm.PropertyChanged += OnVmPropertyChanged;
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // Detaching here stops the view model's event from holding a reference to this window once
        // it is unloaded.
        if (Vm != null) Vm.PropertyChanged -= OnVmPropertyChanged;
        base.OnUnloaded(e);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a PreviewHtml change triggers navigation, so a change to BaseUri alone does not
        // reload the preview.
        if (e.PropertyName == nameof(ImportTestDialogViewModel.PreviewHtml)) NavigatePreview();
    }

    private void NavigatePreview()
    {
        // Empty or null HTML leaves the previously shown page in place.
        if (Vm is null || string.IsNullOrEmpty(Vm.PreviewHtml)) return;
        // The base URI lets relative references inside the HTML resolve. A non-empty string that
        // is not an absolute URI makes the Uri constructor throw.
        Uri? baseUri = string.IsNullOrEmpty(Vm.BaseUri) ? null : new Uri(Vm.BaseUri!);
        PreviewWeb.NavigateToString(Vm.PreviewHtml, baseUri);
    }

    private async void OnChooseFile(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        var top = GetTopLevel(this);
        if (top is null) return;
        // Any Source other than Tpk or Qti falls through to the Word .docx filter.
        var (title, type) = Vm.Source switch
        {
            ImportSource.Tpk => (Loc.T("srv.select_test_package_tpk"), new FilePickerFileType(Loc.T("srv.tpk_test_package")) { Patterns = new[] { "*.tpk" } }),
            ImportSource.Qti => (Loc.T("srv.select_qti_package_zip_xml"), new FilePickerFileType(Loc.T("srv.qti_package")) { Patterns = new[] { "*.zip", "*.xml" } }),
            _ => (Loc.T("srv.select_word_test_file_docx"), new FilePickerFileType(Loc.T("srv.word_file")) { Patterns = new[] { "*.docx" } }),
        };
        var r = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[] { type },
        });
        // A cancelled picker yields an empty list. TryGetLocalPath gives null for items with no
        // local path, and in both cases nothing is loaded.
        var file = r.FirstOrDefault();
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) await Vm.LoadFileAsync(path);
    }

    private async void OnDownloadSample(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        string? sample = Vm.SampleFilePath;
        // With no bundled sample, a status message is shown instead of opening the save picker.
        if (string.IsNullOrEmpty(sample)) { Vm.Status = Loc.T("srv.the_template_file_bundled_with_the"); return; }
        var top = GetTopLevel(this);
        if (top is null) return;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("srv.save_test_template_file"),
            SuggestedFileName = "Mau_de_thi.docx",
            DefaultExtension = "docx",
            FileTypeChoices = new[] { new FilePickerFileType(Loc.T("srv.word_file")) { Patterns = new[] { "*.docx" } } },
        });
        string? path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        // Overwrite lets the user replace an existing file. Copy errors go to Status rather than
        // escaping this async void handler.
        try { System.IO.File.Copy(sample, path, overwrite: true); Vm.Status = Loc.F("srv.template_file_saved", System.IO.Path.GetFileName(path)); }
        catch (Exception ex) { Vm.Status = Loc.F("srv.error_saving_template_file", ex.Message); }
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        await Vm.SaveCommand.ExecuteAsync(null);
        // The dialog stays open whenever the save command leaves Saved false.
        if (Vm.Saved) Close();
    }

    // ────────── Chuyển đổi (đề dạng tự do → dạng bảng) ──────────
    private async void OnChooseConvertSource(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        var top = GetTopLevel(this);
        if (top is null) return;
        var r = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("srv.select_the_word_test_file_to"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(Loc.T("srv.word_file")) { Patterns = new[] { "*.docx" } } },
        });
        var path = r.FirstOrDefault()?.TryGetLocalPath();
        // This only records the source file. Conversion happens later in OnSaveConverted.
        if (!string.IsNullOrEmpty(path)) Vm.SetConvertSource(path);
    }

    private async void OnSaveConverted(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        var top = GetTopLevel(this);
        if (top is null) return;
        // For example, a source named "Chuong1.docx" suggests "Chuong1_bang.docx". With no source
        // name, the fixed default is used.
        string suggested = string.IsNullOrEmpty(Vm.ConvertSourceName) ? "De_dang_bang.docx" : System.IO.Path.GetFileNameWithoutExtension(Vm.ConvertSourceName) + "_bang.docx";
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("srv.save_table_format_word_file"),
            SuggestedFileName = suggested,
            DefaultExtension = "docx",
            FileTypeChoices = new[] { new FilePickerFileType(Loc.T("srv.word_file")) { Patterns = new[] { "*.docx" } } },
        });
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) await Vm.ConvertToTableAsync(path);
    }

    /// <summary>
    /// Closes without running the save command.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
