/*
 * Holds the state of a dialog that chooses how candidate passwords are assigned: one of four
 * modes, a fixed value used only in Fixed mode, and an overwrite flag. Once the dialog closes, the
 * caller checks Confirmed and then reads Mode, FixedValue, Overwrite and RandomLength.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

public sealed partial class PasswordModeDialogViewModel : ObservableObject
{
    public IReadOnlyList<PasswordModeItem> Modes { get; } =
    [
        new(PasswordMode.ByCode,      Loc.T("srv.by_code"),        Loc.T("srv.password_candidate_code")),
        new(PasswordMode.DateOfBirth, Loc.T("srv.by_date_of_birth"), Loc.T("srv.password_date_of_birth_in_ddmmyyyy")),
        new(PasswordMode.Fixed,       Loc.T("common.fixed"),       Loc.T("srv.everyone_uses_the_same_password_you")),
        new(PasswordMode.Random,      Loc.T("srv.random"),         Loc.T("srv.each_candidate_gets_a_random_6")),
    ];

    /// <summary>
    /// Changing the selection also raises change notices for IsFixed and Hint, so fields bound to
    /// them refresh with the mode.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFixed))]
    [NotifyPropertyChangedFor(nameof(Hint))]
    private PasswordModeItem _selectedMode;
    [ObservableProperty] private string _fixedValue = "";
    [ObservableProperty] private bool _overwrite;
    public bool ShowOverwriteOption { get; }
    public string ScopeText { get; }

    public bool Confirmed { get; private set; }
    public bool IsFixed => SelectedMode?.Mode == PasswordMode.Fixed;
    public string Hint => SelectedMode?.Hint ?? "";

    public PasswordModeDialogViewModel(string scopeText, bool showOverwriteOption)
    {
        ScopeText = scopeText;
        ShowOverwriteOption = showOverwriteOption;
        // When the overwrite choice is hidden, Overwrite starts true; when it is shown, it starts
        // false until the user sets it.
        _overwrite = !showOverwriteOption;
        _selectedMode = Modes[0];
    }

    /// <summary>
    /// Falls back to ByCode if the selection has been cleared to null.
    /// </summary>
    public PasswordMode Mode => SelectedMode?.Mode ?? PasswordMode.ByCode;
    public int RandomLength => 6;

    public void Confirm()
    {
        Confirmed = true;
    }
}
