/*
 * Runs a sign-in screen whose four panels (first admin setup, login, password reset, recovery-code
 * display) are shown or hidden by boolean flags. On construction it initializes the account store
 * and opens setup when no admin exists, otherwise login. Creating an admin stores it and shows its
 * recovery code, and the caller's completion callback fires only when the user continues from that
 * panel. On the reset panel, the account's email is looked up as the username changes, a code is
 * issued and mailed on request with a 60-second cooldown, and the entered code plus a new password
 * completes the reset. Failures are reported through Message, and because setting Message clears
 * MessageOk, success paths set MessageOk afterwards.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.Core.Accounts;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Login / first-time admin account creation / password recovery.</summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly AccountRepository _accounts;
    /// <summary>
    /// Receives the signed-in user; invoked from Login and from ContinueAfterRecovery, never
    /// directly after account creation.
    /// </summary>
    private readonly Action<UserRecord> _onDone;
    private readonly PelbeTec.Server.Core.Accounts.RecoveryMailClient _mail = new();
    private UserRecord? _pendingUser; // freshly created admin, signed in after they save the recovery code

    [ObservableProperty] private bool _showSetup;
    [ObservableProperty] private bool _showLogin;
    [ObservableProperty] private bool _showReset;
    [ObservableProperty] private bool _showRecovery;
    [ObservableProperty] private bool _busy;

    /// <summary>Set by code: <c>true</c> when <see cref="Message"/> reports a success.</summary>
    [ObservableProperty] private bool _messageOk;
    /// <summary>Email address on file for the account typed in on the Reset panel — see
    /// <see cref="HasResetEmail"/> / <see cref="ResetEmailPrompt"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResetEmail), nameof(ResetEmailPrompt))]
    private string? _resetEmail;
    /// <summary>
    /// Starting at MinValue makes the first send's wait negative, so it is never blocked; the
    /// timestamp is per view model, not per username, so switching accounts does not reset the
    /// cooldown.
    /// </summary>
    private DateTime _lastCodeSentUtc = DateTime.MinValue;
    /// <summary>Minimum time between two reset-code emails.</summary>
    private static readonly TimeSpan ResendCooldown = TimeSpan.FromSeconds(60);
    /// <summary>Eye-toggle state for the new-password field on the Reset panel
    /// (default hidden).</summary>
    [ObservableProperty] private bool _revealPassword;

    /// <summary>True once we know the address the reset code is sent to.</summary>
    public bool HasResetEmail => ResetEmail is not null;

    /// <summary>Card text: depends on the username field and on whether this
    /// account actually has a registered address on file.</summary>
    public string ResetEmailPrompt
    {
        get
        {
            // The prompt reads Username, which is why username changes re-raise this property.
            if (string.IsNullOrWhiteSpace(Username)) return Loc.T("srv.enter_your_username_to_receive_a");
            return ResetEmail is null
                ? Loc.T("srv.this_account_has_no_registered_email")
                : Loc.F("srv.click_the_button_below_to_send",
                    RecoveryMailClient.MaskEmail(ResetEmail));
        }
    }

    /// <summary>
    /// Any new message defaults to failure styling; success paths must assign MessageOk after
    /// Message or this handler would clear it.
    /// </summary>
    partial void OnMessageChanged(string value) => MessageOk = false;

    partial void OnUsernameChanged(string value)
    {
        OnPropertyChanged(nameof(ResetEmailPrompt));
        // Fire-and-forget lookup; only while the reset panel is open, so typing on the login panel
        // does not query the store.
        if (ShowReset) _ = LoadResetEmailAsync();
    }

    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _setupPassword = "";
    [ObservableProperty] private string _setupConfirm = "";
    [ObservableProperty] private string _loginPassword = "";
    [ObservableProperty] private string _resetPassword = "";
    [ObservableProperty] private string _resetConfirm = "";
    [ObservableProperty] private string _recoveryInput = "";
    [ObservableProperty] private string _recoveryCode = "";

    public LoginViewModel(AccountRepository accounts, Action<UserRecord> onDone)
    {
        _accounts = accounts;
        _onDone = onDone;
        // Not awaited, so the constructor returns with every panel flag false until initialization
        // finishes.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            await _accounts.InitializeAsync();
            bool any = await _accounts.AnyAdminAsync();
            ShowSetup = !any;
            ShowLogin = any;
        }
        catch (Exception ex)
        {
            // On any initialization failure the setup panel is shown with the exception text.
            ShowSetup = true;
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private async Task CreateAdmin()
    {
        Message = "";
        if (string.IsNullOrWhiteSpace(Username))
        {
            Message = Loc.T("srv.enter_your_username");
            return;
        }
        if (!RecoveryMailClient.IsValidEmail(Email))
        {
            Message = Loc.T("srv.enter_a_valid_email_it_is"); // required — reset is by email code
            return;
        }
        // Length counts characters as typed, untrimmed: "abc" is rejected, "abcd" passes.
        if (SetupPassword.Length < 4)
        {
            Message = Loc.T("srv.password_must_be_at_least_4");
            return;
        }
        if (SetupPassword != SetupConfirm)
        {
            Message = Loc.T("srv.passwords_do_not_match");
            return;
        }
        Busy = true;
        try
        {
            // Username and email are trimmed but the password is not; with Username " ana " and an
            // empty display name, both name and display name become "ana".
            var (user, code) = await _accounts.CreateAsync(
                Username.Trim(), SetupPassword, UserRole.Admin, Email.Trim(),
                string.IsNullOrWhiteSpace(DisplayName) ? Username.Trim() : DisplayName.Trim());
            // Kept so the user is signed in only after confirming they saved the recovery code.
            _pendingUser = user;
            RecoveryCode = code;
            ShowSetup = false;
            ShowRecovery = true;
        }
        catch (Exception ex)
        {
            Message = Loc.F("srv.error_creating_account", ex.Message);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void ContinueAfterRecovery()
    {
        // Does nothing unless CreateAdmin succeeded earlier on this instance.
        if (_pendingUser is not null) _onDone(_pendingUser);
    }

    [RelayCommand]
    private async Task Login()
    {
        Message = "";
        Busy = true;
        try
        {
            // A null result covers both an unknown username and a wrong password, so the message
            // does not say which.
            var user = await _accounts.VerifyLoginAsync(Username.Trim(), LoginPassword);
            if (user is null) { Message = Loc.T("srv.incorrect_username_or_password"); return; }
            _onDone(user);
        }
        catch (Exception ex)
        {
            Message = Loc.F("srv.sign_in_error", ex.Message);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void GotoReset()
    {
        Message = "";
        ResetPassword = "";
        ResetConfirm = "";
        ShowLogin = false;
        ShowReset = true;
        // Not awaited; the panel appears at once and the username and email fill in when the
        // lookups complete.
        _ = PrepareResetAsync();
    }

    /// <summary>Convenience: when exactly one active account exists and the username
    /// box is still empty, pre-fill it.</summary>
    private async Task PrepareResetAsync()
    {
        if (string.IsNullOrWhiteSpace(Username))
        {
            try
            {
                var active = (await _accounts.ListAsync()).Where(u => u.IsActive).ToList();
                // Username is checked again because the user may have typed during the await, and
                // their input must not be overwritten.
                if (active.Count == 1 && string.IsNullOrWhiteSpace(Username))
                    Username = active[0].Username;
            }
            catch { /* leave the box empty */ }
        }
        await LoadResetEmailAsync();
    }

    /// <summary>Look up the typed-in account's email address so the prompt can
    /// offer a code; the code itself is only sent by <see cref="SendResetCode"/>.</summary>
    private async Task LoadResetEmailAsync()
    {
        string user = Username.Trim();
        string? email = null;
        // Any lookup exception leaves email null, which the prompt shows as no registered address.
        try { if (user.Length > 0) email = await _accounts.GetEmailAsync(user); }
        catch { /* no account — the prompt just won't offer a code box */ }
        // Drops stale results: if the lookup for "ana" finishes after the user typed "anab", the
        // newer lookup's result is the one kept.
        if (Username.Trim() == user) ResetEmail = email;
    }

    /// <summary>Email a fresh 6-digit reset code for the typed-in account, at most
    /// once per <see cref="ResendCooldown"/>.</summary>
    [RelayCommand]
    private async Task SendResetCode()
    {
        Message = "";
        string user = Username.Trim();
        if (user.Length == 0) { Message = Loc.T("srv.enter_your_username"); return; }
        // Example: a code sent 20 seconds ago gives a 40-second wait; with 59.2 seconds left,
        // Math.Ceiling shows 60.
        TimeSpan wait = ResendCooldown - (DateTime.UtcNow - _lastCodeSentUtc);
        if (wait > TimeSpan.Zero)
        {
            Message = Loc.F("srv.code_just_sent_wait_seconds_before",
                Math.Ceiling(wait.TotalSeconds));
            return;
        }
        Busy = true;
        try
        {
            var (account, code) = await _accounts.IssueEmailResetCodeAsync(user);
            if (account is null) { Message = Loc.T("srv.account_not_found"); return; }
            // A found account without an issued code or address cannot receive an email.
            if (code is null || account.Email is null)
            {
                Message = Loc.T("srv.this_account_has_no_registered_email_2");
                return;
            }
            var result = await _mail.SendCodeAsync(account.Email, code);
            if (!result.Success)
            {
                // The issued code is discarded when mailing fails, and the cooldown is not
                // started, so the user can retry at once.
                await _accounts.DiscardEmailResetCodeAsync(account.Id);
                Message = result.Reason ?? Loc.T("srv.could_not_send_the_email");
                return;
            }
            // Set only after a successful send, so failed attempts never count toward the
            // cooldown.
            _lastCodeSentUtc = DateTime.UtcNow;
            Message = Loc.F("srv.a_6_digit_code_was_sent",
                RecoveryMailClient.MaskEmail(account.Email),
                AccountRepository.EmailCodeLifetime.TotalMinutes);
            // Assigned after Message because changing Message resets this flag.
            MessageOk = true;
        }
        catch (Exception ex)
        {
            Message = Loc.F("common.error", ex.Message);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void GotoLogin()
    {
        Message = "";
        ShowReset = false;
        ShowLogin = true;
    }

    [RelayCommand]
    private async Task Reset()
    {
        Message = "";
        // Only the new password is checked locally; the code and username are validated by the
        // repository call below.
        if (ResetPassword.Length < 4)
        {
            Message = Loc.T("srv.new_password_must_be_at_least");
            return;
        }
        if (ResetPassword != ResetConfirm)
        {
            Message = Loc.T("srv.passwords_do_not_match");
            return;
        }
        Busy = true;
        try
        {
            // False covers an unknown username and a wrong or expired code alike; the message
            // mentions the code lifetime for that reason.
            bool ok = await _accounts.ResetWithRecoveryAsync(Username.Trim(), RecoveryInput, ResetPassword);
            if (!ok)
            {
                Message = Loc.F("srv.incorrect_recovery_code_or_username_an",
                    AccountRepository.EmailCodeLifetime.TotalMinutes);
                return;
            }
            Message = Loc.T("srv.password_has_been_reset_please_sign");
            MessageOk = true;
            // Password fields are cleared so they are not left filled for the next reset.
            ResetPassword = "";
            ResetConfirm = "";
            ShowReset = false;
            ShowLogin = true;
        }
        catch (Exception ex)
        {
            Message = Loc.F("common.error", ex.Message);
        }
        finally { Busy = false; }
    }
}
