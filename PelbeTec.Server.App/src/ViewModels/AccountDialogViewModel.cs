using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.Core.Accounts;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>
/// The signed-in account's password and recovery e-mail; for an administrator also the accounts
/// <see cref="AccountRepository"/> manages. Rules and messages are those of the sign-in screens.
/// </summary>
public sealed partial class AccountDialogViewModel : ObservableObject
{
    private readonly AccountRepository _accounts;

    public UserRecord User { get; }
    public bool IsAdmin { get; }
    public ObservableCollection<UserRecord> Users { get; } = new();

    [ObservableProperty] private string _message = "";
    /// <summary><c>true</c> when <see cref="Message"/> reports a success; set after Message.</summary>
    [ObservableProperty] private bool _messageOk;
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _currentPassword = "";
    [ObservableProperty] private string _newPassword = "";
    [ObservableProperty] private string _newConfirm = "";

    /// <summary>The account in the admin's list that the password and activation buttons act on.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SetUserPasswordCommand), nameof(DeactivateCommand), nameof(ReactivateCommand))]
    private UserRecord? _selected;
    [ObservableProperty] private string _userPassword = "";
    [ObservableProperty] private string _userConfirm = "";
    [ObservableProperty] private string _teacherUsername = "";
    [ObservableProperty] private string _teacherEmail = "";
    [ObservableProperty] private string _teacherPassword = "";
    [ObservableProperty] private string _teacherConfirm = "";
    /// <summary>The recovery code of the teacher account just created, shown once.</summary>
    [ObservableProperty] private string _recoveryCode = "";

    partial void OnMessageChanged(string value) => MessageOk = false;

    public AccountDialogViewModel(AccountRepository accounts, UserRecord user, bool isAdmin)
    {
        _accounts = accounts;
        User = user;
        IsAdmin = isAdmin;
        _ = LoadAsync(withEmail: true);
    }

    private async Task LoadAsync(bool withEmail = false)
    {
        try
        {
            // The record handed in is from sign-in; the address may have been changed since.
            if (withEmail) Email = await _accounts.GetEmailAsync(User.Username) ?? "";
            if (!IsAdmin) return;
            var selectedId = Selected?.Id;
            Users.Clear();
            foreach (var u in await _accounts.ListAsync()) Users.Add(u);
            Selected = Users.FirstOrDefault(u => u.Id == selectedId);
        }
        catch (Exception ex) { Message = Loc.F("common.error", ex.Message); }
    }

    private bool PasswordOk(string password, string confirm, string tooShortKey)
    {
        // Passwords are never trimmed, so spaces count toward the four-character minimum.
        if (password.Length < 4) Message = Loc.T(tooShortKey);
        else if (password != confirm) Message = Loc.T("srv.passwords_do_not_match");
        else return true;
        return false;
    }

    /// <summary>Saves the recovery e-mail and, when one is typed, the new password; both need the current password.</summary>
    [RelayCommand]
    private async Task SaveOwn()
    {
        Message = "";
        var email = Email.Trim();
        if (!RecoveryMailClient.IsValidEmail(email)) { Message = Loc.T("srv.enter_a_valid_email_it_is"); return; }
        if (NewPassword.Length > 0 && !PasswordOk(NewPassword, NewConfirm, "srv.new_password_must_be_at_least")) return;
        try
        {
            // The current password is checked before anything is written, so a wrong one changes nothing.
            bool ok = NewPassword.Length > 0
                ? await _accounts.ChangePasswordAsync(User.Id, CurrentPassword, NewPassword)
                : await _accounts.VerifyLoginAsync(User.Username, CurrentPassword) is not null;
            if (!ok) { Message = Loc.T("srv.the_current_password_is_incorrect"); return; }
            await _accounts.SetEmailAsync(User.Id, email);
            CurrentPassword = NewPassword = NewConfirm = "";
            Message = Loc.T("srv.saved");
            MessageOk = true;
        }
        catch (Exception ex) { Message = Loc.F("common.error", ex.Message); }
    }

    [RelayCommand]
    private async Task CreateTeacher()
    {
        Message = "";
        RecoveryCode = "";
        if (string.IsNullOrWhiteSpace(TeacherUsername)) { Message = Loc.T("srv.enter_your_username"); return; }
        if (!RecoveryMailClient.IsValidEmail(TeacherEmail)) { Message = Loc.T("srv.enter_a_valid_email_it_is"); return; }
        if (!PasswordOk(TeacherPassword, TeacherConfirm, "srv.password_must_be_at_least_4")) return;
        try
        {
            var (_, code) = await _accounts.CreateAsync(TeacherUsername.Trim(), TeacherPassword, UserRole.Teacher, TeacherEmail.Trim());
            RecoveryCode = code;
            TeacherUsername = TeacherEmail = TeacherPassword = TeacherConfirm = "";
            await LoadAsync();
        }
        catch (Exception ex) { Message = Loc.F("srv.error_creating_account", ex.Message); }
    }

    /// <summary>The admin's actions are for the other accounts; one's own is changed above, with its current password.</summary>
    private bool OtherSelected() => Selected is { } u && u.Id != User.Id;

    [RelayCommand(CanExecute = nameof(OtherSelected))]
    private async Task SetUserPassword()
    {
        Message = "";
        if (!PasswordOk(UserPassword, UserConfirm, "srv.new_password_must_be_at_least")) return;
        try
        {
            await _accounts.SetPasswordByAdminAsync(Selected!.Id, UserPassword);
            UserPassword = UserConfirm = "";
            Message = Loc.T("srv.saved");
            MessageOk = true;
        }
        catch (Exception ex) { Message = Loc.F("common.error", ex.Message); }
    }

    [RelayCommand(CanExecute = nameof(OtherSelected))]
    private Task Deactivate() => SetActiveAsync(false);

    [RelayCommand(CanExecute = nameof(OtherSelected))]
    private Task Reactivate() => SetActiveAsync(true);

    private async Task SetActiveAsync(bool active)
    {
        Message = "";
        try
        {
            await _accounts.SetActiveAsync(Selected!.Id, active);
            await LoadAsync();
        }
        catch (Exception ex) { Message = Loc.F("common.error", ex.Message); }
    }
}
