/*
 * View model for a dialog that imports students from a spreadsheet file. It lists the file's
 * sheets and loads the chosen one into a string grid. It builds column pickers from the header row
 * and guesses each field's column by matching keywords in several languages. Any change of sheet,
 * header row or column choice rebuilds the preview rows. SaveAsync turns those preview rows into
 * ImportStudentRow records and hands them to the caller's save delegate.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

public sealed partial class ExcelImportDialogViewModel : ObservableObject
{
    /// <summary>
    /// LoadSheet re-reads this file each time a sheet is selected.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Called only from SaveAsync with the preview rows; anything it throws is caught there and
    /// shown in Status.
    /// </summary>
    private readonly Func<IReadOnlyList<ImportStudentRow>, Task<ImportResult>> _save;
    /// <summary>
    /// Every row of the current sheet, including the header row and any rows above it; it is reset
    /// to empty when reading fails.
    /// </summary>
    private List<string[]> _grid = [];

    public string Title { get; }
    public ObservableCollection<string> Sheets { get; } = [];
    /// Column options. Code and Name are required; the rest are optional (Index
    /// -1 = skip), and any column can serve any optional field — the dialog lets
    /// the admin pick whichever column holds what.
    public ObservableCollection<ColumnOption> Columns { get; } = [];
    /// <summary>
    /// The same columns as Columns, plus a leading skip entry with Index -1, so
    /// OptionalColumns.First() is the skip entry used as every optional fallback; the assignment
    /// pickers hold this same collection.
    /// </summary>
    public ObservableCollection<ColumnOption> OptionalColumns { get; } = [];
    /// Assign each row to a room and/or slot by mapping the file's own values
    /// (e.g. "P-03", "Ca 1") onto the event's rooms and sessions — see
    /// <see cref="ImportAssignColumn"/>. Either may be null (target absent), in
    /// which case there is no picker and no mapping for that target.
    public ImportAssignColumn? RoomAssign { get; }
    public ImportAssignColumn? SlotAssign { get; }
    /// <summary>
    /// False whenever RoomAssign is null, since both operands then are not true.
    /// </summary>
    public bool ShowRoomAssign => RoomAssign?.Active == true || (RoomAssign?.HasAuto ?? false);
    public bool ShowSlotAssign => SlotAssign?.Active == true || (SlotAssign?.HasAuto ?? false);
    /// <summary>
    /// Exactly the rows SaveAsync sends; BuildPreview clears and refills it.
    /// </summary>
    public ObservableCollection<PreviewStudentVm> Preview { get; } = [];

    /// <summary>
    /// One-based; rows after it are data, so the header sits at _grid[HeaderRow - 1].
    /// </summary>
    [ObservableProperty] private int _headerRow = 1;
    [ObservableProperty] private ColumnOption? _codeCol;
    [ObservableProperty] private ColumnOption? _nameCol;
    /// Optional second name part — a family/last-name column to combine with
    /// <see cref="NameCol"/> when the file splits the name.
    [ObservableProperty] private ColumnOption? _familyCol;
    [ObservableProperty] private ColumnOption? _sbdCol;
    [ObservableProperty] private ColumnOption? _groupCol;
    [ObservableProperty] private ColumnOption? _birthdayCol;
    [ObservableProperty] private ColumnOption? _genderCol;
    [ObservableProperty] private string _status = "";
    /// <summary>
    /// Guards SaveAsync against a second call while a save is awaited.
    /// </summary>
    [ObservableProperty] private bool _busy;

    /// <summary>
    /// Set only after a save succeeds: true when the result reports more than zero affected rows.
    /// </summary>
    public bool Changed { get; private set; }

    public ExcelImportDialogViewModel(string path, string title,
        Func<IReadOnlyList<ImportStudentRow>, Task<ImportResult>> save,
        IReadOnlyList<AssignTarget>? rooms = null,
        IReadOnlyList<AssignTarget>? slots = null)
    {
        _path = path;
        Title = title;
        _save = save;
        // The assignment pickers share OptionalColumns and resolve against _grid
        // (set by LoadSheet), so they can be wired here and rebuilt alongside the
        // column maps on a sheet / header change.
        if (rooms is { Count: > 0 })
        {
            // A newly picked column needs its value maps rebuilt from the current grid before
            // previewing, while a hand-edited map only needs a new preview.
            RoomAssign = new ImportAssignColumn(Loc.T("common.room"), rooms, OptionalColumns);
            RoomAssign.ColumnPicked += () => { RoomAssign.RebuildMaps(_grid, HeaderRow); BuildPreview(); };
            RoomAssign.MapEdited += BuildPreview;
        }
        if (slots is { Count: > 0 })
        {
            SlotAssign = new ImportAssignColumn(Loc.T("common.slot"), slots, OptionalColumns);
            SlotAssign.ColumnPicked += () => { SlotAssign.RebuildMaps(_grid, HeaderRow); BuildPreview(); };
            SlotAssign.MapEdited += BuildPreview;
        }
        try
        {
            // If reading fails, Sheets stays empty, SelectedSheet stays null, and no sheet loads;
            // Status keeps the error.
            foreach (var s in ExcelHelper.SheetNames(path)) Sheets.Add(s);
        }
        catch (Exception ex)
        {
            Status = Loc.F("common.could_not_read_the_file", ex.Message);
        }
        // Setting this runs OnSelectedSheetChanged, which loads the first sheet.
        SelectedSheet = Sheets.FirstOrDefault();
    }

    [ObservableProperty] private string? _selectedSheet;

    partial void OnSelectedSheetChanged(string? value) => LoadSheet();

    // Changing the header row moves the columns and reads the grid past the new
    // header, so re-map and re-preview rather than leave the old ones.
    partial void OnHeaderRowChanged(int value) { RebuildColumns(true); RebuildAssignMaps(); BuildPreview(); }

    /// <summary>
    /// During auto-mapping each of these assignments fires a preview build in turn; the last
    /// BuildPreview in LoadSheet is the one that sees the rebuilt assignment maps.
    /// </summary>
    partial void OnCodeColChanged(ColumnOption? value) => BuildPreview();
    partial void OnNameColChanged(ColumnOption? value) => BuildPreview();
    partial void OnFamilyColChanged(ColumnOption? value) => BuildPreview();
    partial void OnSbdColChanged(ColumnOption? value) => BuildPreview();
    partial void OnGroupColChanged(ColumnOption? value) => BuildPreview();
    partial void OnBirthdayColChanged(ColumnOption? value) => BuildPreview();
    partial void OnGenderColChanged(ColumnOption? value) => BuildPreview();

    private void LoadSheet()
    {
        if (string.IsNullOrEmpty(SelectedSheet)) return;
        try { _grid = ExcelHelper.ReadAllRows(_path, SelectedSheet); }
        catch (Exception ex) { Status = Loc.F("srv.error_reading_sheet", ex.Message); _grid = []; }
        // A header row pushed past the end of the (possibly shorter) sheet has
        // no columns to map, which strands the preview on stale entries.
        if (HeaderRow < 1) HeaderRow = 1;
        if (HeaderRow > _grid.Count) HeaderRow = _grid.Count == 0 ? 1 : _grid.Count;
        RebuildColumns(autoMap: true);
        RebuildAssignMaps();
        BuildPreview();
    }

    private void RebuildColumns(bool autoMap)
    {
        Columns.Clear();
        OptionalColumns.Clear();
        OptionalColumns.Add(new ColumnOption { Index = -1, Display = Loc.T("srv.skip") });
        // With no header row in range, only the skip option is offered.
        if (_grid.Count >= HeaderRow && HeaderRow >= 1)
        {
            var header = _grid[HeaderRow - 1];
            for (var i = 0; i < header.Length; i++)
            {
                var display = Loc.F("srv.column", i + 1, header[i]);
                Columns.Add(new ColumnOption { Index = i, Display = display });
                OptionalColumns.Add(new ColumnOption { Index = i, Display = display });
            }
        }
        if (!autoMap) return;
        // A family-name column sits beside the given-name one and both read
        // "name" / "họ tên", so the Name match would otherwise pick the wrong
        // half; naming it first keeps the two parts distinct.
        // Code offers the skip option too: an unmapped code takes the candidate no.
        CodeCol = Find(OptionalColumns, "mã hs", "mã học sinh", "mã đăng nhập", "mã",
                       "code", "código", "codice", "kode", "kennung") ?? OptionalColumns.FirstOrDefault(c => c.Index == 0) ?? OptionalColumns.First();
        // A negative index matches no option, which leaves FamilyCol on skip.
        var familyIndex = _grid.Count >= HeaderRow && HeaderRow >= 1
            ? ImportNameColumns.FindFamilyColumn(_grid[HeaderRow - 1]) : -1;
        FamilyCol = OptionalColumns.FirstOrDefault(c => c.Index == familyIndex && c.Index >= 0)
                    ?? OptionalColumns.First();
        var nameCands = Columns.Where(c => c.Index != familyIndex).ToList();
        // Given-name keywords are tried only when a family column exists, so Name lands on the
        // other half of the split name.
        var givenName = familyIndex >= 0
            ? Find(nameCands, "first name", "given name", "forename", "prénom", "prenom", "vorname",
                   "primeiro nome", "nama depan", "nombre", "tên")
            : null;
        // Fallbacks run in order: any column that is neither family nor code, then the first
        // column, and null when there are no columns.
        NameCol = givenName
                  ?? Find(nameCands, "họ tên", "họ và tên", "tên", "name", "nombre", "nom", "nome", "nama")
                  ?? nameCands.FirstOrDefault(c => c.Index != CodeCol?.Index)
                  ?? Columns.FirstOrDefault();
        SbdCol = Find(OptionalColumns, "sbd", "số báo", "so bao", "stt", "số thứ tự", "so thu tu", "thứ tự",
                      "cand. no", "candidate no", "n.º", "n°", "teiln.-nr", "nº", "no. peserta", "nomor")
                 ?? OptionalColumns.First();
        GroupCol = Find(OptionalColumns, "lớp", "nhóm", "group", "class", "clase", "classe", "klasse",
                        "turma", "kelas", "grupo", "gruppe", "kelompok")
                   ?? OptionalColumns.First();
        // The column chosen for Code is excluded, so the same column cannot also be guessed as the
        // birthday.
        BirthdayCol = Find(OptionalColumns.Where(c => c.Index != (CodeCol?.Index ?? -1)),
                           "ngày sinh", "ngay sinh", "birth", "dob", "sinh",
                           "nacimiento", "naissance", "geburt", "nascimento", "lahir")
                      ?? OptionalColumns.First();
        GenderCol = Find(OptionalColumns, "giới tính", "gioi tinh", "giới", "gender", "phái",
                         "sex", "sexo", "sexe", "geschlecht", "género", "genre", "gênero", "jenis kelamin")
                    ?? OptionalColumns.First();
        // Room and slot columns are guessed only for active pickers.
        if (RoomAssign is { Active: true })
            RoomAssign.Column = Find(OptionalColumns, "phòng", "phong", "room",
                                     "sala", "salle", "raum", "ruang") ?? OptionalColumns.First();
        if (SlotAssign is { Active: true })
            SlotAssign.Column = Find(OptionalColumns, "ca thi", "ca ", "kíp", "kip", "buổi", "buoi",
                                     "slot", "session", ": ca", "turno", "créneau", "creneau",
                                     "termin", "sesión", "sessão", "sesi") ?? OptionalColumns.First();
    }

    private void RebuildAssignMaps()
    {
        RoomAssign?.RebuildMaps(_grid, HeaderRow);
        SlotAssign?.RebuildMaps(_grid, HeaderRow);
    }

    /// <summary>
    /// Returns the first non-skip column whose Display contains any key, ignoring case but not
    /// diacritics; column order decides, not key order.
    /// </summary>
    private static ColumnOption? Find(IEnumerable<ColumnOption> cols, params string[] keys) =>
        cols.FirstOrDefault(c => c.Index >= 0 && keys.Any(k => c.Display.Contains(k, StringComparison.OrdinalIgnoreCase)));

    private void BuildPreview()
    {
        Preview.Clear();
        // Without a code or candidate-number column no row can be keyed, so the preview stays
        // empty and SaveAsync refuses.
        if ((CodeCol is null || CodeCol.Index < 0) && (SbdCol is null || SbdCol.Index < 0))
        {
            Status = Loc.T("srv.select_the_code_column");
            return;
        }
        // Skipping HeaderRow rows drops the header and everything above it.
        foreach (var row in _grid.Skip(HeaderRow))
        {
            var sbd = Cell(row, SbdCol?.Index ?? -1);
            // With Code set to skip, the candidate number becomes the code, e.g. sbd "012" gives
            // code "012"; rows whose code is blank are left out.
            var code = CodeCol is { Index: >= 0 } ? Cell(row, CodeCol.Index) : sbd;
            if (string.IsNullOrWhiteSpace(code)) continue;
            var name = ImportNameColumns.Join(
                Cell(row, NameCol?.Index ?? -1),
                Cell(row, FamilyCol?.Index ?? -1),
                Loc.Language);
            var grp = Cell(row, GroupCol?.Index ?? -1);
            var bday = Cell(row, BirthdayCol?.Index ?? -1);
            var gender = Cell(row, GenderCol?.Index ?? -1);
            Preview.Add(new PreviewStudentVm
            {
                Code = code, Name = name,
                Sbd = string.IsNullOrWhiteSpace(sbd) ? null : sbd,
                Group = string.IsNullOrWhiteSpace(grp) ? null : grp,
                Birthday = string.IsNullOrWhiteSpace(bday) ? null : bday,
                Gender = string.IsNullOrWhiteSpace(gender) ? null : gender,
                RoomId = RoomAssign?.Resolve(row),
                SlotId = SlotAssign?.Resolve(row),
            });
        }
        Status = Loc.F("srv.previewing_rows", Preview.Count, AssignWarning());
    }

    /// <summary>
    /// Returns "" when nothing is unmatched, otherwise the message with two leading spaces so it
    /// follows the row count in Status.
    /// </summary>
    private string AssignWarning()
    {
        var problems = new List<string>();
        // A null picker gives a null count, which fails the pattern, so it adds nothing.
        if (RoomAssign?.UnmatchedCount is > 0 and var roomBad) problems.Add(Loc.F("srv.room_values_unmatched", roomBad));
        if (SlotAssign?.UnmatchedCount is > 0 and var slotBad) problems.Add(Loc.F("srv.slot_values_unmatched", slotBad));
        return problems.Count == 0 ? "" : $"  {Loc.F("srv.leave_blank_to_skip_assignment", string.Join("; ", problems))}";
    }

    /// <summary>
    /// Skipped columns (-1) and rows shorter than the index both read as blank.
    /// </summary>
    private static string Cell(string[] row, int idx) => idx >= 0 && idx < row.Length ? row[idx] : "";

    public async Task<bool> SaveAsync()
    {
        if (Busy) return false;
        if (Preview.Count == 0)
        {
            Status = Loc.T("srv.no_rows_to_import");
            return false;
        }
        Busy = true;
        Status = Loc.T("srv.saving");
        try
        {
            // Sbd goes last in the positional arguments, after the room and slot ids.
            var rows = Preview.Select(p => new ImportStudentRow(p.Code, p.Name, p.Group, p.Birthday, p.Gender, p.RoomId, p.SlotId, p.Sbd)).ToList();
            var res = await _save(rows);
            Changed = res.Affected > 0;
            Status = "✓ " + res.Summary();
            return true;
        }
        catch (Exception ex)
        {
            Status = Loc.F("srv.save_error", ex.Message);
            return false;
        }
        finally
        {
            // Cleared in finally so the dialog can save again after a thrown error.
            Busy = false;
        }
    }
}
