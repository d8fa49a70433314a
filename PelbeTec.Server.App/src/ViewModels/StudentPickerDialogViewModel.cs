/*
 * Lets the user tick library students to add to one subject. The constructor starts loading
 * without awaiting it. Loading wraps each library student as a pick row, flags rows whose code
 * already belongs to the subject, and builds the group list. Search, group and select-all changes
 * only rebuild or retick the visible Items. _all keeps every row and its tick, so the status count
 * and AddSelectedAsync cover all ticked rows, including rows hidden by the filter.
 * AddSelectedAsync sends the chosen rows to the server import and reports its summary.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Dashboard;
using PelbeTec.Server.Core.Library;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Một hàng "chọn từ thư viện" — đánh dấu <see cref="IsSelected"/> cho thí sinh được thêm.</summary>
public sealed partial class LibStudentPick : ObservableObject
{
    public string Code { get; init; } = "";
    public string FullName { get; init; } = "";
    public string? Group { get; init; }
    public bool AlreadyIn { get; init; }

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// The group is appended in parentheses only when it is non-empty, e.g. "A01 — Lan (10A)" or
    /// just "A01 — Lan".
    /// </summary>
    public string Display => string.IsNullOrEmpty(Group) ? Code + " — " + FullName : $"{Code} — {FullName} ({Group})";
    public string AlreadyText => AlreadyIn ? Loc.T("srv.already_added") : "";
}

/// <summary>ViewModel dialog "Thêm từ thư viện": lọc theo nhóm hoặc tìm kiếm và tích chọn
/// thí sinh để ghi thẳng vào bảng <c>students</c> của môn.</summary>
public sealed partial class StudentPickerDialogViewModel : ObservableObject
{
    /// <summary>
    /// This is read from Loc on every access, so the first Groups entry and the comparisons in
    /// ApplyFilter use the same localized text.
    /// </summary>
    private static string AllGroups => Loc.T("srv.all_groups");

    private readonly AppState _state;
    private readonly int _subjectId;
    /// <summary>
    /// This holds every library row. Items is only the filtered view over it, and ticks survive
    /// here across filter changes.
    /// </summary>
    private System.Collections.Generic.List<LibStudentPick> _all = new();

    public ObservableCollection<LibStudentPick> Items { get; } = new();
    public ObservableCollection<string> Groups { get; } = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string? _selectedGroup;
    [ObservableProperty] private bool _allChecked;
    /// <summary>
    /// This is set while ApplyFilter clears AllChecked, so OnAllCheckedChanged does not untick the
    /// visible rows at the same time.
    /// </summary>
    private bool _resettingAll;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;

    /// <summary>Ghi nhận đã thêm thí sinh (dùng để quyết định tải lại danh sách).</summary>
    public bool Changed { get; private set; }

    public StudentPickerDialogViewModel(AppState state, int subjectId)
    {
        _state = state;
        _subjectId = subjectId;
        // The constructor returns before any rows exist. Items, Groups and Status fill in once the
        // library query completes.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Đánh dấu những mã đã có trong môn để không thêm trùng (đã có thì thôi, không ghi đè).
        var inSubject = _state.Snapshot().Candidates
            .Where(c => c.SubjectId == _subjectId).Select(c => c.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var students = await _state.Library.StudentsAsync(null);
        _all = students.Select(s => new LibStudentPick
        {
            Code = s.Code, FullName = s.FullName, Group = s.Group,
            AlreadyIn = inSubject.Contains(s.Code),
        }).ToList();
        // Every tick change on any row, visible or not, refreshes the status count.
        foreach (var pick in _all) pick.PropertyChanged += OnPickSelectionChanged;

        Groups.Clear();
        Groups.Add(AllGroups);
        // Group names are trimmed and blank ones dropped. Exact duplicates are merged, and the
        // rest is sorted and listed after the all-groups entry.
        foreach (var g in _all.Select(s => s.Group).Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g!.Trim()).Distinct().OrderBy(g => g))
            Groups.Add(g);
        SelectedGroup = AllGroups;
        ApplyFilter();
    }

    partial void OnSearchChanged(string value) => ApplyFilter();

    partial void OnSelectedGroupChanged(string? value) => ApplyFilter();

    partial void OnAllCheckedChanged(bool value)
    {
        if (_resettingAll) return;
        // Only visible rows not already in the subject are ticked or unticked. Hidden rows keep
        // their current state.
        foreach (var s in Items.Where(s => !s.AlreadyIn)) s.IsSelected = value;
        UpdateStatus();
    }

    private void ApplyFilter()
    {
        string q = Search.Trim();
        string? grp = SelectedGroup;
        Items.Clear();
        foreach (var s in _all)
        {
            // A row passes when no specific group is selected, or when its trimmed group equals
            // the selection ignoring case. A row with no group fails any specific group.
            if (grp is not null && grp != AllGroups
                && !string.Equals(s.Group?.Trim(), grp, StringComparison.OrdinalIgnoreCase)) continue;
            // An empty trimmed query keeps every row. Otherwise the code or the full name must
            // contain it, ignoring case.
            if (q.Length > 0 && !s.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
                             && !s.FullName.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
            Items.Add(s);
        }
        // The select-all box resets on every filter without unticking any row; ticks on rows
        // hidden by the filter stay set.
        _resettingAll = true;
        try { AllChecked = false; }
        finally { _resettingAll = false; }
        UpdateStatus();
    }

    private void OnPickSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LibStudentPick.IsSelected)) UpdateStatus();
    }

    private void UpdateStatus()
    {
        // The first number counts visible rows, while the second counts ticked new rows across all
        // rows. For example, 12 shown and 3 selected can include ticked rows hidden by the filter.
        Status = Loc.F("srv.candidates_selected", Items.Count, _all.Count(s => s.IsSelected && !s.AlreadyIn));
    }

    public async Task<bool> AddSelectedAsync()
    {
        if (Busy) return false;
        // Rows already in the subject are skipped even if ticked, so nothing existing is
        // overwritten.
        var chosen = _all.Where(s => s.IsSelected && !s.AlreadyIn).ToList();
        if (chosen.Count == 0)
        {
            Status = Loc.T("srv.no_new_candidates_selected");
            return false;
        }

        Busy = true;
        try
        {
            // Each tuple carries only code, name and group, and its five remaining fields are
            // null.
            var rows = chosen.Select(p => (p.Code, p.FullName, p.Group, (string?)null, (string?)null, (int?)null, (int?)null, (string?)null)).ToList();
            ImportResult r = await _state.Server.ImportStudentsToSubjectAsync(_subjectId, rows);
            // A true return means the import call completed, even if nothing was affected. Changed
            // is set only when rows were actually affected.
            Changed = r.Affected > 0;
            Status = r.Summary();
            return true;
        }
        catch (Exception ex)
        {
            Status = Loc.F("common.error", ex.Message);
            return false;
        }
        finally
        {
            Busy = false;
        }
    }
}
