/*
 * Copies one subject's settings from the server into editable fields and writes them back with
 * four server calls. Save runs them in order (config, layout, score formula, result config),
 * passing the same maximum score to the last two. On success it shows the saved text and calls the
 * callback given to the constructor; an exception shows its message, and the calls before it stay
 * applied.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>A subject's configuration: title, time mode and duration, display mode, score formula, result view.</summary>
public sealed partial class SubjectInfoViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;
    private readonly Action _saved;
    /// <summary>
    /// Not editable here: kept as a round-trip ("o") string and sent back unchanged on Save; null
    /// when the subject has none.
    /// </summary>
    private readonly string? _latestJoinUtc;

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private int _timeMode;
    [ObservableProperty] private decimal? _durationMinutes;
    [ObservableProperty] private int _displayLayout;
    [ObservableProperty] private bool _kioskMode;
    [ObservableProperty] private decimal? _maxScore;
    [ObservableProperty] private decimal? _passScore;
    [ObservableProperty] private int _roundRule;
    [ObservableProperty] private decimal? _roundDigit;
    [ObservableProperty] private int _viewScore;
    [ObservableProperty] private string _status = "";

    /// <summary>Names of <see cref="PelbeTec.Shared.Time.TimeMode"/> in its order.</summary>
    public IReadOnlyList<string> TimeModes { get; } =
        [Loc.T("common.flexible"), Loc.T("common.fixed_start"), Loc.T("common.fixed"), Loc.T("common.fixed_end")];
    /// <summary>The layouts the paper shows: <see cref="ExamDisplayMode.All"/>, ByPart and ByQuestion.</summary>
    public IReadOnlyList<string> DisplayModes { get; } =
        [Loc.T("common.whole_test"), Loc.T("srv.display_by_part"), Loc.T("srv.display_by_question")];

    public SubjectInfoViewModel(AppState state, int subjectId, Action saved)
    {
        _state = state; _subjectId = subjectId; _saved = saved;
        var s = state.Server.Subject(subjectId);
        // A missing subject leaves every field at its default, and Save then sends those defaults.
        if (s is null) return;
        Title = s.Title;
        _latestJoinUtc = s.LatestJoinUtc?.ToString("o");
        // The enum value is used as an index into TimeModes, so that list keeps the enum's order.
        TimeMode = (int)s.Time.Mode;
        // Seconds become decimal minutes, e.g. 90 seconds gives 1.5.
        DurationMinutes = s.Time.DurationSec / 60m;
        // Layouts past ByQuestion are shown as the whole test, as the paper treats them.
        DisplayLayout = s.DisplayLayout is >= 0 and < 3 ? s.DisplayLayout : 0;
        KioskMode = s.KioskMode;
        MaxScore = (decimal)s.MaxScore;
        PassScore = (decimal)s.PassScore;
        RoundRule = s.RoundRule;
        RoundDigit = s.RoundDigit;
        ViewScore = s.ViewScore;
    }

    [RelayCommand]
    private async Task Save()
    {
        try
        {
            // A blank maximum score counts as 10.
            var max = (double)(MaxScore ?? 10);
            // Minutes go back to whole seconds, with the fraction cut off: 1.55 minutes gives 93
            // seconds, and a blank field gives 0.
            await _state.Server.UpdateSubjectConfigAsync(_subjectId, Title.Trim(), TimeMode, (int)((DurationMinutes ?? 0) * 60), _latestJoinUtc, KioskMode);
            await _state.Server.UpdateSubjectLayoutAsync(_subjectId, DisplayLayout);
            // A blank rounding digit counts as 2; a decimal entry is cut to its whole part.
            await _state.Server.UpdateSubjectScoreFormulaAsync(_subjectId, max, RoundRule, (int)(RoundDigit ?? 2));
            // A blank pass score counts as 0.
            await _state.Server.UpdateSubjectResultConfigAsync(_subjectId, (double)(PassScore ?? 0), ViewScore, max);
            Status = Loc.T("srv.saved");
            _saved();
        }
        catch (Exception ex) { Status = ex.Message; }
    }
}
