namespace PelbeTec.Server.Core.Seating;

/// <summary>Optional room mask (<c>'1'</c> seat / <c>'0'</c> aisle). NULL or length ≠ rows×cols →
/// a complete rectangle (back compatibility).</summary>
public static class RoomLayout
{
    /// <summary>
    /// A mask of the wrong length is ignored rather than partly applied; 3 rows by 4 cols needs
    /// exactly 12 characters.
    /// </summary>
    public static bool HasMask(string? layout, int rows, int cols) =>
        !string.IsNullOrEmpty(layout) && rows > 0 && cols > 0 && layout.Length == rows * cols;

    /// <summary>Is the row/column seat enabled (no mask → complete rectangle).</summary>
    public static bool IsOn(string? layout, int rows, int cols, int r, int c)
    {
        if (!HasMask(layout, rows, cols)) return true;
        // Row-major index: row 1, col 2 in a 4-column room is position 6.
        int i = r * cols + c;
        // Any character other than '0' counts as a seat. An index out of range is treated as an
        // aisle.
        return i >= 0 && i < layout!.Length && layout[i] != '0';
    }

    public static int Count(string? layout, int rows, int cols)
    {
        // A non-positive size has no seats even when a mask is given.
        if (rows <= 0 || cols <= 0) return 0;
        if (!HasMask(layout, rows, cols)) return rows * cols;
        int n = 0;
        // Counts the same way IsOn tests, so Count equals the length of EnabledCells.
        foreach (var ch in layout!) if (ch != '0') n++;
        return n;
    }

    public static List<(int r, int c)> EnabledCells(string? layout, int rows, int cols)
    {
        var list = new List<(int r, int c)>();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                if (IsOn(layout, rows, cols, r, c)) list.Add((r, c));
        return list;
    }

    /// <summary>All rows×cols are active (empty for a non-positive size).</summary>
    public static string AllOn(int rows, int cols) => rows <= 0 || cols <= 0 ? "" : new string('1', rows * cols);
}
