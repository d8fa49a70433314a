/*
 * Describes one report column: its data field, whether it is included, and its header, width and
 * alignment. Alignment is kept as an index from 0 to 2 and converted back to text by Align.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelbeTec.Server.App.ViewModels;

public sealed partial class ReportColumnVm : ObservableObject
{
    public string Field { get; }
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _header;
    [ObservableProperty] private int _width;
    [ObservableProperty] private int _alignIndex;

    public ReportColumnVm(string field, string header, string align, bool selected, int width)
    {
        Field = field;
        _header = header;
        _isSelected = selected;
        _width = width;
        // Maps "center" to 1 and "right" to 2; any other text, including "left", maps to 0.
        _alignIndex = align switch { "center" => 1, "right" => 2, _ => 0 };
    }

    /// <summary>
    /// Reverses the constructor mapping, so any index other than 1 or 2 reads as "left".
    /// </summary>
    public string Align => AlignIndex switch { 1 => "center", 2 => "right", _ => "left" };
}
