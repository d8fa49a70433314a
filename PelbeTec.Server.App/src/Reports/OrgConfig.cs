using System;
using System.IO;
using System.Text.Json;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Reports;

/// <summary>Thông tin đơn vị + logo dùng chung cho mọi mẫu in.</summary>
public sealed class OrgConfig
{
    public string ParentUnit { get; set; } = "";        // tên đơn vị cấp trên (ví dụ: UBND Tỉnh / SỞ GD&ĐT)
    public string Name { get; set; } = "";              // tên đơn vị in tiêu đề
    public string Address { get; set; } = "";           // địa danh / địa chỉ chân trang
    public string Footer { get; set; } = "";            // dòng chân trang tùy chỉnh
    public string LogoDataUri { get; set; } = "";        // logo nhúng base64 (PNG/JPEG)
}

/// <summary>Câu dòng đầu/dòng tên nước tiếng Việt — lấy theo ngôn ngữ giao diện.</summary>
public static class ReportText
{
    /// <summary>
    /// Both headings are empty unless the UI language is "vi", so templates can print them
    /// unconditionally.
    /// </summary>
    public static string QuocHieu => Loc.Language == "vi" ? Loc.T("srv.country_heading_2") : "";
    public static string Motto => Loc.Language == "vi" ? Loc.T("srv.motto_2") : "";
}

public static class ReportStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    /// <summary>
    /// Each read creates the folder if needed, so saves never fail for a missing directory.
    /// </summary>
    public static string Dir
    {
        get
        {
            string dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelbeTecExam", "reports");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static OrgConfig LoadOrg()
    {
        string p = System.IO.Path.Combine(Dir, "org.json");
        // A missing, corrupt or null file yields default settings instead of an error.
        if (File.Exists(p)) { try { return JsonSerializer.Deserialize<OrgConfig>(File.ReadAllText(p)) ?? new OrgConfig(); } catch { } }
        return new OrgConfig();
    }

    /// <summary>
    /// Overwrites the whole file; there is only one organisation record.
    /// </summary>
    public static void SaveOrg(OrgConfig org) => File.WriteAllText(System.IO.Path.Combine(Dir, "org.json"), JsonSerializer.Serialize(org, JsonOpts));

    /// <summary>null nếu chưa có file đã lưu → dùng giá trị mặc định của trình tạo mẫu.</summary>
    public static ReportDefinition? LoadDefinition(string key)
    {
        // The key is used directly as the file name, so it must be a valid file name.
        string p = System.IO.Path.Combine(Dir, key + ".json");
        // Unreadable JSON is treated like no saved file, giving null.
        if (File.Exists(p)) { try { return JsonSerializer.Deserialize<ReportDefinition>(File.ReadAllText(p)); } catch { } }
        return null;
    }

    public static void SaveDefinition(ReportDefinition def) => File.WriteAllText(System.IO.Path.Combine(Dir, def.Key + ".json"), JsonSerializer.Serialize(def, JsonOpts));

    /// <summary>
    /// Deleting the file makes LoadDefinition return null, which restores the builder defaults.
    /// </summary>
    public static void ResetDefinition(string key)
    { string p = System.IO.Path.Combine(Dir, key + ".json"); if (File.Exists(p)) File.Delete(p); }
}
