/*
 * Shows the test library as a searchable list and runs its actions against the library store. Each
 * search edit starts a reload that clears the list and refills it with fresh LibTestRow items from
 * the store's listing; a delete reloads the same way. Delete and export share the Busy flag, so a
 * second call made while one is running returns at once; info edits, trial building and import
 * setup do not check it. The import dialog gets a target that reads the subject label through a
 * callback, which this view model keeps current from the dialog's property changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.Core.Library;
using PelbeTec.Server.Core.Preview;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// One test in the library, for the list.
public sealed partial class LibTestRow : ObservableObject
{
    public int Id { get; init; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string? _subjectLabel;
    public int QuestionCount { get; init; }
    public double MaxScore { get; init; }
    public DateTime CreatedUtc { get; init; }

    public string Summary => Loc.F("srv.questions_pts_3", QuestionCount, MaxScore);
    public string CreatedText => CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy");
    /// <summary>
    /// A null, empty or whitespace-only label shows the localized "no subject" text instead.
    /// </summary>
    public string LabelText => string.IsNullOrWhiteSpace(SubjectLabel) ? Loc.T("srv.no_subject_set") : SubjectLabel!;

    /// <summary>
    /// LabelText is computed from SubjectLabel and raises no change of its own, so a label edit
    /// must announce it here for the list to redraw.
    /// </summary>
    partial void OnSubjectLabelChanged(string? value) => OnPropertyChanged(nameof(LabelText));
}

/// Test library: list with a search box, info editing, delete, trial, import and export.
public sealed partial class TestsLibraryViewModel : ViewModelBase
{
    private readonly AppContext _app;
    /// <summary>
    /// Latest subject label typed in an open import dialog, read lazily by the import target's
    /// callback.
    /// </summary>
    private string? _pendingLabel;

    public LibraryTestStore Store => _app.LibraryTests;
    public ObservableCollection<LibTestRow> Tests { get; } = [];

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;

    public TestsLibraryViewModel(AppContext app)
    {
        _app = app;
        _ = ReloadAsync();
    }

    /// <summary>
    /// The reload is started but not awaited, so typing never blocks on the store.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = ReloadAsync();

    public async Task ReloadAsync()
    {
        var tests = await _app.LibraryTests.ListAsync(Search);
        Tests.Clear();
        foreach (var t in tests)
            Tests.Add(new LibTestRow
            {
                Id = t.Id, Name = t.Name, SubjectLabel = t.SubjectLabel,
                QuestionCount = t.QuestionCount, MaxScore = t.MaxScore, CreatedUtc = t.CreatedUtc,
            });
    }

    /// Trial session dialog for a library test.
    public async Task<TrialExamDialogViewModel?> BuildTrialAsync(LibTestRow row)
    {
        var test = await _app.LibraryTests.LoadAsync(row.Id);
        // A null load means the row's test has left the store; the user gets a status message and
        // no dialog is built.
        if (test == null) { Status = Loc.T("srv.the_test_is_no_longer_in"); return null; }
        var questions = PaperPreviewMapper.ToDtos(test);
        var html = PaperPreviewMapper.GroupHtmlByQuestionId(test, questions);
        return new TrialExamDialogViewModel(row.Name, questions, html,
            _app.LibraryTests.LibRoot);
    }

    public async Task ApplyInfoAsync(LibTestRow row)
    {
        // Only the saved name is trimmed; row.Name keeps any spaces, so the status message shows
        // the text as typed.
        if (string.IsNullOrWhiteSpace(row.Name)) { Status = Loc.T("srv.test_name_cannot_be_empty"); return; }
        await _app.LibraryTests.UpdateInfoAsync(row.Id, row.Name.Trim(), row.SubjectLabel);
        Status = Loc.F("srv.saved_2", row.Name);
    }

    [RelayCommand]
    private async Task Delete(LibTestRow? row)
    {
        if (row == null || Busy) return;
        Busy = true;
        try
        {
            await _app.LibraryTests.DeleteAsync(row.Id);
            // If DeleteAsync throws, this reload is skipped and the list is left as it was.
            await ReloadAsync();
            Status = Loc.F("srv.removed_from_the_library", row.Name);
        }
        catch (Exception e) { Status = Loc.F("srv.delete_error", e.Message); }
        finally { Busy = false; }
    }

    /// Export standalone + encrypted (pw may be empty).
    public async Task ExportAsync(LibTestRow row, string outPath, string password)
    {
        if (Busy) return;
        Busy = true;
        Status = Loc.F("srv.exporting", row.Name);
        try
        {
            var ok = await _app.LibraryTests.ExportTpkAsync(row.Id, outPath, password);
            // A false result is reported with the same message as a missing test; the
            // password-protected note is appended only for a non-empty password.
            Status = ok
                ? Loc.F("srv.exported", row.Name, outPath, string.IsNullOrEmpty(password) ? "" : " " + Loc.T("srv.password_protected"))
                : Loc.T("srv.the_test_is_no_longer_in");
        }
        catch (Exception e) { Status = Loc.F("srv.export_error", e.Message); }
        finally { Busy = false; }
    }

    /// Import into the library.
    public ImportTestDialogViewModel BuildImport(ImportSource source)
    {
        // the target reads the label the operator has just typed, even
        // before pressing import (not yet saved)
        var vm = new ImportTestDialogViewModel(
            new LibraryImportTarget(_app.LibraryTests, Tests.Count, () => _pendingLabel),
            source);
        // Seeded with the dialog's starting label, so the callback has a value before the operator
        // types anything.
        _pendingLabel = vm.SubjectLabel;
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ImportTestDialogViewModel.SubjectLabel))
                _pendingLabel = vm.SubjectLabel;
        };
        return vm;
    }
}
