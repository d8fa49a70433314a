using System.Threading.Tasks;
using PelbeTec.Server.App.Reports;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Dashboard;
using PelbeTec.Server.Core.Library;

namespace PelbeTec.Server.App;

/// <summary>
/// Trạng thái bài thi đang mở trong phiên Hub: 1 ExamServer đang chạy.
/// </summary>
public sealed class AppState : System.IAsyncDisposable
{
    public ExamServer Server { get; }
    public string ExamName { get; }                 // tên bài thi (hiển thị, lưu trong exam.json)
    public LibraryRepository Library { get; }       // sổ chung
    public LibraryTestStore LibraryTests { get; }   // đề trong ngân hàng

    public AppState(ExamServer server, string examName, LibraryRepository library, LibraryTestStore libraryTests)
    { Server = server; ExamName = examName; Library = library; LibraryTests = libraryTests; }
    private string? _selectedIp;

    public string LanIp
    {
        // An empty or null selection falls back to the auto-detected LAN IPv4 address.
        get => string.IsNullOrEmpty(_selectedIp) ? Core.LanAddress.GetLocalIPv4() : _selectedIp;
        set => _selectedIp = value;
    }

    public string HubAddress => $"http://{LanIp}:{Server.Port}";
    /// <summary>Thêm môn thi, áp dụng mặc định user set trong Settings (thời gian, Khối UI, Hỗ trợ,
    /// Điểm tối đa, Kết quả) rồi ghi DB.</summary>
    public async Task<int> AddSubjectWithDefaultsAsync(string title)
    {
        var d = AppPrefsStore.Load().SubjectDefaults;
        int id = await Server.AddSubjectAsync(title, d.TimeMode, d.DurationSec);
        // A non-positive id means the subject was not created; the defaults are then not applied
        // and the id is returned unchanged.
        if (id <= 0) return id;
        // The four updates below apply the saved defaults one after another, after the subject has
        // been inserted.
        await Server.UpdateSubjectConfigAsync(id, title, d.TimeMode, d.DurationSec, null, d.KioskMode);
        await Server.UpdateSubjectLayoutAsync(id, d.DisplayLayout);
        await Server.UpdateSubjectScoreFormulaAsync(id, d.MaxScore, d.RoundRule, d.RoundDigit);
        // MaxScore goes to both the score formula and the result config.
        await Server.UpdateSubjectResultConfigAsync(id, d.PassScore, d.ViewScore, d.MaxScore);
        return id;
    }

    public DashboardSnapshot Snapshot() => Server.BuildDashboard();
    public SubjectsOverview SubjectsOverview() => Server.BuildSubjects();

    /// <summary>
    /// The library objects are shared with AppContext and are not disposed here; only the server
    /// is.
    /// </summary>
    public ValueTask DisposeAsync() => Server.DisposeAsync();
}
