using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelbeTec.Server.App.Views;

/// <summary>
/// Úprava existujícího testu: dva režimy v jednom okně —
/// živý NÁHLED (otázky klikatelné) a textový EDITOR.
/// Po úspěšném uložení se dialog zavře.
/// </summary>
public partial class EditTestDialog : Window
{
    private EditTestDialogViewModel? Vm => DataContext as EditTestDialogViewModel;

    public EditTestDialog()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
        PreviewWeb.WebMessageReceived += OnPreviewMessage;
        EditorWeb.WebMessageReceived += OnEditorMessage;
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Esc v režimu editoru = zpět do náhledu (s uložením).
        if (e.Key == Key.Escape && Vm is { ShowEditor: true })
        {
            // Handled must be set before the first await, because event routing finishes as soon
            // as the handler yields.
            e.Handled = true;
            await FlushEditorAsync();
            Vm.BackToPreviewCommand.Execute(null);
        }
    }

    /// <summary>Zpráva z NÁHLEDU: editpart otevře editor otázky,
    /// ostatní akce zpracuje ViewModel.</summary>
    private void OnPreviewMessage(object? sender, PelbeTec.Hosting.WebHostMessageEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Body)) return;
        var json = e.Body;
        Dispatcher.UIThread.Post(async () =>
        {
            // Editpart is handled here and never reaches ApplyPreviewAction.
            if (TryGetEditPart(json, out int partOrdinal))
            {
                await EditPartAsync(partOrdinal);
                return;
            }
            Vm?.ApplyPreviewAction(json);
        });
    }

    /// <summary>{"action":"editpart","n":5} — modal dialog s editorem
    /// konkrétní otázky (PartEditDialog).</summary>
    private static bool TryGetEditPart(string json, out int ordinal)
    {
        ordinal = 0;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("action", out var a)
                || a.GetString() != "editpart") return false;
            ordinal = root.TryGetProperty("n", out var n)
                ? n.GetInt32() : 0;
            // Ordinals are 1-based, so a missing or zero "n" is rejected. For example,
            // {"action":"editpart","n":5} gives 5 and "n":0 gives false.
            return ordinal >= 1;
        }
        catch { return false; }
    }

    private async Task EditPartAsync(int ordinal)
    {
        if (Vm is null) return;
        var part = Vm.PartAt(ordinal);
        if (part is null) return;
        var pvm = new PartEditDialogViewModel(
            ordinal, part.Html, part.Score, Vm.Port, Vm.BaseUri);
        await DialogTelemetry.ShowTracked(
            new PartEditDialog { DataContext = pvm }, this);
        // A cancelled part dialog leaves the test unchanged.
        if (pvm.Saved) Vm.UpdatePart(ordinal, pvm.Html, pvm.Score);
    }

    /// <summary>Zpráva z editoru → ViewModel.</summary>
    private void OnEditorMessage(object? sender, PelbeTec.Hosting.WebHostMessageEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Body)) return;
        var json = e.Body;
        Dispatcher.UIThread.Post(() => Vm?.ApplyEditorPayload(json));
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (Vm is null) return;
        // Subscribed on load and removed on unload, so a ViewModel that outlives the window
        // doesn't keep navigating its web views.
        Vm.PropertyChanged += OnVmPropertyChanged;
        NavigatePreview();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        if (Vm is not null) Vm.PropertyChanged -= OnVmPropertyChanged;
        base.OnUnloaded(e);
    }

    private void OnVmPropertyChanged(object? sender,
        PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(EditTestDialogViewModel.PreviewHtml):
                NavigatePreview();
                break;
            case nameof(EditTestDialogViewModel.EditorHtml):
                NavigateEditor();
                break;
            case nameof(EditTestDialogViewModel.ShowEditor):
                if (Vm!.ShowEditor) NavigateEditor();
                else NavigatePreview();
                break;
        }
    }

    private void NavigatePreview()
    {
        // With empty HTML, the web view keeps its previous page.
        if (Vm is null || string.IsNullOrEmpty(Vm.PreviewHtml)) return;
        PreviewWeb.NavigateToString(Vm.PreviewHtml, BaseUri());
    }

    private void NavigateEditor()
    {
        if (Vm is null || string.IsNullOrEmpty(Vm.EditorHtml)) return;
        EditorWeb.NavigateToString(Vm.EditorHtml, BaseUri());
    }

    /// <summary>Základ URI, ke které se při NavigateToString vztahují
    /// relativní cesty obrázků.</summary>
    private Uri? BaseUri()
    {
        var b = Vm?.BaseUri;
        // An empty base gives null, so relative image paths won't resolve.
        return string.IsNullOrEmpty(b) ? null : new Uri(b);
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;

        // V editoru se nejdřív vytáhne výsledek, aby ukládal právě to, co bylo
        // v editoru.
        if (Vm.ShowEditor) await FlushEditorAsync();

        await SaveAndCloseAsync();
    }

    /// <summary>„Uložit" v záhlaví editoru: vytáhne výsledek z editoru,
    /// vrátí se do náhledu a test uloží.</summary>
    private async void OnSaveFromEditor(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        await FlushEditorAsync();
        // Switching to the preview before saving means a failed save leaves the user in the
        // preview with the error list.
        Vm.BackToPreviewCommand.Execute(null);
        await SaveAndCloseAsync();
    }

    private async Task SaveAndCloseAsync()
    {
        await Vm!.SaveCommand.ExecuteAsync(null);
        if (Vm.Saved) Close();
        else if (Vm.LastErrors.Count > 0)
        {
            // At most 15 errors are listed. With 20 errors, 15 bullets are shown plus an "and
            // more" line for the other 5.
            var list = string.Join("\n", Vm.LastErrors.Take(15).Select(x => "• " + x))
                + (Vm.LastErrors.Count > 15
                    ? "\n" + Loc.F("srv.and_more_errors", Vm.LastErrors.Count - 15)
                    : "");
            // Chyby se ukazují ve vlastním modálním dialogu.
            await ConfirmDialog.AskAsync(this, Loc.T("srv.could_not_save_the_test"),
                list, "OK", false);
        }
    }

    /// <summary>Z editoru si vytáhne aktuální výsledek zpět do ViewModelu.</summary>
    private async Task FlushEditorAsync()
    {
        try { EditorWeb.InvokeScript("window.__flush&&window.__flush()"); }
        catch { /* editor nenaběhl — uloží se obsah, co je v modelu */ }
        // The flush script answers through a web message, which OnEditorMessage posts to the UI
        // thread. This wait gives that message time to reach the ViewModel before anything reads
        // or saves the model; if the reply comes later, the older content is used.
        await Task.Delay(140); // async-bridge + zpráva
    }

    private async void OnBackToPreview(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // Neuložené úpravy se nesmějí ztratit: před návratem do náhledu
        // se výsledek z editoru vytáhne do ViewModelu.
        await FlushEditorAsync();
        Vm.BackToPreviewCommand.Execute(null);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
