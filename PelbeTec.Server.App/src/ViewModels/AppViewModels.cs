using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.App.Printing;
using PelbeTec.Server.App.Reports;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>App shell: the left nav switches <see cref="CurrentPage"/>.</summary>
public sealed partial class AppShellViewModel : ViewModelBase
{
    private readonly AppContext _app;
    private readonly Action<ExamEntry> _openExam;

    [ObservableProperty] private ViewModelBase _currentPage;
    [ObservableProperty] private string _activeKey = "";

    /// <summary>True when the signed-in account is an administrator. Only an
    /// administrator may open Settings.</summary>
    public bool IsAdmin => CurrentUser?.Role == Core.Accounts.UserRole.Admin;

    public bool IsDashboard => ActiveKey == "dashboard";
    public bool IsExams     => ActiveKey == "exams";
    public bool IsRooms     => ActiveKey == "rooms";
    public bool IsStudents  => ActiveKey == "students";
    public bool IsTests     => ActiveKey == "tests";
    public bool IsConfig    => ActiveKey == "config";

    /// <summary>
    /// IsDashboard and the other flags are computed, so they raise no change events themselves.
    /// Without these calls the nav highlight would stay on the previous page.
    /// </summary>
    partial void OnActiveKeyChanged(string value)
    {
        OnPropertyChanged(nameof(IsDashboard));
        OnPropertyChanged(nameof(IsExams));
        OnPropertyChanged(nameof(IsRooms));
        OnPropertyChanged(nameof(IsStudents));
        OnPropertyChanged(nameof(IsTests));
        OnPropertyChanged(nameof(IsConfig));
    }

    /// <summary>Who launched this session — null in the path that never shows the
    /// login window.</summary>
    public Core.Accounts.UserRecord? CurrentUser { get; }
    public Core.Accounts.AccountRepository Accounts => _app.Accounts;

    public AppShellViewModel(AppContext app, Action<ExamEntry> openExam, Core.Accounts.UserRecord? currentUser = null)
    {
        // Navigate assigns CurrentPage here, so the shell never exists without a page. The
        // dashboard has no admin check, so this first call always succeeds.
        _app = app; _openExam = openExam; CurrentUser = currentUser; Navigate("dashboard");
    }

    [RelayCommand]
    private void Navigate(string key)
    {
        // Only an administrator may open Settings.
        if (key == "config" && !IsAdmin) return;
        // The refused Settings case returns above, so both ActiveKey and CurrentPage keep their
        // previous values.
        ActiveKey = key;

        // Anonymous feature-navigation telemetry: just WHICH screen, nothing more.
        try
        {
            // Telemetry gets the localized screen title, so the same screen is reported under
            // different names in different UI languages. Unknown keys are sent as they are.
            string? screen = key switch
            {
                "dashboard"   => Loc.T("srv.home"),
                "exams"       => Loc.T("srv.exam_list"),
                "rooms"       => Loc.T("srv.room_library"),
                "students"    => Loc.T("srv.candidate_library"),
                "tests"       => Loc.T("srv.test_library"),
                "config"      => Loc.T("srv.settings"),
                _             => key,
            };
            Telemetry.Track.Feature(screen);
        }
        catch { /* telemetry must never affect the app */ }

        // Every navigation builds a fresh page view model, so page state is not kept between
        // visits. An unknown key shows the exam list, but ActiveKey keeps that key, so no nav flag
        // is true.
        CurrentPage = key switch
        {
            "dashboard"   => new AppDashboardViewModel(_app, Navigate, CreateExamAsync),
            "exams"       => new ExamsListViewModel(_app, _openExam),
            "rooms"       => new RoomsLibraryViewModel(_app),
            "students"    => new StudentsLibraryViewModel(_app),
            "tests"       => new TestsLibraryViewModel(_app),
            "config"      => new ConfigViewModel(),
            _             => new ExamsListViewModel(_app, _openExam),
        };
    }

    /// <summary>
    /// Create an empty exam straight away under the next free auto-numbered name
    /// and open it.
    /// </summary>
    private async Task CreateExamAsync()
    {
        ExamEntry entry = await _app.CreateEmptyAsync(NextExamName());
        _openExam(entry);
    }

    private string NextExamName()
    {
        // The comparison ignores case, so an existing "exam 2" blocks "Exam 2". Gaps are filled
        // first: with 1 and 3 taken the result is 2. The set is finite, so the loop always ends.
        var taken = _app.ListExams().Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int n = 1; ; n++)
        {
            string name = Loc.F("srv.exam", n);
            if (!taken.Contains(name)) return name;
        }
    }
}

/// <summary>One test checkbox in the bulk-assign dialog.</summary>
public sealed partial class TestTick : ObservableObject
{
    /// <summary>
    /// Every test starts ticked, so confirming without changes assigns all of them.
    /// </summary>
    [ObservableProperty] private bool _isChecked = true;
    public int Id { get; init; }
    public string Name { get; init; } = "";
}

/// <summary>
/// Assign one or more tests at once: a checkbox per test, select all / none,
/// and the scope the change applies to.
/// </summary>
public sealed partial class AssignTestDialogViewModel : ObservableObject
{
    public ObservableCollection<TestTick> Tests { get; } = new();

    public string ScopeText { get; }

    public AssignTestDialogViewModel(string scopeText, IEnumerable<(int Id, string Name)> tests)
    {
        ScopeText = scopeText;
        foreach (var (id, name) in tests) Tests.Add(new TestTick { Id = id, Name = name });
        // Keep the count/has-checked status in step with every checkbox.
        foreach (TestTick tk in Tests) tk.PropertyChanged += (_, _) => RaiseCount();
    }

    private void RaiseCount()
    {
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(HasChecked));
    }

    public int CheckedCount => Tests.Count(t => t.IsChecked);
    public bool HasChecked  => Tests.Any(t => t.IsChecked);
    /// <summary>The ids the admin ticked, in list order.</summary>
    public IReadOnlyList<int> CheckedIds => Tests.Where(t => t.IsChecked).Select(t => t.Id).ToList();

    [RelayCommand]
    private void SelectAll() { foreach (TestTick t in Tests) t.IsChecked = true; }

    [RelayCommand]
    private void SelectNone() { foreach (TestTick t in Tests) t.IsChecked = false; }

    /// <summary>Marks the dialog as confirmed.</summary>
    public void Confirm() => Confirmed = true;

    /// <summary>
    /// Stays false when the dialog closes without Confirm. The caller must check it before applying
    /// anything.
    /// </summary>
    public bool Confirmed { get; private set; }
}

/// <summary>
/// Automatic answer-sheet printing: whether it's on, which printer to silently
/// send answer sheets to, and the batching tunables. "Test print" fires one
/// sheet on a real printer so you can confirm the pipeline.
/// </summary>
public sealed partial class AutoPrintConfigViewModel : ViewModelBase
{
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string? _printerName;
    /// <summary>
    /// Null means an empty field. ToSettings then uses 2, 15 and 30, and the int cast truncates, so
    /// 2.9 becomes 2.
    /// </summary>
    [ObservableProperty] private decimal? _quietSeconds;
    [ObservableProperty] private decimal? _maxWaitSeconds;
    [ObservableProperty] private decimal? _maxBatch;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";

    /// <summary>Installed printer names, for the dropdown.</summary>
    public ObservableCollection<string> Printers { get; } = new();

    public AutoPrintConfigViewModel()
    {
        var s = AutoPrintSettings.Current;
        Enabled         = s.Enabled;
        PrinterName     = s.PrinterName;
        QuietSeconds    = s.QuietSeconds;
        MaxWaitSeconds  = s.MaxWaitSeconds;
        MaxBatch        = s.MaxBatch;
        // Seat the saved printer so the dropdown shows it before the real list arrives.
        if (s.PrinterName is not null) Printers.Add(s.PrinterName);
        // This is not awaited, so the dropdown holds only the saved printer until enumeration
        // finishes.
        _ = RefreshPrintersAsync();
    }

    public async Task RefreshPrintersAsync()
    {
        // Clearing the list can make a bound dropdown write null into PrinterName, so the choice
        // is captured here and restored below.
        string? keep = PrinterName;
        IReadOnlyList<string> found = await SilentPrinter.ListPrintersAsync();
        Printers.Clear();
        foreach (string p in found) Printers.Add(p);
        // Never drop the saved choice just because it wasn't enumerated.
        if (keep is not null && !Printers.Contains(keep)) Printers.Insert(0, keep);
        PrinterName = keep;
        // Status changes only when no printer is found. Otherwise the previous message stays.
        if (found.Count == 0) Status = Loc.T("srv.no_printers_found_on_the_server");
    }

    /// <summary>Save, gating the feature on the export-report license (turning it
    /// off is always allowed).</summary>
    public async Task<bool> SaveAsync(Window? owner)
    {
        // The checks run only when turning on. Turning off saves even with no printer and no
        // license.
        if (Enabled)
        {
            if (string.IsNullOrWhiteSpace(PrinterName))
            {
                Status = Loc.T("srv.select_a_printer_before_turning_on");
                return false;
            }
            if (!await LicenseGate.RequireExportReportAsync(owner)) { Status = Loc.T("srv.the_current_license_plan_does_not_2"); return false; }
        }
        try { AutoPrintSettings.Save(ToSettings()); }
        catch (Exception ex) { Program.LogCrash("auto-print-settings", ex); Status = Loc.F("srv.could_not_save_the_setting", ex.Message); return false; }
        Status = Enabled ? Loc.F("srv.saved_auto_print_is_on_printing", PrinterName) : Loc.T("srv.saved_auto_print_is_off");
        return true;
    }

    public async Task TestPrintAsync(Window? owner)
    {
        if (string.IsNullOrWhiteSpace(PrinterName)) { Status = Loc.T("srv.select_a_printer_first"); return; }
        // The test print runs the whole printing pipeline, so it needs the same
        // license the real printing does.
        if (!await LicenseGate.RequireExportReportAsync(owner)) return;
        // The finally block clears IsBusy even if printing throws, but the exception still reaches
        // the caller.
        IsBusy = true; Status = Loc.T("srv.printing_test_page");
        try
        {
            // With no stored definition the default sheet is used. Landscape applies only when
            // PageSize is exactly "A4-landscape".
            ReportDefinition def = ReportStore.LoadDefinition("answer-sheet") ?? AnswerSheetReport.DefaultDefinition();
            PrintResult result = await SilentPrinter.PrintHtmlAsync(
                AnswerSheetReport.Compile(def, AnswerSheetReport.SampleData(), ReportStore.LoadOrg()),
                PrinterName, landscape: def.PageSize == "A4-landscape");
            Status = result.Ok ? Loc.F("srv.sent_1_test_page_to", PrinterName) : Loc.F("srv.test_print_failed", result.Message);
        }
        finally { IsBusy = false; }
    }

    public AutoPrintSettings ToSettings() => new()
    {
        Enabled = Enabled, PrinterName = PrinterName, QuietSeconds = (int)(QuietSeconds ?? 2),
        MaxWaitSeconds = (int)(MaxWaitSeconds ?? 15), MaxBatch = (int)(MaxBatch ?? 30),
    };
}

/// <summary>
/// Compose a broadcast text message for an exam's candidates.
/// </summary>
public sealed partial class BulkMessageDialogViewModel : ObservableObject
{
    [ObservableProperty] private string _text = "";

    public string ScopeText { get; }

    public bool Confirmed { get; private set; }

    public BulkMessageDialogViewModel(string scopeText)
    {
        ScopeText = scopeText;
    }

    public bool IsValid => !string.IsNullOrWhiteSpace(Text);

    public void Confirm() => Confirmed = true;

    /// <summary>
    /// IsValid is computed, so it must be raised here. Whitespace-only text counts as invalid.
    /// </summary>
    partial void OnTextChanged(string value) => OnPropertyChanged(nameof(IsValid));
}
