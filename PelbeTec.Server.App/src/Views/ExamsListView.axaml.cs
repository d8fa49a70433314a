using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelbeTec.Shared;
using PelbeTec.Server.App.ViewModels;
using Button = Avalonia.Controls.Button;
using UserControl = Avalonia.Controls.UserControl;

namespace PelbeTec.Server.App.Views;

/// <summary>Màn danh sách kỳ thi.</summary>
public partial class ExamsListView : UserControl
{
    public ExamsListView()
    {
        InitializeComponent();
    }

    private async void OnImportArchive(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not { } top || DataContext is not ExamsListViewModel vm) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("srv.select_exam_archive_file_stbak"), AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(Loc.T("srv.exam_archive_file")) { Patterns = new[] { "*.stbak" } } }
        });
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) await vm.ImportArchiveAsync(path);
    }

    private async void OnImportPackage(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window top || DataContext is not ExamsListViewModel vm) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("srv.import_exam_package"), AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(Loc.T("srv.import_exam_package")) { Patterns = new[] { "*.zip", "*" } } }
        });
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        // Cancelling the password prompt cancels the import; a blank one opens an unprotected package.
        var password = await TextPromptDialog.AskImportPasswordAsync(top);
        if (password != null) await vm.ImportPackageAsync(path, password);
    }

    /// <summary>Nút "Lưu trữ" (bên cạnh nút xoá) trên mỗi dòng – mặc định là kỳ thi của dòng đó.</summary>
    private async void OnArchive(object? sender, RoutedEventArgs e)
    {
        // Each row button's DataContext is the ExamRowViewModel from the item template. That row
        // is what gets archived.
        if (sender is Button { DataContext: ExamRowViewModel row } &&
            DataContext is ExamsListViewModel vm)
        {
            await ArchiveToFileAsync(vm, row);
        }
    }

    /// <summary>Hộp thoại chọn nơi lưu file lưu trữ; false nếu huỷ.</summary>
    private async System.Threading.Tasks.Task<bool> ArchiveToFileAsync(
        ExamsListViewModel vm, ExamRowViewModel row)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return false;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("srv.archive_exam"),
            SuggestedFileName = SanitizeFileName(row.Name),
            DefaultExtension = "stbak",
            FileTypeChoices = new[] { new FilePickerFileType(Loc.T("srv.exam_archive_file")) { Patterns = new[] { "*.stbak" } } }
        });
        // TryGetLocalPath gives null for storage items without a local file path, which counts as
        // cancelled.
        string? path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return false;
        return await vm.ExportArchiveAsync(row, path);
    }

    // Bỏ ký tự không hợp lệ cho tên file, cắt khoảng trắng đầu/cuối; rỗng thì dùng tên mặc định.
    private static string SanitizeFileName(string name)
    {
        // Removes any character the OS forbids in file names, e.g. " Đề A/B " becomes "Đề AB".
        string clean = string.Concat(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();
        // A name with nothing left after cleaning falls back to a default.
        return clean.Length > 0 ? clean : "ky-thi";
    }

    /// <summary>Nút xoá trên mỗi dòng: xoá thẳng, hoặc lưu trữ file rồi xoá tuỳ lựa chọn hộp thoại.</summary>
    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        // The confirm dialog needs an owning Window, so if this view is hosted any other way the
        // click does nothing.
        if (sender is Button { DataContext: ExamRowViewModel row } &&
            DataContext is ExamsListViewModel vm &&
            TopLevel.GetTopLevel(this) is Window top)
        {
            var r = await ConfirmDialog.AskAsync(
                top,
                Loc.F("srv.delete_exam", row.Name),
                Loc.T("srv.all_exam_data_subjects_tests_candidates"),
                Loc.T("srv.delete_anyway"),
                danger: true,
                altText: Loc.T("srv.archive_then_delete"));
            if (r == ConfirmResult.Ok)
            {
                vm.DeleteCommand.Execute(row);
            }
            else if (r == ConfirmResult.Alt && await ArchiveToFileAsync(vm, row))
            {
                vm.DeleteCommand.Execute(row);
            }
        }
    }
}
