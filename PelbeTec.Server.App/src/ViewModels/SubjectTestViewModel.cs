using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.FormatImport;
using PelbeTec.Server.Core.Library;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.Core.WordImport;
using PelbeTec.Shared;
using Core = PelbeTec.Server.Core;
namespace PelbeTec.Server.App.ViewModels
{
/// <summary>One test paper (exam version) of a subject — a row in the Question Bank list. Name is renamable.</summary>
public sealed partial class SubjectTestPaperVm : ObservableObject
{
    public int TestId { get; init; }
    [ObservableProperty] private string _name = "";
    public int    QuestionCount { get; init; }
    public double MaxScore      { get; init; }
    public int    VariantCount  { get; init; }
    public string Header        => Loc.F("srv.questions_pts", Name, QuestionCount, MaxScore);
    public string VariantText   => VariantCount > 0 ? Loc.F("srv.test_versions", VariantCount) : Loc.T("srv.no_test_versions_created");
    public ObservableCollection<SlotToggle> Slots { get; } = new();
    /// <summary>
    /// Header is built from Name, so a rename must also raise Header. The other inputs are
    /// init-only and never change after construction.
    /// </summary>
    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(Header));
}

/// <summary>One rendered option and its correct/incorrect marker.</summary>
public sealed class PreviewOptionVm
{
    public string Html { get; init; } = "";
    public bool IsCorrect { get; init; }
    /// <summary>✔ for a correct option, ○ otherwise.</summary>
    public string     Marker      => IsCorrect ? "✔" : "○";
    /// <summary>Same idea in colour: the ✔ green, the ○ grey.</summary>
    public IBrush MarkerBrush => IsCorrect ? Brushes.SeaGreen : Brushes.Gray;
}

/// <summary>One question held in the Test preview editor.</summary>
public sealed class PreviewQuestionVm
{
    public int    Number { get; init; }
    public string Html   { get; init; } = "";
    public double Score  { get; init; }
    public string Title         => Loc.F("srv.question_pts", Number, Score);
    public ObservableCollection<PreviewOptionVm> Options { get; } = new();
}
public sealed partial class SubjectTestViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;

    [ObservableProperty] private int _testCount;
    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _hasTest;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _hasSlots;
    private bool _savingSlots;
    private bool _slotsDirty;
    public ObservableCollection<SubjectTestPaperVm> Tests { get; } = new();


    public SubjectTestViewModel(AppState state, int subjectId)
    {
        _state = state;
        _subjectId = subjectId;
        Refresh();
    }

    private void Refresh()
    {
        var slots = _state.Server.Slots();
        HasSlots = slots.Count > 0;
        // The saved test→slot links of this subject.
        var preset = HasSlots
            ? _state.Server.TestSlotLinksOf(_subjectId).ToHashSet()
            : new HashSet<(int, int)>();
        var list = _state.Server.SubjectTests(_subjectId);
        Tests.Clear();
        foreach (var t in list)
        {
            var test = new SubjectTestPaperVm
            {
                TestId = t.TestId, Name = t.Name, QuestionCount = t.Count, MaxScore = t.MaxScore,
                VariantCount = t.VariantCount,
            };
            // One toggle per slot — checked where this test is linked to it.
            if (HasSlots)
                foreach (var s in slots)
                {
                    // IsChecked is set in the initializer, before the handler is attached, so
                    // building the rows never triggers a save.
                    var toggle = new SlotToggle { SlotId = s.Id, Name = s.Name, IsChecked = preset.Contains((t.TestId, s.Id)) };
                    toggle.PropertyChanged += OnSlotToggled;
                    test.Slots.Add(toggle);
                }
            Tests.Add(test);
        }
        TestCount = list.Count;
        // Count is the total number of questions across all tests. For example, tests with 10 and
        // 15 questions give 25.
        Count = list.Sum(t => t.Count);
        HasTest = list.Count > 0;
    }

    /// <summary>A slot checkbox flipped — write the slot links back. Sequential, so a burst of
    ///  toggles can't produce overlapping writes.</summary>
    private async void OnSlotToggled(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SlotToggle.IsChecked)) return;
        // The dirty flag is set before the in-flight check. A toggle that arrives during a save is
        // then never lost, even though this call returns at once.
        _slotsDirty = true;
        if (_savingSlots) return;                  // the running save picks this change up in its loop
        _savingSlots = true;
        try
        {
            // The flag is cleared before each save. Any toggle during the await sets it again and
            // forces one more pass, so N quick flips cost at most two writes in a row rather than
            // N.
            while (_slotsDirty)                    // rows flipped meanwhile still get saved — after the
            { _slotsDirty = false; await SaveDeSlotsAsync(); }   // in-flight save, so writes can't cross
        }
        catch (Exception ex) { Status = Loc.F("srv.error_saving_slot_test_assignment", ex.Message); }
        finally { _savingSlots = false; }
    }

    private async Task SaveDeSlotsAsync()
    {
        // Rebuilt from the current state of every row, so each write carries the full link set and
        // not just the change that triggered it.
        var links = new List<(int TestId, int SlotId)>();
        foreach (var test in Tests)
            foreach (var s in test.Slots.Where(s => s.IsChecked && s.SlotId is not null))
                links.Add((test.TestId, s.SlotId!.Value));
        await _state.Server.SaveTestSlotsAsync(_subjectId, links);
        Status = Loc.F("srv.saved_tests_by_slot_links", links.Count);
    }

    /// <summary>Called by the view after the import dialog closes — pick up any newly-imported tests.</summary>
    public void RefreshAfterDialog() => Refresh();

    /// <summary>Build the Import dialog, wired to the server to parse, save and preview a file.</summary>
    public ImportTestDialogViewModel BuildImport(ImportSource source = ImportSource.Word) =>
        new(new SubjectImportTarget(_state, _subjectId, TestCount), source);

    /// <summary>Build the test-preview editor for an existing paper, loaded from the server.</summary>
    public TestPreviewDialogViewModel BuildPreview(int rootTestId) =>
        new(_state, rootTestId);
    public VariantsDialogViewModel BuildVariants(int rootTestId) => new(_state, rootTestId);

    public TestPickerDialogViewModel BuildLibraryPicker() => new(_state, _subjectId);

    public TrialExamDialogViewModel BuildTrial(SubjectTestPaperVm row) =>
        new(row.Name, _state.Server.PreviewQuestions(row.TestId), _state.Server.PreviewGroupHtml(row.TestId),
            _state.Server.ExamDirectory);

    /// <summary>Save a test of this subject into the server-wide test library as a reusable recipe.</summary>
    public async Task<bool> SaveToLibraryAsync(SubjectTestPaperVm row, string subjectLabel)
    {
        // Busy is shared by library save, Word import and delete, so only one of them runs at a
        // time. A second request returns false here without saving.
        if (Busy) return false;
        Busy = true;
        Status = Loc.F("srv.saving_to_the_library", row.Name);
        try
        {
            await _state.Server.SaveTestToLibraryAsync(_state.LibraryTests, row.TestId, subjectLabel);
            Status = Loc.F("srv.saved_to_the_test_library", row.Name);
            return true;
        }
        catch (Exception ex) { Status = Loc.F("srv.error_saving_to_the_library", ex.Message); return false; }
        finally { Busy = false; }
    }

    /// <summary>Build the edit dialog for a test.</summary>
    public EditTestDialogViewModel BuildEdit(SubjectTestPaperVm row) =>
        new(_state, row.TestId, row.Name, row.VariantCount);

    /// <summary>Build the timing dialog for a test, using the subject's display layout.</summary>
    public TestTimingDialogViewModel BuildTiming(int rootTestId, string name) =>
        new(_state, rootTestId, name, _state.Server.Subject(_subjectId)?.DisplayLayout ?? 0);

    public async Task ImportFromWordAsync(string path)
    {
        if (Busy) return;
        Busy = true;
        Status = Loc.T("srv.reading_test_from_word_may_take");
        try
        {
            var (_, questionCount) = await _state.Server.ImportSubjectTestFromWordAsync(_subjectId, path);
            // Refresh runs before the message so that TestCount already includes the new test.
            Refresh();
            Status = Loc.F("srv.added_1_test_questions_the_subject", questionCount, TestCount);
        }
        catch (Exception ex) { Status = Loc.F("srv.error_importing_test", ex.Message); }
        finally { Busy = false; }
    }

    /// <summary>Remove a test and its variants. Refused if anyone has already taken it.</summary>
    [RelayCommand]
    private async Task DeleteTest(SubjectTestPaperVm? row)
    {
        if (row is null || Busy) return;
        // Checked before Busy is raised, so a refused delete leaves the busy state and other
        // operations untouched.
        if (_state.Server.TestHasSubmissions(row.TestId))
        {
            Status = Loc.F("srv.cannot_delete_candidates_have_already_ta", row.Name);
            return;
        }
        Busy = true;
        Status = Loc.F("srv.deleting", row.Name);
        try
        {
            await _state.Server.DeleteTestAsync(row.TestId);
            Refresh();
            Status = Loc.F("srv.deleted_test_and_its_test_versions", row.Name);
        }
        catch (Exception ex) { Status = Loc.F("srv.error_deleting_test", ex.Message); }
        finally { Busy = false; }
    }
}

/// <summary>A parsed test + the metadata the format carries beyond the test itself — a QTI
///  assessment's time limit, and notes about content the server can't represent. Shared by
///  every target so import dialogs use ONE shape.</summary>
public sealed record ParsedTest(ImportTest Test, double DurationMinutes, IReadOnlyList<string> Warnings);

/// <summary>One library test in the picker, selectable with a checkbox.</summary>
public sealed partial class LibTestPick : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public int     Id            { get; init; }
    public string? SubjectLabel  { get; init; }
    public int     QuestionCount { get; init; }
    public double  MaxScore      { get; init; }
    /// <summary>
    /// With no subject label, this uses the same text as a subject paper header.
    /// </summary>
    public string  Display       => string.IsNullOrWhiteSpace(SubjectLabel)
        ? Loc.F("srv.questions_pts", Name, QuestionCount, MaxScore)
        : Loc.F("srv.questions_pts_2", Name, SubjectLabel, QuestionCount, MaxScore);
    public string  Name          { get; init; } = "";
}
}
