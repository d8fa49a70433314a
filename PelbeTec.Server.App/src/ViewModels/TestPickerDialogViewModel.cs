using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core.Library;
using PelbeTec.Shared;
using System.Collections.ObjectModel;

namespace PelbeTec.Server.App.ViewModels;

/// Modal picker — tick a few library tests and add them all to the subject
/// in one go.
public sealed partial class TestPickerDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _subjectId;
    /// <summary>
    /// Holds every library test. Ticks live on these shared objects, so a test stays selected while
    /// the search hides it.
    /// </summary>
    private List<LibTestPick> _all = [];

    public ObservableCollection<LibTestPick> Items { get; } = [];
    public bool Changed { get; private set; }

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _allChecked;
    private bool _resettingAll;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;

    public TestPickerDialogViewModel(AppState state, int subjectId)
    {
        _state = state;
        _subjectId = subjectId;
        // Not awaited, so Items stays empty until the library list arrives.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var all = await _state.LibraryTests.ListAsync();
        _all = [.. all.Select(t => new LibTestPick
        {
            Id = t.Id, Name = t.Name, SubjectLabel = t.SubjectLabel,
            QuestionCount = t.QuestionCount, MaxScore = t.MaxScore,
        })];
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var s = Search.Trim();
        Items.Clear();
        foreach (var t in _all)
        {
            // With an empty search every test is kept. Otherwise the name or subject label must
            // contain the trimmed text, ignoring case, and a missing label counts as empty.
            if (s.Length > 0
                && !t.Name.Contains(s, StringComparison.OrdinalIgnoreCase)
                && !(t.SubjectLabel ?? "").Contains(s, StringComparison.OrdinalIgnoreCase))
                continue;
            Items.Add(t);
        }
        // The select-all box resets on every filter without unticking any row; ticks on hidden
        // rows stay.
        _resettingAll = true;
        try { AllChecked = false; }
        finally { _resettingAll = false; }
        UpdateStatus();
    }

    private void UpdateStatus()
        => Status = Loc.F("srv.tests_selected", Items.Count, _all.Count(t => t.IsSelected));

    partial void OnSearchChanged(string value) => ApplyFilter();
    partial void OnAllCheckedChanged(bool value)
    {
        if (_resettingAll) return;
        // Only the visible rows change, so hidden selections are kept.
        foreach (var t in Items) t.IsSelected = value;
        UpdateStatus();
    }

    public async Task<bool> AddSelectedAsync()
    {
        // Guards against a second submit while adds are still running.
        if (Busy) return false;
        // Taken from every test rather than Items, so selected tests hidden by the search are
        // added too.
        var picks = _all.Where(t => t.IsSelected).ToList();
        if (picks.Count == 0) { Status = Loc.T("srv.no_tests_selected"); return false; }
        Busy = true;
        try
        {
            var added = 0;
            foreach (var pick in picks)
                // only the tests the server actually attached are counted
                if ((await _state.Server.AddTestFromLibraryAsync(
                        _state.LibraryTests, pick.Id, _subjectId)).Added > 0)
                    added++;
            Changed = added > 0;
            if (added < picks.Count)
            {
                Status = Loc.F("srv.added_tests_the_rest_are_no", added, picks.Count);
                // A partial add still reports success if anything was attached, and the status
                // names the shortfall.
                return added > 0;
            }
            return true;
        }
        catch (Exception e) { Status = Loc.F("common.error", e.Message); return false; }
        finally { Busy = false; }
    }
}

/// One version (root/variant) of the chosen test, for the preview's version selector.
public sealed class TestTabVm
{
    public int TestId { get; init; }
    public string Name { get; init; } = "";
}

/// The "all documents of the test" preview dialog — one version at a time,
/// chosen with a dropdown over the test document and its variants.
public sealed partial class TestPreviewDialogViewModel : ObservableObject
{
    private readonly AppState _state;

    public string BaseUri => _state.Server.ExamBaseUri;
    public ObservableCollection<TestTabVm> Tabs { get; } = [];

    public TestPreviewDialogViewModel(AppState state, int rootTestId, int? initialTestId = null)
    {
        _state = state;
        foreach (var v in state.Server.TestVariants(rootTestId))
            Tabs.Add(new TestTabVm
            {
                TestId = v.TestId,
                // the test document is a "master" of a (possibly empty) variant set
                Name = v.IsRoot ? Loc.F("srv.master", v.Name) : v.Name,
            });
        // An absent or unknown id falls back to the first version. With no versions the tab stays
        // null and the document empty.
        SelectedTab = Tabs.FirstOrDefault(t => t.TestId == (initialTestId ?? -1))
                      ?? Tabs.FirstOrDefault();
    }

    [ObservableProperty] private TestTabVm? _selectedTab;
    [ObservableProperty] private string _documentHtml = "";

    partial void OnSelectedTabChanged(TestTabVm? value)
        => DocumentHtml = value == null ? "" : _state.Server.TestDocumentHtml(value.TestId, true);
}
