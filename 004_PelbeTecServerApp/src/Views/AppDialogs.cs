using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Accounts;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views;

/// <summary>Small windows built in code, with a title, a body and a row of buttons.</summary>
public abstract class SimpleDialog : Window
{
    protected readonly StackPanel Body = new() { Spacing = 10 };
    protected readonly StackPanel Buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };

    protected SimpleDialog(string title, double width = 520)
    {
        Title = title; Width = width; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new StackPanel { Margin = new Thickness(20), Spacing = 14, Children =
        {
            new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold },
            Body, Buttons,
        } };
    }

    protected TextBlock Line(string text) { var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }; Body.Children.Add(t); return t; }

    protected Button AddButton(string text, Action onClick)
    {
        var b = new Button { Content = text, MinWidth = 90 };
        b.Click += (_, _) => onClick();
        Buttons.Children.Add(b);
        return b;
    }
}

/// <summary>The licence: plan, limits, machine id; a pasted token is checked and installed, or refused with its reason.</summary>
public sealed class LicenseDialog : SimpleDialog
{
    private readonly TextBlock _state;
    private readonly TextBlock _result;

    public LicenseDialog() : base(Loc.T("srv.license"), 600)
    {
        _state = Line("");
        Line(Loc.F("srv.machine_id", LicenseService.Shared.MachineId)).FontFamily = new FontFamily("monospace");
        var token = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, Watermark = "token" };
        Body.Children.Add(token);
        _result = Line("");
        AddButton(Loc.T("srv.activate"), () =>
        {
            var text = token.Text?.Trim() ?? "";
            if (text.Length == 0) return;
            var lic = LicenseService.Shared;
            var previous = lic.RawToken;
            lic.InstallToken(text);
            if (lic.IsLicensed) { _result.Text = "✓ " + lic.PlanName; _result.Foreground = Brushes.SeaGreen; }
            else
            {
                _result.Text = lic.RejectReason ?? "";
                _result.Foreground = Brushes.Firebrick;
                // A refused token does not replace the one installed before.
                if (previous is null) lic.RemoveToken(); else lic.InstallToken(previous);
            }
            ShowState();
        });
        AddButton(Loc.T("common.close"), Close);
        ShowState();
    }

    private void ShowState()
    {
        var lic = LicenseService.Shared;
        _state.Text = Loc.F("srv.plan", lic.PlanName) + " · " + (lic.MaxConcurrent == int.MaxValue ? "∞" : lic.MaxConcurrent.ToString())
            + (lic.ExpiresAt is { } e ? " · " + e.ToString("dd/MM/yyyy") : "");
    }
}

/// <summary>The signed-in account: its recovery address and a password change.</summary>
public sealed class AccountDialog : SimpleDialog
{
    public AccountDialog(AccountRepository accounts, UserRecord user, bool isAdmin) : base(user.DisplayName)
    {
        Line($"{user.Username} · {user.Role}");
        var email = new TextBox { Text = user.Email, Watermark = "Email" };
        var oldPw = new TextBox { PasswordChar = '●', Watermark = Loc.T("srv.password") };
        var newPw = new TextBox { PasswordChar = '●', Watermark = Loc.T("srv.password") + " (2)" };
        Body.Children.Add(email); Body.Children.Add(oldPw); Body.Children.Add(newPw);
        var status = Line("");
        AddButton(Loc.T("srv.save"), async () =>
        {
            try
            {
                var e = email.Text?.Trim() ?? "";
                if (e.Length > 0 && !RecoveryMailClient.IsValidEmail(e)) { status.Text = "Email?"; return; }
                await accounts.SetEmailAsync(user.Id, e.Length == 0 ? null : e);
                if (!string.IsNullOrEmpty(newPw.Text)
                    && !await accounts.ChangePasswordAsync(user.Id, oldPw.Text ?? "", newPw.Text)) { status.Text = "✗"; return; }
                status.Text = "✓";
            }
            catch (Exception ex) { status.Text = ex.Message; }
        });
        AddButton(Loc.T("common.close"), Close);
    }
}

/// <summary>The server's QR code, large, for candidates to scan.</summary>
public sealed class QrZoomDialog : SimpleDialog
{
    private QrZoomDialog(Bitmap? qr, string address) : base(address, 460)
    {
        if (qr != null) Body.Children.Add(new Image { Source = qr, Width = 400, Height = 400 });
        AddButton(Loc.T("common.close"), Close);
    }

    public static void Show(Window owner, Bitmap? qr, string address) => new QrZoomDialog(qr, address).ShowDialog(owner);
}
