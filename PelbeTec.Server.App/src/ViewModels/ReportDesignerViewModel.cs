/*
 * Holds the editable design of one table report and turns it back into a saved definition,
 * compiled HTML or an Excel file. Each constructor builds the preview data once, from real subject
 * data or from sample data. It then loads the stored definition for the current variant, or the
 * spec's default when none is stored. The UI edits the observable settings and the column list,
 * and BuildDefinition reads them back for compiling, saving or resetting. LibRoomPick is an
 * unrelated selectable room row for a pick list.
 */
using System.Collections.ObjectModel;
using PelbeTec.Server.App.Reports;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Màn hình thiết kế chung cho mọi báo cáo dạng bảng (<see cref="Reports.TableReportSpec"/>).</summary>
public sealed partial class ReportDesignerViewModel : ViewModelBase
{
    private readonly Reports.TableReportSpec _spec;
    /// <summary>
    /// Captured once per instance so the data is built against a single timestamp.
    /// </summary>
    private readonly DateTime _now;
    /// <summary>
    /// Current variant number; it selects both the storage key and the default definition, e.g.
    /// spec key "K" with variant 2 gives "K-3", while variant 0 gives "K".
    /// </summary>
    private int _variant;

    /// <summary>Khóa lưu mẫu của biến thể này — biến thể 0 giữ khóa gốc.</summary>
    private string StorageKey => _variant > 0 ? $"{_spec.Key}-{_variant + 1}" : _spec.Key;

    public OrgConfig Org { get; private set; }
    public TableReportData Data { get; }

    /// <summary>Đọc lại thông tin đơn vị đã lưu trên máy.</summary>
    public void ReloadOrg() => Org = ReportStore.LoadOrg();

    /// <summary>
    /// True only when the spec names two or more variants; InitVariants raises its change
    /// notification because filling VariantOptions does not.
    /// </summary>
    public bool HasVariants => VariantOptions.Count > 1;
    public IReadOnlyList<ReportVar> Variables => _spec.Variables;
    public ObservableCollection<ReportColumnVm> Columns { get; } = new();

    public ObservableCollection<string> AlignOptions { get; } =
        new() { Loc.T("srv.left"), Loc.T("srv.center"), Loc.T("srv.right") };

    public ObservableCollection<string> GroupOptions { get; } = new() { Loc.T("srv.all"), Loc.T("srv.by_room") };
    public ObservableCollection<string> PageSizes { get; } = new() { Loc.T("srv.a4_portrait"), Loc.T("srv.a4_landscape") };
    public ObservableCollection<string> VariantOptions { get; } = new();

    /// <summary>
    /// InitVariants writes the backing field directly, so the initial value raises no change
    /// notification; SwitchVariant goes through the property.
    /// </summary>
    [ObservableProperty] private int _variantIndex;
    [ObservableProperty] private bool _showIndex = true;
    [ObservableProperty] private bool _borders = true;
    [ObservableProperty] private int _groupIndex;
    [ObservableProperty] private int _pageSizeIndex;
    [ObservableProperty] private string _title = Loc.T("srv.report_designer");

    /// <summary>
    /// Header and footer HTML from the last loaded definition, used as editor starting values and
    /// by CompileSaved.
    /// </summary>
    public string InitialHeaderHtml { get; private set; } = "";
    public string InitialFooterHtml { get; private set; } = "";

    /// <summary>Thiết kế mẫu với dữ liệu thật của một môn (dùng khi đã có dữ liệu).</summary>
    public ReportDesignerViewModel(AppState state, int subjectId, Reports.TableReportSpec spec, int variant = 0)
    {
        _spec = spec;
        _now = DateTime.Now;
        _variant = variant;
        Title = Loc.F("srv.design", spec.Title);
        Org = ReportStore.LoadOrg();
        Data = spec.BuildData(state, subjectId, _now);
        InitVariants();
        LoadDefinition(ReportStore.LoadDefinition(StorageKey) ?? spec.DefaultDefinition(_variant));
    }

    /// <summary>Thiết kế mẫu dùng chung, xem trước bằng dữ liệu minh họa (menu Báo cáo).</summary>
    public ReportDesignerViewModel(Reports.TableReportSpec spec, int variant = 0)
    {
        _spec = spec;
        _now = DateTime.Now;
        _variant = variant;
        Title = Loc.F("srv.template", spec.Title);
        Org = ReportStore.LoadOrg();
        Data = spec.SampleData();
        InitVariants();
        LoadDefinition(ReportStore.LoadDefinition(StorageKey) ?? spec.DefaultDefinition(_variant));
    }

    /// <summary>
    /// Rebuilds the variant name list from the spec and syncs the selected index to the current
    /// variant.
    /// </summary>
    private void InitVariants()
    {
        VariantOptions.Clear();
        for (var i = 0; i < _spec.VariantCount; i++) VariantOptions.Add(_spec.VariantName(i));
        _variantIndex = _variant;
        OnPropertyChanged(nameof(HasVariants));
    }

    /// <summary>Chuyển sang biến thể khác (nạp mẫu riêng của biến thể).</summary>
    public void SwitchVariant(int variant)
    {
        // Negative numbers clamp to 0; there is no upper bound check here.
        _variant = variant < 0 ? 0 : variant;
        VariantIndex = _variant;
        LoadDefinition(ReportStore.LoadDefinition(StorageKey) ?? _spec.DefaultDefinition(_variant));
    }

    /// <summary>Đặt nhóm liệt kê từ menu bên ngoài (Chung | theo phòng).</summary>
    public void SetPrintGroup(int index) => GroupIndex = index;

    /// <summary>
    /// Applies a definition to the editable state. Any non-empty GroupBy maps to index 1, and only
    /// the exact text "A4-landscape" maps to landscape.
    /// </summary>
    private void LoadDefinition(ReportDefinition def)
    {
        InitialHeaderHtml = def.HeaderHtml;
        InitialFooterHtml = def.FooterHtml;
        ShowIndex = def.Table.ShowIndex;
        Borders = def.Table.Borders;
        GroupIndex = !string.IsNullOrEmpty(def.Table.GroupBy) ? 1 : 0;
        PageSizeIndex = def.PageSize == "A4-landscape" ? 1 : 0;

        Columns.Clear();
        // Stored columns come first in stored order, selected, skipping duplicates and fields the
        // spec cannot find; the remaining catalog fields follow unselected with width 0. E.g.
        // stored [B, A, Z, B] with catalog [A, B, C] gives B, A (selected) then C (unselected).
        var picked = new HashSet<string>();
        foreach (var c in def.Table.Columns)
            if (_spec.Find(c.Field) is not null && picked.Add(c.Field))
                Columns.Add(new ReportColumnVm(c.Field, c.Header, c.Align, true, c.Width));
        foreach (var c in _spec.Catalog)
            if (picked.Add(c.Field))
                Columns.Add(new ReportColumnVm(c.Field, c.Header, c.Align, false, 0));
    }

    /// <summary>
    /// Inverse of LoadDefinition: grouping index 1 writes "RoomSlot", and only selected columns are
    /// kept, in current list order, so unselected columns fall back to catalog order on the next
    /// load.
    /// </summary>
    public ReportDefinition BuildDefinition(string headerHtml, string footerHtml) => new()
    {
        Key = StorageKey,
        Title = _spec.Title,
        HeaderHtml = headerHtml,
        FooterHtml = footerHtml,
        PageSize = PageSizeIndex == 1 ? "A4-landscape" : "A4",
        Table = new TableConfig
        {
            ShowIndex = ShowIndex,
            Borders = Borders,
            GroupBy = GroupIndex == 1 ? "RoomSlot" : "",
            Columns = [.. Columns.Where(c => c.IsSelected)
                .Select(c => new ReportColumn { Field = c.Field, Header = c.Header, Width = c.Width, Align = c.Align })],
        },
    };

    /// <summary>
    /// Uses the header and footer passed in, not the initial ones, together with the current table
    /// settings.
    /// </summary>
    public string Compile(string headerHtml, string footerHtml) =>
        TableReportCompiler.Compile(_spec, BuildDefinition(headerHtml, footerHtml), Data, Org);

    public void Save(string headerHtml, string footerHtml) =>
        ReportStore.SaveDefinition(BuildDefinition(headerHtml, footerHtml));

    public Reports.TableReportSpec Spec => _spec;
    /// <summary>
    /// Previews the last loaded header and footer with whatever table settings are current.
    /// </summary>
    public string CompileSaved() => Compile(InitialHeaderHtml, InitialFooterHtml);
    public void ReloadTemplate() => LoadDefinition(ReportStore.LoadDefinition(StorageKey) ?? _spec.DefaultDefinition(_variant));

    /// <summary>Tên gợi ý cho hộp thoại lưu Excel.</summary>
    public string SuggestedFileName => _spec.Title + ".xlsx";

    /// <summary>Xuất đúng các cột/thứ tự đang chọn (tùy biến STT, số cột). Đầu trang có logo đơn vị, tiêu đề kèm tên môn.</summary>
    public void ExportExcel(string path)
    {
        // Headers and cells follow the same selected columns, so every row lines up with the
        // header. With ShowIndex set and columns Name and Room, the headers are "STT", "Name",
        // "Room" and the first row starts with "1".
        var cols = Columns.Where(c => c.IsSelected).ToList();
        var headers = new List<string>();
        if (ShowIndex) headers.Add("STT");
        headers.AddRange(cols.Select(c => c.Header));

        var rows = new List<IReadOnlyList<string>>();
        var stt = 1;
        foreach (var row in Data.Rows)
        {
            var line = new List<string>();
            if (ShowIndex) line.Add((stt++).ToString());
            // A field missing from a row becomes an empty cell rather than failing.
            line.AddRange(cols.Select(c => row.TryGetValue(c.Field, out var v) ? v : ""));
            rows.Add(line);
        }
        var org = new List<string>();
        // Organisation lines are added only when not blank, parent unit first.
        if (!string.IsNullOrWhiteSpace(Org.ParentUnit)) org.Add(Org.ParentUnit);
        if (!string.IsNullOrWhiteSpace(Org.Name)) org.Add(Org.Name);
        var motto = new List<string> { ReportText.QuocHieu, ReportText.Motto };
        // Each signature block is a caption, two blank lines and a signature hint; a blank
        // organisation footer is passed as null.
        var banner = new ReportBanner(org, motto, TryDecodeLogo(Org.LogoDataUri),
            [Loc.T("srv.prepared_by"), "", "", Loc.T("srv.signature_and_full_name")],
            [Loc.T("srv.head_of_the_institution"), "", "", Loc.T("srv.signature_and_full_name")],
            string.IsNullOrWhiteSpace(Org.Footer) ? null : Org.Footer);
        // The subject name from the "MON" variable is appended to the title only when it is not
        // blank.
        var mon = Data.Vars.TryGetValue("MON", out var m) ? m : "";
        var title = string.IsNullOrWhiteSpace(mon) ? _spec.Title : _spec.Title + " — " + mon;
        ExcelHelper.ExportTable(path, title, headers, rows, banner);
    }

    /// <summary>
    /// Accepts a data URI, decoding everything after the first "base64," (7 characters), or
    /// otherwise a file path. Blank input, bad base64 or a read error all give null.
    /// </summary>
    private static byte[]? TryDecodeLogo(string? logo)
    {
        if (string.IsNullOrWhiteSpace(logo)) return null;
        try
        {
            var markerIndex = logo.IndexOf("base64,", StringComparison.Ordinal);
            if (markerIndex >= 0) return Convert.FromBase64String(logo[(markerIndex + 7)..]);
            if (File.Exists(logo)) return File.ReadAllBytes(logo);
        }
        catch { }
        return null;
    }

    /// <summary>Xóa mẫu đã sửa, quay về thiết kế gốc (giữ nguyên dữ liệu).</summary>
    public ReportDefinition ResetToDefault()
    {
        // Removes the stored definition, then reloads the spec default and returns it so the
        // caller has its header and footer HTML.
        ReportStore.ResetDefinition(StorageKey);
        var def = _spec.DefaultDefinition(_variant);
        LoadDefinition(def);
        return def;
    }

    /// <summary>
    /// Null is ignored; a column not in the list gets index -1, which fails both bound checks, and
    /// the first and last columns cannot move past the ends.
    /// </summary>
    [RelayCommand] private void MoveUp(ReportColumnVm? c) { if (c is null) return; var i = Columns.IndexOf(c); if (i > 0) Columns.Move(i, i - 1); }
    [RelayCommand] private void MoveDown(ReportColumnVm? c) { if (c is null) return; var i = Columns.IndexOf(c); if (i >= 0 && i < Columns.Count - 1) Columns.Move(i, i + 1); }
}

public sealed partial class LibRoomPick : ObservableObject
{
    /// <summary>
    /// Read-only room details set at creation; only IsSelected changes later.
    /// </summary>
    public string Name { get; init; } = "";
    public int Capacity { get; init; }
    public int Rows { get; init; }
    public int Cols { get; init; }
    public string? Layout { get; init; }
    public bool AlreadyIn { get; init; }
    /// <summary>
    /// Uses the grid-style text only when both Rows and Cols are positive, otherwise the plain seat
    /// count.
    /// </summary>
    public string Display => Rows > 0 && Cols > 0
        ? Loc.F("srv.grid_seats", Name, Rows, Cols, Capacity)
        : Loc.F("srv.seats", Name, Capacity);
    public string AlreadyText => AlreadyIn ? Loc.T("srv.already_added") : "";
    [ObservableProperty] private bool _isSelected;
}
