/*
 * Shows the open exam's subjects with their live counts. ExamSubjectsViewModel starts its base
 * timer at 2000 and overrides Refresh to reconcile the rows with the latest overview, updating
 * existing row objects in place. Each row type keeps its Id fixed and swaps only Data. Adding a
 * subject or picking a row calls the open callback supplied by the shell.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.Core.Dashboard;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>One subject in the exam's overview, updated in place by <see cref="Reconcile"/>.</summary>
public sealed partial class SubjectRowViewModel : ObservableObject
{
    public int Id { get; }
    [ObservableProperty] private DashboardSubject _data;
    public SubjectRowViewModel(DashboardSubject s) { Id = s.Id; _data = s; }
    /// <summary>
    /// Replaces Data so bindings refresh; Id stays as given by the first record.
    /// </summary>
    public void Update(DashboardSubject s) => Data = s;
}

/// <summary>One candidate row of a subject's live list.</summary>
public sealed partial class CandidateRowViewModel : ObservableObject
{
    public long Id { get; }
    [ObservableProperty] private DashboardCandidate _data;
    /// <summary>
    /// Lives outside Data, so selection survives Update.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
    public CandidateRowViewModel(DashboardCandidate c) { Id = c.Id; _data = c; }
    public void Update(DashboardCandidate c) => Data = c;
}

/// <summary>The exam's subjects with their live counts; adds a subject and opens one.</summary>
public sealed partial class ExamSubjectsViewModel : SectionViewModel
{
    private readonly Action<int> _open;
    public ObservableCollection<SubjectRowViewModel> Subjects { get; } = new();
    [ObservableProperty] private string _newTitle = "";
    [ObservableProperty] private string _status = "";

    public ExamSubjectsViewModel(AppState state, Action<int> open) : base(state)
    {
        _open = open;
        StartTimer(2000);
    }

    protected override void Refresh() => Reconcile.Subjects(Subjects, State.SubjectsOverview().Subjects);

    [RelayCommand]
    private async Task AddSubject()
    {
        var title = NewTitle.Trim();
        // A blank title does nothing.
        if (title.Length == 0) return;
        try
        {
            var id = await State.AddSubjectWithDefaultsAsync(title);
            NewTitle = "";
            // Refreshed at once so the new row appears without waiting for the timer.
            Refresh();
            // Only ids above zero are opened; otherwise the list just shows the new state.
            if (id > 0) _open(id);
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private void Open(SubjectRowViewModel? row)
    {
        if (row != null) _open(row.Id);
    }
}
