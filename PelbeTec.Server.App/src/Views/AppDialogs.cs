/*
 * Builds the app's small code-only windows on top of SimpleDialog, which gives each one a title
 * header, a Body stack and a right-aligned button row. LicenseDialog installs a pasted token
 * through the shared LicenseService and puts the old token back when the new one is refused.
 * AccountDialog binds its controls to an AccountDialogViewModel for the user's own settings and,
 * for administrators, adds a second column for managing accounts. QrZoomDialog shows the server's
 * QR bitmap large.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Accounts;
using PelbeTec.Shared;
using static PelbeTec.Server.App.Views.UiKit;

namespace PelbeTec.Server.App.Views;

/// <summary>Small windows built in code, with a title, a body and a row of buttons.</summary>
public abstract class SimpleDialog : Window
{
    /// <summary>
    /// Body and Buttons are made before the constructor body runs, so subclasses can fill them
    /// right after base(...) returns.
    /// </summary>
    protected readonly StackPanel Body = new() { Spacing = 10 };
    protected readonly StackPanel Buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };

    protected SimpleDialog(string title, double width = 520)
    {
        // The width is fixed and the height follows the content, so each dialog grows only
        // downward as lines are added.
        Title = title; Width = width; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new StackPanel { Margin = new Thickness(20), Spacing = 14, Children =
        {
            new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold },
            Body, Buttons,
        } };
    }

    /// <summary>
    /// Appends a wrapping line to Body and returns it, so a caller can restyle it or set its text
    /// later.
    /// </summary>
    protected TextBlock Line(string text) { var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }; Body.Children.Add(t); return t; }

    /// <summary>
    /// Buttons appear left to right in the order they are added, and the whole row sits at the
    /// right edge.
    /// </summary>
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
        // This line starts empty and is filled by ShowState, both when the dialog opens and after
        // each activation attempt.
        _state = Line("");
        Line(Loc.F("srv.machine_id", LicenseService.Shared.MachineId)).FontFamily = new FontFamily("monospace");
        var token = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, Watermark = Loc.T("srv.paste_the_licence_token_here") };
        Body.Children.Add(token);
        _result = Line("");
        AddButton(Loc.T("srv.activate"), () =>
        {
            var text = token.Text?.Trim() ?? "";
            if (text.Length == 0) { _result.Text = Loc.T("srv.paste_the_licence_token_here"); _result.Foreground = Brushes.Firebrick; return; }
            var lic = LicenseService.Shared;
            // The current token is kept so it can be put back if the pasted one is refused.
            var previous = lic.RawToken;
            lic.InstallToken(text);
            // Success is judged by IsLicensed after installation, not by InstallToken itself.
            if (lic.IsLicensed) { _result.Text = Loc.T("srv.activated") + " · " + Loc.F("srv.plan", lic.PlanName); _result.Foreground = Brushes.SeaGreen; }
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
        // An unlimited concurrency is stored as int.MaxValue and shown as ∞. The expiry part is
        // added only when ExpiresAt has a value.
        _state.Text = Loc.F("srv.plan", lic.PlanName) + " · " + (lic.MaxConcurrent == int.MaxValue ? "∞" : lic.MaxConcurrent.ToString())
            + (lic.ExpiresAt is { } e ? " · " + e.ToString("dd/MM/yyyy") : "");
    }
}

/// <summary>The signed-in account: its recovery address and a password change; for an administrator, the accounts.</summary>
public sealed class AccountDialog : SimpleDialog
{
    /// <summary>
    /// Administrators get a wider window so the accounts column fits beside the user's own form.
    /// </summary>
    public AccountDialog(AccountRepository accounts, UserRecord user, bool isAdmin) : base(user.DisplayName, isAdmin ? 860 : 420)
    {
        // The DataContext is set before the controls are built, and every named path below binds
        // to AccountDialogViewModel.
        DataContext = new AccountDialogViewModel(accounts, user, isAdmin);
        Line($"{user.Username} · {RoleName(user.Role)}");
        var columns = Row(Column(
            Label(Loc.T("srv.password_recovery_email_required")), Box("Email", Loc.T("srv.e_g_school_gmail_com"), 360),
            Label(Loc.T("srv.current_password")), Secret("CurrentPassword"),
            Label(Loc.T("srv.new_password")), Secret("NewPassword", Loc.T("srv.optional")),
            Label(Loc.T("srv.re_enter_new_password")), Secret("NewConfirm"),
            Command(Loc.T("srv.save"), "SaveOwnCommand")));
        columns.Spacing = 30;
        if (isAdmin) columns.Children.Add(AccountsColumn());
        Body.Children.Add(columns);
        Body.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Message"),
            [!TextBlock.ForegroundProperty] = new Binding("MessageOk") { Converter = new FuncValueConverter<bool, IBrush>(ok => ok ? Brushes.SeaGreen : Brushes.Firebrick) },
        });
        AddButton(Loc.T("common.close"), Close);
    }

    /// <summary>
    /// Any role other than Admin is shown as a teacher.
    /// </summary>
    private static string RoleName(UserRole role) => Loc.T(role == UserRole.Admin ? "srv.administrator" : "srv.teacher");

    /// <summary>
    /// A masked text box, 196 wide, bound to the given path.
    /// </summary>
    private static TextBox Secret(string path, string? placeholder = null)
    {
        var box = Box(path, placeholder, 196);
        box.PasswordChar = '●';
        return box;
    }

    /// <summary>The admin's part: the accounts, a password or activation for the one picked, a new teacher account.</summary>
    private static Control AccountsColumn()
    {
        // The list shows each account as "username · display name · role", and " · deactivated" is
        // added for inactive accounts. The template also handles a null item by showing empty
        // text.
        var list = new ListBox
        {
            Height = 110, Width = 400, [!ItemsControl.ItemsSourceProperty] = new Binding("Users"),
            [!SelectingItemsControl.SelectedItemProperty] = Two("Selected"),
            ItemTemplate = new FuncDataTemplate<UserRecord>((u, _) => new TextBlock
            {
                Text = u is null ? "" : $"{u.Username} · {u.DisplayName} · {RoleName(u.Role)}" + (u.IsActive ? "" : " · " + Loc.T("srv.deactivated")),
            }),
        };
        var code = Column(Label(Loc.T("srv.save_your_recovery_code"), 13, FontWeight.SemiBold),
            new TextBlock { Text = Loc.T("srv.use_this_code_to_reset_your"), TextWrapping = TextWrapping.Wrap, Width = 400 },
            new Border
            {
                Background = new SolidColorBrush(Color.Parse("#FFF7E6")), BorderBrush = new SolidColorBrush(Color.Parse("#F5C84B")),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10),
                Child = new SelectableTextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("RecoveryCode"), FontSize = 20, FontWeight = FontWeight.Bold,
                    FontFamily = new FontFamily("Consolas, monospace"), HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.Parse("#92400E")),
                },
            });
        // The recovery-code box stays hidden until RecoveryCode holds a non-empty string.
        code[!IsVisibleProperty] = new Binding("RecoveryCode") { Converter = StringConverters.IsNotNullOrEmpty };
        return Column(Label(Loc.T("srv.accounts"), 14, FontWeight.SemiBold), list,
            Row(Secret("UserPassword", Loc.T("srv.new_password")), Secret("UserConfirm", Loc.T("srv.re_enter_new_password"))),
            Row(Command(Loc.T("srv.set_password"), "SetUserPasswordCommand"),
                Command(Loc.T("srv.deactivate"), "DeactivateCommand"), Command(Loc.T("srv.reactivate"), "ReactivateCommand")),
            Label(Loc.T("srv.new_teacher_account"), 14, FontWeight.SemiBold),
            Row(Box("TeacherUsername", Loc.T("srv.username_2"), 196), Box("TeacherEmail", Loc.T("srv.e_g_school_gmail_com"), 196)),
            Row(Secret("TeacherPassword", Loc.T("common.password")), Secret("TeacherConfirm", Loc.T("srv.confirm_password"))),
            Command(Loc.T("srv.create_teacher_account"), "CreateTeacherCommand"),
            code);
    }
}

/// <summary>The server's QR code, large, for candidates to scan.</summary>
public sealed class QrZoomDialog : SimpleDialog
{
    /// <summary>
    /// The dialog is titled with the server address, and the image is added only when a bitmap was
    /// supplied.
    /// </summary>
    private QrZoomDialog(Bitmap? qr, string address) : base(address, 460)
    {
        if (qr != null) Body.Children.Add(new Image { Source = qr, Width = 400, Height = 400 });
        AddButton(Loc.T("common.close"), Close);
    }

    /// <summary>
    /// The ShowDialog task is not awaited, so Show returns while the window is still open.
    /// </summary>
    public static void Show(Window owner, Bitmap? qr, string address) => new QrZoomDialog(qr, address).ShowDialog(owner);
}
