/*
 * Modal text prompt: AskAsync sets the title, message, watermark and optional masking, then shows
 * the dialog through DialogTelemetry.ShowTracked and returns the value passed to Close. OK and
 * Enter return the typed text, while Cancel and Escape return null. The two password helpers are
 * localized AskAsync calls.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PelbeTec.Server.App.Views;

public partial class TextPromptDialog : Window
{
    public TextPromptDialog() { InitializeComponent(); }

    /// <summary>
    /// A null Text becomes an empty string, so confirming an empty box returns "" rather than null,
    /// which means cancel.
    /// </summary>
    void OnOk(object? sender, RoutedEventArgs e)
        => Close(InputBox.Text ?? "");

    void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    /// <summary>
    /// Only Enter and Escape act here; any other key leaves the dialog open.
    /// </summary>
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { Close(InputBox.Text ?? ""); }
        else if (e.Key == Key.Escape) { Close(null); }
    }

    /// <summary>null = vazgeçildi; aksi hâlde girilen metin.</summary>
    public static async System.Threading.Tasks.Task<string?> AskAsync(
        Window owner, string title, string message, string? watermark = null,
        bool isPassword = false)
    {
        var d = new TextPromptDialog();
        d.TitleText.Text = title;
        d.MsgText.Text = message;
        d.InputBox.Watermark = watermark;
        // Masking is set only when isPassword is true; otherwise the box keeps its own
        // PasswordChar.
        if (isPassword) d.InputBox.PasswordChar = '●';
        return await DialogTelemetry.ShowTracked<string?>(d, owner);
    }

    public static System.Threading.Tasks.Task<string?> AskExportPasswordAsync(Window owner, string testName)
        => AskAsync(owner, PelbeTec.Shared.Loc.T("srv.set_a_password_for_the_test"),
            PelbeTec.Shared.Loc.F("srv.package_will_be_encrypted_with_this", new object[] { testName }),
            PelbeTec.Shared.Loc.T("common.password"), isPassword: true);

    public static System.Threading.Tasks.Task<string?> AskImportPasswordAsync(Window owner)
        => AskAsync(owner, PelbeTec.Shared.Loc.T("srv.test_package_password"),
            PelbeTec.Shared.Loc.T("srv.enter_the_password_if_the_package"),
            PelbeTec.Shared.Loc.T("common.password"), isPassword: true);
}
