/*
 * Backs a dialog where the user picks one option from a list, each option carrying an optional
 * integer tag. Once the dialog closes, the caller checks Confirmed and then reads SelectedTag.
 * SelectedTag is null when nothing is selected or the chosen option has no tag.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelbeTec.Server.App.ViewModels;

public sealed record PickOption(string Label, int? Tag);

public sealed partial class PickOneDialogViewModel : ObservableObject
{
    public ObservableCollection<PickOption> Options { get; } = new();
    public string Heading { get; }
    public string ScopeText { get; }
    public string ConfirmText { get; }
    [ObservableProperty] private PickOption _selectedOption;

    public bool Confirmed { get; private set; }
    public int? SelectedTag => SelectedOption?.Tag;

    public PickOneDialogViewModel(string heading, string scopeText, string confirmText,
        IEnumerable<PickOption> options)
    {
        Heading = heading;
        ScopeText = scopeText;
        ConfirmText = confirmText;
        foreach (var o in options) Options.Add(o);
        // Preselects the second option when there are at least two, else the only one, else
        // nothing; given options A, B, C the dialog opens on B.
        _selectedOption = Options.Count > 1 ? Options[1] : Options.Count > 0 ? Options[0] : null;
    }

    public void Confirm()
    {
        Confirmed = true;
    }
}
