/*
 * Keeps the latest header and footer HTML in two fields, fed by JSON messages that the two
 * embedded editors post back, and passes them to the view model to compile the preview or to save.
 * On load and on reset, both editors are rebuilt from the view model's HTML and the preview is
 * recompiled. Toolbar buttons and variable pickers send script calls to the editor named by a slot
 * string, and editor edits come back only as messages.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Hosting;
using PelbeTec.Server.App.Reports;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views;

/// <summary>
/// The answer-sheet editor dialog: an HTML editor per slot (header/footer) in design mode
/// and a preview of the compiled sheet; the toolbar carries save, organisation settings and reset.
/// </summary>
public partial class AnswerSheetDesignerDialog : Window
{
    /// <summary>
    /// Null until a DataContext of this type is set; handlers skip view-model work in that case.
    /// </summary>
    private AnswerSheetViewModel? Vm => DataContext as AnswerSheetViewModel;
    /// <summary>
    /// Save and Refresh read these fields rather than querying the editors, so they hold whatever
    /// the editors last reported.
    /// </summary>
    private string _header = "";
    private string _footer = "";

    public AnswerSheetDesignerDialog()
    {
        InitializeComponent();
        HeaderWeb.WebMessageReceived += OnEditorMessage;
        FooterWeb.WebMessageReceived += OnEditorMessage;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        var vm = Vm;
        if (vm is null)
            return;
        _header = vm.InitialHeaderHtml;
        _footer = vm.InitialFooterHtml;
        HeaderWeb.NavigateToString(EditorDoc(_header, "header"));
        FooterWeb.NavigateToString(EditorDoc(_footer, "footer"));
        ShowDesign(true);
        Refresh();
    }

    private static string EditorDoc(string initialHtml, string slot)
        => HtmlEditorDoc.Build(initialHtml, slot, "td{padding:2px 6px}");

    private void OnEditorMessage(object? sender, WebHostMessageEventArgs e)
    {
        // Expects a JSON object with string "slot" and "html" properties; for example
        // {"slot":"footer","html":"<b>x</b>"} sets _footer to "<b>x</b>". Any slot other than
        // "footer" updates the header, and non-string values throw and are swallowed below.
        if (string.IsNullOrEmpty(e.Body))
            return;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(e.Body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("slot", out var slot)
                || !root.TryGetProperty("html", out var body))
            {
                return;
            }
            var html = body.GetString() ?? "";
            if (slot.GetString() == "footer")
                _footer = html;
            else
                _header = html;
        }
        catch
        {
            // ignore malformed messages from the editor
        }
    }

    // ---- toolbar ----

    private void OnEditorCmd(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string tag)
            return;
        // The tag is "slot|command|argument". For example, "header|bold" runs exec('bold',null) in
        // the header editor, while "footer|foreColor|red" runs exec('foreColor','red') in the
        // footer editor.
        var p = tag.Split('|');
        var web = p[0] == "footer" ? FooterWeb : HeaderWeb;
        var arg = p.Length > 2 ? "'" + p[2] + "'" : "null";
        web.InvokeScript($"exec('{p[1]}',{arg})");
    }

    private void OnInsertVar(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox box || box.Tag is not string slot || box.SelectedItem is not ReportVar variable)
            return;
        var web = slot == "footer" ? FooterWeb : HeaderWeb;
        web.InvokeScript("insVar('" + variable.Token + "')");
        // Clearing the selection lets the same variable be picked again. The resulting
        // SelectionChanged with a null item is ignored by the check above.
        box.SelectedItem = null;
    }

    private void Refresh()
    {
        var vm = Vm;
        if (vm is not null)
            PreviewWeb.NavigateToString(vm.Compile(_header, _footer));
    }

    // ---- tabs: design / preview ----

    private void ShowDesign(bool design)
    {
        DesignRoot.IsVisible = design;
        PreviewRoot.IsVisible = !design;
        TabDesignBtn.Classes.Set("active", design);
        TabPreviewBtn.Classes.Set("active", !design);
    }

    private void OnTabDesign(object? sender, RoutedEventArgs e) => ShowDesign(true);

    private void OnTabPreview(object? sender, RoutedEventArgs e)
    {
        // Recompiles first so the preview shows edits made since the last refresh.
        Refresh();
        ShowDesign(false);
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        Vm?.Save(_header, _footer);
        SaveStatus.Text = Loc.T("srv.saved");
    }

    private void OnReset(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null)
            return;
        // The editors must be reloaded after the fields change, or they would keep showing the old
        // HTML while saving would use the defaults.
        var def = vm.ResetToDefault();
        _header = def.HeaderHtml;
        _footer = def.FooterHtml;
        HeaderWeb.NavigateToString(EditorDoc(_header, "header"));
        FooterWeb.NavigateToString(EditorDoc(_footer, "footer"));
        SaveStatus.Text = Loc.T("srv.default_template_restored");
        Refresh();
    }

    private async void OnOrgConfig(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null)
            return;
        var ovm = new OrgConfigViewModel();
        var dialog = new OrgConfigDialog { DataContext = ovm };
        await DialogTelemetry.ShowTracked(dialog, this);
        // Organisation data is reloaded only when the settings dialog reports a save, and the
        // preview is then rebuilt so it reflects the reloaded data.
        if (ovm.Saved)
        {
            vm.ReloadOrg();
            Refresh();
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
