/*
 * Loads a test's stored timing through the server, lets the user pick one of three scopes, and
 * writes the edited choice back. The constructor reads the current scope, the per-question seconds
 * and a comma-separated list of per-part seconds, and pairs that list by position with the test's
 * parts. Changing ScopeIndex raises notifications for the two visibility flags. SaveAsync sends
 * only the values for the chosen scope: a part list for scope 1, a seconds value for scope 2, and
 * otherwise null and 0.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>"考试计时" window backing: edits one variant's timing (scope / per-part lists / per-question seconds).</summary>
public sealed partial class TestTimingDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _rootTestId;
    private readonly int _layout;   // the test's current layout, for the hint text
    public bool Saved { get; private set; }

    /// <summary>Hint for subject-scope tests, depending on the layout.</summary>
    public string Hint => _layout switch
    {
        1 => Loc.T("srv.the_subject_s_default_display_is"),
        2 => Loc.T("srv.the_subject_s_default_display_is_2"),
        _ => Loc.T("srv.the_subject_s_default_display_is_3"),
    };

    /// <summary>0 whole-test per subject / 1 by part per-part / 2 by question per-question.</summary>
    public ObservableCollection<string> ScopeOptions { get; } = new(new[] { Loc.T("srv.whole_test_follows_the_subject_s"), Loc.T("srv.by_part_time_limit_per_part"), Loc.T("srv.by_question_time_limit_per_question") });
    public ObservableCollection<PartTimeRowVm> Parts { get; } = new();

    [ObservableProperty] private string _testName = "";
    [ObservableProperty] private int _scopeIndex;
    [ObservableProperty] private string _questionSecText = "0";
    [ObservableProperty] private string _status = "";

    public bool ShowParts => ScopeIndex == 1;
    public bool ShowQuestionSec => ScopeIndex == 2;

    public TestTimingDialogViewModel(AppState state, int rootTestId, string testName, int layout)
    {
        _state = state; _rootTestId = rootTestId; _layout = layout;
        TestName = testName;
        var cur = _state.Server.TestTiming(rootTestId);
        // A stored scope outside 0..2 falls back to 0, so the value always indexes one of the
        // three ScopeOptions entries.
        ScopeIndex = cur.Scope is >= 0 and <= 2 ? cur.Scope : 0;
        QuestionSecText = cur.QuestionSec.ToString();
        // Null when nothing is stored; for example "60, x,90" becomes [60, 0, 90].
        var saved = ParseCsv(cur.PartTimes);
        // Before each Add, Parts.Count equals the index of the row being built, so the i-th part
        // gets the i-th saved value. Missing, zero or negative entries show as an empty box.
        foreach (var (name, count) in _state.Server.TestParts(rootTestId))
            Parts.Add(new PartTimeRowVm { Name = name, Count = count,
                SecondsText = (saved != null && Parts.Count < saved.Length && saved[Parts.Count] > 0) ? saved[Parts.Count].ToString() : "" });
    }

    partial void OnScopeIndexChanged(int value)
    {
        // Both flags are computed from ScopeIndex and have no notifications of their own, so the
        // view learns of their change only here.
        OnPropertyChanged(nameof(ShowParts));
        OnPropertyChanged(nameof(ShowQuestionSec));
    }

    public async Task<bool> SaveAsync()
    {
        var scope = ScopeIndex;
        string? partCsv = null;
        int questionSec = 0;
        if (scope == 1)
        {
            // An empty, non-numeric or ≤0 field is stored as 0.
            var seconds = Parts.Select(p => int.TryParse(p.SecondsText?.Trim(), out var v) && v > 0 ? v : 0);
            partCsv = string.Join(",", seconds);
        }
        else if (scope == 2)
        {
            // If the text does not parse, TryParse leaves questionSec at 0. Other scopes also send
            // 0.
            int.TryParse(QuestionSecText?.Trim(), out questionSec);
        }
        await _state.Server.UpdateTestTimingAsync(_rootTestId, scope, partCsv, questionSec);
        Saved = true;
        return true;
    }

    private static int[]? ParseCsv(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = s.Split(',', StringSplitOptions.TrimEntries);
        var arr = new int[parts.Length];
        // A token that fails to parse leaves 0 in its slot, which keeps positions aligned with the
        // parts.
        for (int i = 0; i < parts.Length; i++) int.TryParse(parts[i], out arr[i]);
        return arr;
    }

}
