/*
 * Holds the signed-in student's subjects and status flags for binding. The Refresh command only
 * calls the delegate passed to the constructor, and SetSubjects replaces the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Client.App.ViewModels;

/// <summary>The signed-in student's subjects; MainWindowViewModel fills it and runs its commands.</summary>
public sealed partial class SubjectListViewModel(Func<Task> refresh) : ObservableObject
{
    public ObservableCollection<SubjectListItemDto> Subjects { get; } = new();

    [ObservableProperty] private string _candInfo = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _isOnline = true;
    [ObservableProperty] private bool _hasSubjects;

    [RelayCommand]
    private Task Refresh() => refresh();

    /// <summary>
    /// The collection is get-only, so its contents are replaced in place and existing bindings keep
    /// the same instance.
    /// </summary>
    public void SetSubjects(IReadOnlyList<SubjectListItemDto> items)
    {
        Subjects.Clear();
        foreach (var s in items) Subjects.Add(s);
        // Recomputed after every replace, so an empty input sets HasSubjects false.
        HasSubjects = Subjects.Count > 0;
    }
}
