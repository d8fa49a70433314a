using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.Core.Seating;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>One place of a room's grid: a machine (on) or an aisle (off).</summary>
public sealed partial class MachineCell : ObservableObject
{
    public int Index { get; init; }
    [ObservableProperty] private bool _on;
}

/// <summary>
/// A room's machine grid: rows × columns of places, each holding a machine or not. The result is
/// the row-major mask <see cref="RoomLayout"/> reads ('1' machine, '0' aisle).
/// </summary>
public sealed partial class MachineLayoutDialogViewModel : ObservableObject
{
    public string RoomName { get; }
    public ObservableCollection<MachineCell> Cells { get; } = new();
    [ObservableProperty] private int _rows;
    [ObservableProperty] private int _cols;
    [ObservableProperty] private string _summary = "";

    public bool Saved { get; private set; }
    public int ResultRows { get; private set; }
    public int ResultCols { get; private set; }
    public string? ResultLayout { get; private set; }

    public MachineLayoutDialogViewModel(string name, int rows, int cols, string? layout)
    {
        RoomName = name;
        _rows = Math.Max(1, rows);
        _cols = Math.Max(1, cols);
        Build((r, c) => RoomLayout.IsOn(layout, rows, cols, r, c));
    }

    /// <summary>Rebuilds the cells at the current size, keeping the places that still exist.</summary>
    private void Build(Func<int, int, bool> on)
    {
        var cells = new List<MachineCell>();
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Cols; c++)
                cells.Add(new MachineCell { Index = r * Cols + c + 1, On = on(r, c) });
        Cells.Clear();
        foreach (var cell in cells) Cells.Add(cell);
        Toggled();
    }

    private void Resize(int rows, int cols)
    {
        if (rows < 1 || cols < 1) return;
        var old = Cells.Select(c => c.On).ToList();
        int oldCols = Cols, oldRows = Rows;
        Rows = rows; Cols = cols;
        Build((r, c) => r >= oldRows || c >= oldCols || old[r * oldCols + c]);
    }

    [RelayCommand] private void AddRow() => Resize(Rows + 1, Cols);
    [RelayCommand] private void RemoveRow() => Resize(Rows - 1, Cols);
    [RelayCommand] private void AddCol() => Resize(Rows, Cols + 1);
    [RelayCommand] private void RemoveCol() => Resize(Rows, Cols - 1);
    [RelayCommand] private void SelectAll() { foreach (var c in Cells) c.On = true; Toggled(); }
    [RelayCommand] private void ClearAll() { foreach (var c in Cells) c.On = false; Toggled(); }

    /// <summary>Called by the view after a cell was toggled.</summary>
    public void Toggled() => Summary = $"{Cells.Count(c => c.On)} / {Cells.Count}";

    public void Commit()
    {
        ResultRows = Rows;
        ResultCols = Cols;
        ResultLayout = new string(Cells.Select(c => c.On ? '1' : '0').ToArray());
        Saved = true;
    }
}
