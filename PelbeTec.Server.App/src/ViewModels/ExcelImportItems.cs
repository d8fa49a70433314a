using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>One column of the sheet in a picker; Index -1 means "skip".</summary>
public sealed class ColumnOption
{
    public int Index { get; init; }
    public string Display { get; init; } = "";
    public override string ToString() => Display;
}

/// <summary>One row of the Excel import preview.</summary>
public sealed class PreviewStudentVm
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Sbd { get; init; }
    public string? Group { get; init; }
    public string? Birthday { get; init; }
    public string? Gender { get; init; }
    public int? RoomId { get; init; }
    public int? SlotId { get; init; }
}

/// <summary>A room or slot of the exam that imported rows can be assigned to.</summary>
public sealed record AssignTarget(int Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>One value found in the file's room/slot column and the target it maps to.</summary>
public sealed partial class ImportValueMap : ObservableObject
{
    public string Value { get; init; } = "";
    public int Rows { get; init; }
    public IReadOnlyList<AssignTarget> Targets { get; init; } = [];
    [ObservableProperty] private AssignTarget? _target;
    public event Action? Edited;
    partial void OnTargetChanged(AssignTarget? value) => Edited?.Invoke();
}

/// <summary>
/// Assigns each imported row to a room or slot: the admin picks the column that holds it, and
/// each distinct value in that column maps onto one target (matched by name where it can be).
/// With a single target there is nothing to pick: every row goes there.
/// </summary>
public sealed partial class ImportAssignColumn : ObservableObject
{
    private readonly IReadOnlyList<AssignTarget> _targets;
    private readonly Dictionary<string, ImportValueMap> _byValue = new(StringComparer.OrdinalIgnoreCase);

    public string Label { get; }
    public ObservableCollection<ColumnOption> Columns { get; }
    public ObservableCollection<ImportValueMap> Entries { get; } = [];
    /// <summary>Several targets: the admin maps a column.</summary>
    public bool Active => _targets.Count > 1;
    /// <summary>A single target: every row goes to it.</summary>
    public bool HasAuto => _targets.Count == 1;
    public bool ShowColumnPicker => Active;
    public bool HasEntries => Entries.Count > 0;
    public string Hint => HasAuto ? $"{Label}: {_targets[0].Name}" : "";
    public bool HasHint => HasAuto;

    [ObservableProperty] private ColumnOption? _column;

    public event Action? ColumnPicked;
    public event Action? MapEdited;

    public ImportAssignColumn(string label, IReadOnlyList<AssignTarget> targets, ObservableCollection<ColumnOption> columns)
    {
        Label = label; _targets = targets; Columns = columns;
    }

    partial void OnColumnChanged(ColumnOption? value) => ColumnPicked?.Invoke();

    /// <summary>Collects the distinct values of the picked column below the header row.</summary>
    public void RebuildMaps(List<string[]> grid, int headerRow)
    {
        Entries.Clear();
        _byValue.Clear();
        if (Active && Column is { Index: >= 0 } col)
        {
            foreach (var g in grid.Skip(headerRow).Select(r => Cell(r, col.Index)).Where(v => v.Length > 0)
                         .GroupBy(v => v, StringComparer.OrdinalIgnoreCase))
            {
                var map = new ImportValueMap
                {
                    Value = g.Key, Rows = g.Count(), Targets = _targets,
                    Target = _targets.FirstOrDefault(t => Same(t.Name, g.Key)),
                };
                map.Edited += () => MapEdited?.Invoke();
                _byValue[g.Key] = map;
                Entries.Add(map);
            }
        }
        OnPropertyChanged(nameof(HasEntries));
    }

    /// <summary>The target id for a row, or null when the row's value maps to nothing.</summary>
    public int? Resolve(string[] row)
    {
        if (HasAuto) return _targets[0].Id;
        if (Column is not { Index: >= 0 } col) return null;
        return _byValue.TryGetValue(Cell(row, col.Index), out var m) ? m.Target?.Id : null;
    }

    /// <summary>Distinct values that map to no target.</summary>
    public int UnmatchedCount => Entries.Count(e => e.Target is null);

    private static string Cell(string[] row, int i) => i >= 0 && i < row.Length ? row[i].Trim() : "";

    // "P-03" matches "P03" and "p 03": case, spaces and dashes aside.
    private static bool Same(string a, string b) => Norm(a) == Norm(b);
    private static string Norm(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
