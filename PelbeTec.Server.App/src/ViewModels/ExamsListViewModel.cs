/*
 * Manages the exam library list. Rows wrap ExamEntry values from AppContext. Operations call
 * AppContext and then either reload the whole list or patch the affected row. Each reports a file
 * or exam name, or the exception message, in StatusMessage, and most keep IsBusy set while
 * running. Rename happens inline: BeginRename copies the name into EditName, SaveRename applies
 * it, and CancelRename discards it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>One exam of the library in the list; renamed in place.</summary>
public sealed partial class ExamRowViewModel : ObservableObject
{
    /// <summary>
    /// Settable because RenameExam returns a new entry that replaces the old one.
    /// </summary>
    public ExamEntry Entry { get; set; }
    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editName = "";
    public string Summary => Entry.Info;

    public ExamRowViewModel(ExamEntry entry) { Entry = entry; _name = entry.Name; }
}

/// <summary>The exam library: create, open, rename, delete, archive export and import, exam package import.</summary>
public sealed partial class ExamsListViewModel : ViewModelBase
{
    private readonly AppContext _app;
    private readonly Action<ExamEntry> _open;

    public ObservableCollection<ExamRowViewModel> Exams { get; } = new();
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = "";

    public ExamsListViewModel(AppContext app, Action<ExamEntry> open)
    {
        _app = app; _open = open;
        Reload();
    }

    private void Reload()
    {
        Exams.Clear();
        foreach (var e in _app.ListExams()) Exams.Add(new ExamRowViewModel(e));
    }

    [RelayCommand]
    private async Task Create()
    {
        IsBusy = true;
        try
        {
            // The default name is the first free one, compared case-insensitively. If the names
            // formatted with 1 and 2 are taken, n ends at 3.
            var taken = Exams.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var n = 1;
            while (taken.Contains(Loc.F("srv.exam", n))) n++;
            var entry = await _app.CreateEmptyAsync(Loc.F("srv.exam", n));
            // Reloaded before opening so the list already holds the new exam.
            Reload();
            _open(entry);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Open(ExamRowViewModel? row)
    {
        if (row != null) _open(row.Entry);
    }

    [RelayCommand]
    private void BeginRename(ExamRowViewModel? row)
    {
        if (row == null) return;
        row.EditName = row.Name;
        row.IsEditing = true;
    }

    [RelayCommand]
    private void SaveRename(ExamRowViewModel? row)
    {
        if (row == null) return;
        var name = row.EditName.Trim();
        // A blank or unchanged name skips the rename, and editing closes either way.
        if (name.Length > 0 && name != row.Name)
        {
            row.Entry = _app.RenameExam(row.Entry, name);
            row.Name = name;
        }
        row.IsEditing = false;
    }

    [RelayCommand]
    private void CancelRename(ExamRowViewModel? row)
    {
        if (row != null) row.IsEditing = false;
    }

    [RelayCommand]
    private async Task Delete(ExamRowViewModel? row)
    {
        if (row == null) return;
        IsBusy = true;
        // The row is removed only after the delete succeeds.
        try { await _app.DeleteExamAsync(row.Entry); Exams.Remove(row); }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    public async Task<bool> ExportArchiveAsync(ExamRowViewModel row, string path)
    {
        IsBusy = true;
        try
        {
            await _app.ExportArchiveAsync(row.Entry, path);
            // Only the file name is shown, not the full path.
            StatusMessage = Path.GetFileName(path);
            return true;
        }
        catch (Exception ex) { StatusMessage = ex.Message; return false; }
        finally { IsBusy = false; }
    }

    public Task ImportArchiveAsync(string path) => ImportAsync(() => _app.ImportArchiveAsync(path));

    /// <summary>Exam package import; a blank password means the package has none.</summary>
    public Task ImportPackageAsync(string path, string? password) =>
        ImportAsync(() => _app.ImportPackageAsync(path, string.IsNullOrEmpty(password) ? null : password));

    /// <summary>
    /// Shared by both import paths. On success the whole list is reloaded and the imported exam's
    /// name is shown.
    /// </summary>
    private async Task ImportAsync(Func<Task<ExamEntry>> import)
    {
        IsBusy = true;
        try { var e = await import(); Reload(); StatusMessage = e.Name; }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }
}
