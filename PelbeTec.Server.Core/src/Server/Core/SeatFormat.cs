/*
 * Turns zero-based "row,col" seat strings into display labels and sort keys.
 */
namespace PelbeTec.Server.Core;

public static class SeatFormat
{
    public static string Display(string? seat, int cols)
    {
        if (string.IsNullOrEmpty(seat)) return "";
        var p = seat.Split(',');
        // With cols 10, "1,2" shows as 13; with no column count it shows as H2C3.
        if (p.Length == 2 && int.TryParse(p[0], out var r) && int.TryParse(p[1], out var c))
            return cols <= 0 ? $"H{r + 1}C{c + 1}" : (r * cols + c + 1).ToString();
        return seat;
    }

    public static int Order(string? seat, int cols)
    {
        if (string.IsNullOrEmpty(seat)) return 0;
        var p = seat.Split(',');
        // Without cols, rows are spaced by 1000, so "1,2" sorts as 1003. Seats that don't parse
        // sort as 0.
        if (p.Length == 2 && int.TryParse(p[0], out var r) && int.TryParse(p[1], out var c))
            return cols <= 0 ? r * 1000 + c + 1 : r * cols + c + 1;
        return 0;
    }
}
