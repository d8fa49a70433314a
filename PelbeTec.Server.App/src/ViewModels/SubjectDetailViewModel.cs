/*
 * Shows one subject's page and swaps a section view model into CurrentSection as the user picks a
 * section key; the constructor opens "info" first. Each pick builds a new section from the shared
 * AppState and the subject id, and the section it replaces is disposed when it implements
 * IDisposable; Dispose does the same for the section still shown. Section holds the key, and each
 * change of it raises the five Is…Section flags so the view's tabs follow.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>One subject of the open exam, with its sections: info, schedule, test, seating, operate.</summary>
public sealed partial class SubjectDetailViewModel : ViewModelBase, IDisposable
{
    private readonly AppState _state;
    private readonly int _subjectId;
    private readonly Action _back;

    [ObservableProperty] private ViewModelBase? _currentSection;
    [ObservableProperty] private string _section = "";
    [ObservableProperty] private string _statusText = "";

    /// <summary>
    /// Read from the server on each get; empty when the subject is not found.
    /// </summary>
    public string Title => _state.Server.Subject(_subjectId)?.Title ?? "";
    public string Code => $"#{_subjectId}";
    public bool IsInfoSection => Section == "info";
    public bool IsScheduleSection => Section == "schedule";
    public bool IsTestSection => Section == "test";
    public bool IsSeatingSection => Section == "seating";
    public bool IsOperateSection => Section == "operate";

    public SubjectDetailViewModel(AppState state, int subjectId, Action back)
    {
        _state = state; _subjectId = subjectId; _back = back;
        SelectSection("info");
    }

    /// <summary>
    /// The Is…Section flags are computed from Section, so they are raised here by hand; a new
    /// section key needs its flag added to this list.
    /// </summary>
    partial void OnSectionChanged(string value)
    {
        foreach (var p in new[] { nameof(IsInfoSection), nameof(IsScheduleSection), nameof(IsTestSection), nameof(IsSeatingSection), nameof(IsOperateSection) })
            OnPropertyChanged(p);
    }

    [RelayCommand]
    private void SelectSection(string key)
    {
        ViewModelBase? next = key switch
        {
            "info" => new SubjectInfoViewModel(_state, _subjectId, () => OnPropertyChanged(nameof(Title))),
            "schedule" => new SubjectScheduleViewModel(_state, _subjectId),
            "test" => new SubjectTestViewModel(_state, _subjectId),
            "seating" => new SubjectSeatingViewModel(_state, _subjectId),
            "operate" => new SubjectOperateViewModel(_state, _subjectId),
            _ => null,
        };
        // An unknown key returns before anything is disposed, so the current section stays shown.
        if (next is null) return;
        (CurrentSection as IDisposable)?.Dispose();
        // The new section is built before the old one is disposed, so each section model starts
        // fresh on every visit.
        Section = key;
        CurrentSection = next;
    }

    [RelayCommand]
    private void Back() => _back();

    public void Dispose() => (CurrentSection as IDisposable)?.Dispose();
}
