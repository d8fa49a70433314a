using System.Collections.Generic;
using Avalonia.Media;

namespace PelbeTec.Server.App.Reports;

/// <summary>Một cột trong báo cáo dạng bảng — trường dữ liệu, tiêu đề, căn lề, độ rộng, định dạng.</summary>
public sealed class ReportColumn
{
    public string Field { get; set; } = "";     // khóa dữ liệu lấy từ row.Data["..."]
    public string Header { get; set; } = "";
    public string Align { get; set; } = "left"; // left|center|right
    /// <summary>
    /// Percentage of the table width.
    /// </summary>
    public int Width { get; set; }              // % chiều rộng
    public string Format { get; set; } = "";   // "int"|"date"|"datetime"|"bool" (tùy chọn)
}

/// <summary>Tùy chỉnh bảng — chỉ áp dụng cho các loại có bảng (attendance/handover/…).</summary>
public sealed class TableConfig
{
    public List<ReportColumn> Columns { get; set; } = new();
    public bool ShowIndex { get; set; } = true;      // cột STT đầu bảng
    /// <summary>
    /// Empty means no grouping.
    /// </summary>
    public string GroupBy { get; set; } = "";       // field để tách trang/in part
    public bool Borders { get; set; } = true;      // hiện khung TableGrid (phân biệt dòng/cột)
}

/// <summary>
/// Một mẫu biên bản: tiêu đề + HTML đầu trang + HTML cuối trang + cấu hình bảng + khổ giấy.
/// Đặt key chuẩn ("attendance","handover","examroom","sessiondetail",...) để map vào tab.
/// </summary>
public sealed class ReportDefinition
{
    /// <summary>
    /// Changing a key orphans its saved file, because the file name comes from it.
    /// </summary>
    public string Key { get; set; } = "";          // mã tab — tên file lưu, không đổi
    public string Title { get; set; } = "";       // tên hiển thị
    /// <summary>
    /// Inserted as raw HTML, not encoded.
    /// </summary>
    public string HeaderHtml { get; set; } = "";  // chèn PHÍA TRÊN bảng — HTML tùy ý
    public string FooterHtml { get; set; } = "";  // chèn PHÍA DƯỚI bảng
    public TableConfig Table { get; set; } = new();
    public string PageSize { get; set; } = "A4";  // A4/A3
}
