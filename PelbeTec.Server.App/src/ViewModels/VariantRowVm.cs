/*
 * Holds one variant row's id, question count and name, plus its selection and rename-editing
 * state. Info is built from Name and Count, so a change to Name re-raises Info.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>One sub-paper (variant) row in the "多套管理" dialog.</summary>
public sealed partial class VariantRowVm : ObservableObject
{
    public int TestId { get; init; }
    public int Count { get; init; }
    [ObservableProperty] private string _name = "";
    public string Info => Loc.F("srv.questions_3", Name, Count);
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editName = "";

    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(Info));
}
