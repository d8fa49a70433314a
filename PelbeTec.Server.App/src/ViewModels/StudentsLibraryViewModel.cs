/*
 * Two view models back the student screens. The library one loads students from the library
 * repository, filtered by the search text, into checkbox rows. It tracks the selected count, the
 * total count and an all-selected flag, and runs add, delete, bulk group and Excel import against
 * the repository, reloading after the edits it makes directly. A shared _suppress flag stops row
 * toggles and the all-selected toggle from feeding back into each other while code changes
 * selection in bulk. The password one fetches students with stats from the server, filters them
 * locally, and saves per-row or mode-based passwords, reloading afterwards.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.Core.Library;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Quản lý dữ liệu <b>danh mục học sinh</b> (thư viện) — thêm tay, lọc/hiển thị,
/// đánh dấu nhiều dòng + gán <i>nhóm lớp</i> hàng loạt, nhập từ Excel (có xem trước),
/// xoá. Tương tác trực tiếp với DB thư viện; không liên kết môn/phiên.</summary>
public sealed partial class StudentsLibraryViewModel : ViewModelBase
{
    private readonly AppContext _app;

    public StudentsLibraryViewModel(AppContext app)
    {
        _app = app;
        // The first load starts without being awaited, so the list fills in after construction
        // returns.
        _ = ReloadAsync();
    }

    /// <summary>Kho dữ liệu thư viện.</summary>
    public LibraryRepository Library => _app.Library;

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _newCode = "";
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newGroup = "";
    [ObservableProperty] private string _bulkGroup = "";
    [ObservableProperty] private string _status = "";

    // === Chọn nhiều dòng (checkbox) ===
    public ObservableCollection<StudentRow> Students { get; } = [];
    [ObservableProperty] private bool _allSelected;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private int _totalCount;
    public bool HasSelection => SelectedCount > 0;
    private bool _suppress; // chặn vòng lặp tick/“chọn tất cả”

    /// <summary>Tải lại học sinh thư viện (lọc theo <see cref="Search"/>).
    /// Gọi khi vào màn & sau mỗi thay đổi.</summary>
    public async Task ReloadAsync()
    {
        var items = await _app.Library.StudentsAsync(Search);
        // While rows are rebuilt, any toggle callback they raise is ignored; a single Recount runs
        // once the list is complete.
        _suppress = true;
        Students.Clear();
        foreach (var s in items) Students.Add(new StudentRow(s, OnRowToggled));
        _suppress = false;
        TotalCount = Students.Count;
        Recount();
    }

    /// <summary>
    /// Each change to Search starts a fresh reload without awaiting it.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = ReloadAsync();

    /// <summary>
    /// Toggles raised while code sets selection in bulk are skipped, because that code recounts
    /// once itself.
    /// </summary>
    private void OnRowToggled() { if (!_suppress) Recount(); }

    private void Recount()
    {
        SelectedCount = Students.Count(s => s.IsSelected);
        OnPropertyChanged(nameof(HasSelection));
        // AllSelected is written under _suppress so OnAllSelectedChanged does not push it back
        // onto every row. With 3 rows all ticked it becomes true. If one is then unticked, 2 of 3
        // makes it false and leaves the other two ticked. An empty list gives false.
        _suppress = true; AllSelected = Students.Count > 0 && SelectedCount == Students.Count; _suppress = false;
    }

    /// <summary>Bật/tắt chọn tất cả các dòng đang hiển thị.</summary>
    partial void OnAllSelectedChanged(bool value)
    {
        // Returns when the change came from Recount, so only a direct toggle of the flag spreads
        // to the rows.
        if (_suppress) return;
        _suppress = true;
        foreach (var s in Students) s.IsSelected = value;
        _suppress = false;
        Recount();
    }

    /// <summary>
    /// Only rows currently shown, which are those matching Search, can be selected, so bulk actions
    /// never reach filtered-out students.
    /// </summary>
    private int[] SelectedIds() => Students.Where(s => s.IsSelected).Select(s => s.Id).ToArray();

    [RelayCommand]
    private async Task Add()
    {
        // The code is required; the name may be blank, and a blank group is stored as null rather
        // than as an empty string.
        if (string.IsNullOrWhiteSpace(NewCode)) { Status = Loc.T("srv.enter_a_candidate_code_before_adding"); return; }
        await _app.Library.AddStudentAsync(NewCode.Trim(), NewName.Trim(), string.IsNullOrWhiteSpace(NewGroup) ? null : NewGroup.Trim());
        NewCode = ""; NewName = ""; NewGroup = "";
        await ReloadAsync();
        Status = Loc.T("srv.candidate_added");
    }

    public async Task DeleteAsync(StudentRow s)
    {
        await _app.Library.DeleteStudentAsync(s.Id);
        await ReloadAsync();
        Status = Loc.F("srv.deleted", s.Code);
    }

    /// <summary>Xoá hàng loạt các mục đang chọn khỏi thư viện.</summary>
    public async Task DeleteSelectedAsync()
    {
        // With nothing selected it returns quietly and Status is left as it was.
        var ids = SelectedIds(); if (ids.Length == 0) return;
        // Status shows the count the repository returns, not the number of ids sent.
        var n = await _app.Library.DeleteStudentsAsync(ids);
        await ReloadAsync();
        Status = Loc.F("srv.deleted_candidates", n);
    }

    /// <summary>Gán <c>nhóm lớp</c> cho các mục đang chọn; rỗng = bỏ nhóm.</summary>
    public async Task ApplyBulkGroupAsync()
    {
        var ids = SelectedIds(); if (ids.Length == 0) return;
        // A blank or whitespace BulkGroup becomes null, which clears the group; otherwise the
        // trimmed text is assigned.
        string? grp = string.IsNullOrWhiteSpace(BulkGroup) ? null : BulkGroup.Trim();
        var n = await _app.Library.SetStudentGroupAsync(ids, grp);
        BulkGroup = "";
        await ReloadAsync();
        Status = grp == null ? Loc.F("srv.cleared_the_class_group_of_candidates", n) : Loc.F("srv.set_class_group_for_candidates", grp, n);
    }

    /// <summary>Bỏ chọn tất cả.</summary>
    public void ClearSelection()
    {
        // Rows are unticked under _suppress so there is one Recount instead of one per row.
        _suppress = true; foreach (var s in Students) s.IsSelected = false; _suppress = false;
        Recount();
    }

    /// <summary>Dựng hộp xem trước nhập Excel. <c>Group</c> mỗi dòng được đưa vào.</summary>
    public ExcelImportDialogViewModel BuildImportDialog(string path) => new(path, Loc.T("srv.import_students_into_the_library"), async rows =>
    {
        int added = 0;
        // Rows are added one at a time. Gender is passed through GenderText.Normalize only when
        // present, and the result reports the added count with zeros in its other three fields.
        foreach (var r in rows) { await _app.Library.AddStudentAsync(r.Code, r.Name, r.Group, r.Birthday, r.Gender is { } g ? GenderText.Normalize(g) : null); added++; }
        return new PelbeTec.Server.Core.Persistence.ImportResult(added, 0, 0, 0);
    });

    /// <summary>
    /// The import callback does not reload, so the caller refreshes through this after the dialog
    /// finishes.
    /// </summary>
    public Task RefreshAfterImport() => ReloadAsync();
}

/// <summary>Một dòng học sinh trên bảng mật khẩu + mật khẩu mới nhập tay.</summary>
public sealed partial class StudentPwRow : ObservableObject
{
    public int Id { get; }
    public string Code { get; }
    public string FullName { get; }
    public int SubjectCount { get; }
    [ObservableProperty] private bool _hasPassword;
    [ObservableProperty] private string _newPassword = "";

    public StudentPwRow(int id, string code, string fullName, int subjectCount, bool hasPassword)
    {
        // The backing field is set directly, so no change notification fires during construction.
        Id = id; Code = code; FullName = fullName; SubjectCount = subjectCount; _hasPassword = hasPassword;
    }
}

public sealed partial class StudentsPasswordViewModel : ViewModelBase
{
    private readonly AppState _state;
    public ObservableCollection<StudentPwRow> Students { get; } = [];
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _status = "";

    public StudentsPasswordViewModel(AppState state)
    {
        _state = state;
        _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // The whole list is fetched from the server on every reload and filtered here.
        var all = await _state.Server.GetStudentsWithStatsAsync();
        Students.Clear();
        foreach (var s in all)
        {
            // A blank search keeps every student. Otherwise a case-insensitive substring match on
            // code or full name is used, so "an" matches code "AN01" and name "Lan".
            if (string.IsNullOrWhiteSpace(Search) || s.Code.Contains(Search, StringComparison.OrdinalIgnoreCase) || s.FullName.Contains(Search, StringComparison.OrdinalIgnoreCase))
                Students.Add(new StudentPwRow(s.StudentId, s.Code, s.FullName, s.SubjectCount, s.HasPassword));
        }
    }

    partial void OnSearchChanged(string value) => _ = ReloadAsync();

    [RelayCommand]
    private Task Reload() => ReloadAsync();

    public PasswordModeDialogViewModel BuildPasswordDialog() =>
        new(Loc.T("srv.applies_to_all_candidates_in_the"), true);

    public async Task ApplyPasswordModeAsync(PasswordModeDialogViewModel d)
    {
        var count = await _state.Server.SetStudentsPasswordByModeAsync(null, d.Mode, d.FixedValue, d.RandomLength, d.Overwrite);
        // If no mode is selected, the label passed to the message is null.
        Status = Loc.F("srv.password_set_for_candidates", d.SelectedMode?.Label, count);
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task SavePassword(StudentPwRow? row)
    {
        if (row == null) return;
        // An empty box is sent as null, and the status then reports the password as cleared; the
        // box is emptied after saving.
        var pw = string.IsNullOrEmpty(row.NewPassword) ? null : row.NewPassword;
        await _state.Server.SetStudentPasswordAsync(row.Id, pw);
        Status = pw == null ? Loc.F("srv.password_cleared_for", row.Code) : Loc.F("srv.password_saved_for", row.Code);
        row.NewPassword = "";
        await ReloadAsync();
    }
}
