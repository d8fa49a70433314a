using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Avalonia.Media.Imaging;
using PelbeTec.Shared;
using QRCoder;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>
/// Bảng điều khiển — kê toàn bộ những thứ giáo viên hay vướng (đồng hồ, IP, cổng, dung lượng, bản quyền)
/// để một chỗ, đỡ rơi vào tình trạng "sao không kết nối được".
/// </summary>
public sealed partial class AppDashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Changing the count also raises HasNoExams.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoExams))]
    private int _examCount;
    [ObservableProperty] private int _roomCount;
    [ObservableProperty] private int _studentCount;
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _qrImage;

    private readonly Action<string>? _navigate;
    private readonly Func<Task>? _createExam;
    private readonly int _port = NetworkDefaults.ServerPort;

    /// <summary>Chưa có đề thi nào.</summary>
    public bool HasNoExams => ExamCount == 0;

    /// <summary>Dịch vụ bản quyền dùng chung.</summary>
    private static Core.LicenseService Lic => Core.LicenseService.Shared;
    public bool IsFree => !Lic.IsLicensed;
    public bool IsAdmin { get; }
    /// <summary>Còn dùng được nhưng sắp hết hạn (≤ 7 ngày) — vẫn dùng thoải mái, chỉ nhắc trước.</summary>
    public bool ExpiringSoon => IsFree is false && Lic.DaysLeft is int d && d <= 7;
    /// <summary>Đã hết hạn.</summary>
    public bool IsExpired => Lic.ExpiredOn is not null;
    /// <summary>Chỉ quản trị mới gia hạn/nâng cấp được.</summary>
    public bool CanUpgrade => IsAdmin && (IsFree || ExpiringSoon);
    public string UpgradeText => IsExpired || ExpiringSoon ? Loc.T("srv.renew") : Loc.T("srv.upgrade_plan_2");
    /// <summary>Không phải quản trị, đang ở bản Miễn phí chưa hết hạn → nhắc nhờ quản trị nâng cấp.</summary>
    public bool AskAdminToUpgrade => IsFree && !IsExpired && !IsAdmin;

    public string? LicensePlan => Loc.F("srv.plan", Lic.PlanName);
    /// <summary>
    /// int.MaxValue means no cap and is shown as "unlimited".
    /// </summary>
    public string? LicenseConcurrentText =>
        Loc.F("srv.up_to_candidates_at_the_same", (Lic.MaxConcurrent == int.MaxValue ? Loc.T("srv.unlimited") : Lic.MaxConcurrent.ToString()));
    /// <summary>
    /// ExpiresAt is checked first, so if both dates are set the valid-until text wins.
    /// </summary>
    public string? LicenseExpiryText =>
        Lic.ExpiresAt is DateTime d ? Loc.F("srv.valid_until", d.ToString("dd/MM/yyyy")) :
        Lic.ExpiredOn is DateTime e ? Loc.F("srv.license_expired_on", e.ToString("dd/MM/yyyy")) : Loc.T("srv.free_version_never_expires");
    /// <summary>Cảnh báo hiện ở ĐỈNH màn hình — sắp hết hạn thì nhắc trước; hết hạn thì nói rõ
    /// là đã về bản Miễn phí, bảo phải làm gì.</summary>
    public string? LicenseAlert
    {
        get
        {
            // The free-plan terms are stated with a cap of 20 candidates.
            var freeTerms = Loc.F("srv.free_plan_up_to_candidates_no", 20);
            var ask = IsAdmin ? " " + Loc.T("srv.click_renew_to_purchase_again") : " " + Loc.T("srv.contact_your_administrator_to_renew");
            // Expiry takes precedence over the expiring-soon reminder. Null means no alert, which
            // HasLicenseAlert relies on.
            if (IsExpired) return Loc.F("srv.this_machine_has_reverted_to", freeTerms, ask);
            if (!ExpiringSoon) return null;
            // With DaysLeft 0 this reads "expires today"; with 3 it reads "expires in 3 days".
            var when = Lic.DaysLeft is int n && n == 0 ? Loc.T("srv.expires_today") : Loc.F("srv.expires_in_days", Lic.DaysLeft);
            return Loc.F("srv.after_which_this_machine_reverts_to", when, freeTerms, ask);
        }
    }
    public bool HasLicenseAlert => LicenseAlert is not null;

    public string ServerIp { get; }
    public string ServerAddress { get; }
    public string ClockText { get; }
    public string DiskText { get; }
    public string PortText { get; }
    public string WebViewText { get; }

    public AppDashboardViewModel(AppContext app, Action<string>? navigate = null, Func<Task>? createExam = null)
    {
        _navigate = navigate;
        _createExam = createExam;
        IsAdmin = app.IsAdmin;
        // The licence is refreshed before any licence-derived property is read by the view.
        Core.LicenseService.Shared.RefreshIfExpired();
        ExamCount = app.ListExams().Count;
        // This call is not awaited. Room and student counts start at 0 and appear through change
        // notifications when loading completes.
        LoadAsync(app);
        ServerIp = Core.LanAddress.GetLocalIPv4();
        // The exam server's port setting is shared by the address text, the QR link and the port check.
        ServerAddress = $"{ServerIp} : {_port}";
        // This must run after ServerIp is set, because the QR link is built from it.
        GenerateQr();
        var now = DateTime.Now;
        // Năm nằm ngoài 2024–2032 → coi là đồng hồ máy LỆCH.
        ClockText = Loc.F("srv.machine_clock", (now.Year >= 2024 && now.Year <= 2032 ? "✅ " : "⚠️ "), now.ToString("dd/MM/yyyy HH:mm"));
        try
        {
            // This checks the drive holding the program folder, falling back to C:\ when no root
            // is found.
            var root = Path.GetPathRoot(System.AppContext.BaseDirectory) ?? "C:\\";
            var free = new DriveInfo(root).AvailableFreeSpace;
            // 1073741824 bytes is 1 GB, so 5368709120 free bytes shows 5.0. Anything under 1 GB
            // gets the warning mark.
            var gb = free / 1073741824.0;
            DiskText = Loc.F("srv.free_disk_space_gb", (gb >= 1 ? "✅ " : "⚠️ "), root, gb);
        }
        catch { DiskText = Loc.T("srv.free_disk_space"); }
        var portStatus = PortGuard.CheckTcp(_port);
        // Tiến trình CHÍNH MÌNH đang giữ cổng thì không tính là "cổng bận".
        PortText = portStatus.Free || portStatus.OwnerIsSelf ? Loc.F("srv.port_available", _port) : Loc.F("srv.port_in_use_by", _port, portStatus.OwnerName);
        // Xem đề cần WebView2 (Windows) hoặc WebKitGTK (Linux).
        var os = OperatingSystem.IsLinux() ? "WebKitGTK" : "WebView2";
        var installed = DetectWebView();
        WebViewText = (installed ? "✅ " : "⚠️ ") + os + (installed ? Loc.T("srv.installed") : Loc.T("srv.not_installed_required_to_view_tests"));
    }

    private void GenerateQr()
    {
        try
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode($"http://{ServerIp}:{_port}", QRCodeGenerator.ECCLevel.M);
            // Each QR module is drawn 6 pixels wide.
            var png = new PngByteQRCode(data).GetGraphic(6);
            using var ms = new MemoryStream(png);
            QrImage = new Bitmap(ms);
        }
        catch { QrImage = null; }
    }

    /// <summary>Phát hiện WebView2/WebKitGTK; lỗi khi dò thì coi như đã có.</summary>
    private static bool DetectWebView()
    {
        try
        {
            // The runtime bundled with the program is checked before any system install.
            if (OperatingSystem.IsWindows())
            {
                // Bản runtime kèm theo trong thư mục chương trình
                if (File.Exists(Path.Combine(System.AppContext.BaseDirectory, "WebView2Runtime", "msedgewebview2.exe")))
                    return true;
                // Bản WebView2/Edge đã cài trên máy
                return new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "EdgeWebView", "Application"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application"),
                }.Any(p => !string.IsNullOrEmpty(p) && Directory.Exists(p));
            }
            if (OperatingSystem.IsLinux())
                return DetectWebKitGtk();
            // Other platforms are reported as having a viewer.
            return true;
        }
        catch { return true; }
    }

    /// <summary>Kiểm tra có thư viện WebKitGTK trong hệ thống không (tên thư viện khác nhau theo bản phát hành).</summary>
    private static bool DetectWebKitGtk()
    {
        var dirs = new[] { "/usr/lib/x86_64-linux-gnu", "/usr/lib64", "/usr/lib", "/usr/local/lib" };
        return dirs.Any(dir =>
            Directory.Exists(dir) && Directory.EnumerateFiles(dir, "libwebkit2gtk-4.*.so*").Any());
    }

    [RelayCommand] private void Go(string key) => _navigate?.Invoke(key);
    [RelayCommand]
    private async Task CreateExam()
    {
        if (_createExam != null) await _createExam();
    }

    /// <summary>Nạp lại các thông tin bản quyền, ví dụ sau khi kích hoạt key.</summary>
    public void RefreshLicense()
    {
        // Every licence-derived property must be listed here, otherwise the view keeps a stale
        // value after activation.
        foreach (var p in new[] { nameof(IsFree), nameof(ExpiringSoon), nameof(IsExpired), nameof(CanUpgrade),
            nameof(UpgradeText), nameof(AskAdminToUpgrade), nameof(ShowActivated), nameof(LicensePlan),
            nameof(LicenseConcurrentText), nameof(LicenseExpiryText), nameof(LicenseAlert), nameof(HasLicenseAlert) })
            OnPropertyChanged(p);
    }

    /// <summary>Đã kích hoạt hợp lệ và không cần nâng cấp.</summary>
    public bool ShowActivated => !IsFree && !CanUpgrade;

    private async Task LoadAsync(AppContext app)
    {
        // Rooms are counted before students, one after the other.
        RoomCount = (await app.Library.RoomsAsync()).Count;
        StudentCount = (await app.Library.StudentsAsync()).Count;
    }
}
