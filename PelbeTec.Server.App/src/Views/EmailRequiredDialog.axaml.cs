using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.Core.Accounts;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views
{
    /// <summary>
    /// Modal shown when an account has no recovery email. Every account must
    /// carry one; the only ways out are to add it or to sign out.
    /// </summary>
    public partial class EmailRequiredDialog : Window
    {
        private Func<string, Task<string?>>? _save;

        public EmailRequiredDialog()
        {
            InitializeComponent(loadXaml: true);
        }

        /// <summary>Ask for the email; supplies the validator/saver so the dialog can re-validate.</summary>
        public static Task<string?> AskAsync(Window owner, UserRecord user, Func<string, Task<string?>> save)
        {
            var d = new EmailRequiredDialog { _save = save };
            d.ReasonText.Text =
                Loc.F("srv.account_has_no_email_the_email", user.Username);
            d.Opened += (_, _) => d.EmailBox.Focus();
            return DialogTelemetry.ShowTracked<string?>(d, owner);
        }

        private async void OnSave(object? sender, RoutedEventArgs e) => await SaveAsync();

        private async Task SaveAsync()
        {
            // Trimmed once, so both validation and saving see the address without surrounding
            // spaces.
            var email = (EmailBox.Text ?? "").Trim();
            if (!RecoveryMailClient.IsValidEmail(email))
            {
                ShowError(Loc.T("srv.invalid_email"));
                return;
            }
            // Disabling Save while the callback runs stops a second click from starting another
            // save.
            SaveBtn.IsEnabled = false;
            try
            {
                // A null result means saved; any other string is shown as the error and the dialog
                // stays open. Without a callback, the address is accepted unsaved.
                var err = _save == null ? null : await _save(email);
                if (err is not null) { ShowError(err); return; }
                // The dialog result is the trimmed address; Sign out yields null instead.
                Close(email);
            }
            finally { SaveBtn.IsEnabled = true; }
        }

        // No CancelBtn by design — use Sign out to leave.
        private void OnLogout(object? sender, RoutedEventArgs e) => Close(null);

        private async void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Enter) await SaveAsync();
        }

        private void ShowError(string msg)
        {
            ErrorText.Text = msg;
            ErrorText.IsVisible = true;
        }
    }
}
