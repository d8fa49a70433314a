/*
 * Shows the current page of exam questions in an embedded web host and connects it to
 * MainWindowViewModel. When the DataContext changes, the view moves its subscriptions to the new
 * view model and renders. It rebuilds the page HTML only when the question list or font size
 * changes. IME mode, scrolling and scratch drawing are pushed into the page by invoking script.
 * JSON messages from the page are parsed here and posted to the view model on the UI thread.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelbeTec.Client.App.ViewModels;
using PelbeTec.Hosting;
using PelbeTec.Paper;
using PelbeTec.Shared;

namespace PelbeTec.Client.App.Views;

/// <summary>
/// Màn thi MỘT đề: câu hỏi host trong <see cref="Hosting.WebHost"/> — MathJax render sẵn.
/// Chỉ re-render khi trang câu hoặc cỡ chữ đổi.
/// </summary>
public partial class ExamView : UserControl
{
    MainWindowViewModel? _vm;
    /// <summary>
    /// Holds one question id at a time; a second reloaded request before navigation finishes
    /// replaces the first.
    /// </summary>
    int? _pendingScrollQid;   // trang được nạp lại → cuộn sau khi điều hướng xong

    public ExamView() {
        InitializeComponent();
        QuestionWeb.WebMessageReceived += OnWebMessage;
        QuestionWeb.NavigationCompleted += (_, _) => OnNavigationCompleted();
    }

    protected override void OnDataContextChanged(EventArgs e) {
        base.OnDataContextChanged(e);
        // Detaching from the previous view model stops it from still calling into this view after
        // the DataContext moves on.
        if (_vm != null) {
            _vm.PropertyChanged -= OnVmChanged;
            _vm.ScrollToQuestionRequested -= OnScrollToQuestion;
        }
        _vm = DataContext as MainWindowViewModel;
        if (_vm != null) {
            _vm.PropertyChanged += OnVmChanged;
            _vm.ScrollToQuestionRequested += OnScrollToQuestion;
        }
        // Also runs when the new DataContext is not a MainWindowViewModel, which leaves _vm null
        // and shows a blank page.
        Render();
    }

    void OnScrollToQuestion(int qid, bool reloaded) {
        // A reload means new HTML is still loading, so a script call now would reach the old or
        // unloaded document; OnNavigationCompleted runs it later.
        if (reloaded) _pendingScrollQid = qid;   // queue sau navigation
        else          ScrollTo(qid);
    }

    void OnNavigationCompleted() {
        if (_pendingScrollQid is { } qid) {
            // Cleared before scrolling so a later navigation does not scroll again.
            _pendingScrollQid = null;
            ScrollTo(qid);
        }
    }

    void ScrollTo(int qid) {
        // The && guard makes the call do nothing if the page lacks the function, and script errors
        // are swallowed.
        try { QuestionWeb.InvokeScript($"window.__scrollToQ&&window.__scrollToQ({qid})"); } catch { }
    }

    void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // Any other property change is ignored, so frequent updates do not reload the page.
        if (e.PropertyName == "CurrentPageQuestions" || e.PropertyName == "QuestionFontSize")
            Render();
        else if (e.PropertyName == "ImeMode")
            ApplyImeMode();
    }

    void ApplyImeMode() {
        if (_vm == null) return;
        // The ImeMode value is written straight into the script text.
        try { QuestionWeb.InvokeScript($"window.VietnameseIME&&window.VietnameseIME.setMode({_vm.ImeMode})"); } catch { }
    }

    /// <summary>Host HTML với đủ câu của trang + MathJax; chỉ chạy khi trang/cỡ chữ đổi (không từng nhịp tick).</summary>
    void Render() {
        var qs = _vm?.CurrentPageQuestions;
        // A null or empty page shows a blank white document instead of leaving the previous
        // questions visible.
        if (qs == null || qs.Count == 0) {
            QuestionWeb.NavigateToString("<!DOCTYPE html><html><body style=\"background:#fff;margin:0\"></body></html>", null);
            return;
        }
        var html = QuestionHtmlBuilder.BuildMany(qs, _vm!.QuestionFontSize, _vm.WebBaseUrl, groupFrame: true, _vm.ImeMode, _vm.CurrentPageGr);
        // A relative or unparsable WebBaseUrl gives a null base URI.
        var baseUri = Uri.TryCreate(_vm.WebBaseUrl, UriKind.Absolute, out var u) ? u : null;
        QuestionWeb.NavigateToString(html, baseUri);
    }

    CalculatorWindow? _calc;
    void OnOpenCalculator(object sender, RoutedEventArgs e) {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // Keeps a single calculator; the Closed handler clears the field so the next click opens a
        // new one.
        if (_calc != null) { _calc.Activate(); return; }
        _calc = new CalculatorWindow();
        _calc.Closed += (_, _) => _calc = null;
        _calc.Show(owner);
    }

    /// <summary>Bật chế độ vẽ nháp trực tiếp trên trang.</summary>
    void OnOpenScratch(object sender, RoutedEventArgs e) {
        try { QuestionWeb.InvokeScript("window.__setDraw&&window.__setDraw(true)"); } catch { }
    }

    /// <summary>Lưu bài làm offline ra file .stsub qua hộp thoại lưu. Nội dung đã tạo sẵn.</summary>
    async void OnExportSubmission(object sender, RoutedEventArgs e) {
        if (_vm == null || TopLevel.GetTopLevel(this) is not { } top) return;
        var built = _vm.BuildOfflineSubmission();
        // No built submission is reported to the view model as an unsaved export.
        if (built is not (var fileName, var bytes)) { _vm.OnOfflineExportSaved(null); return; }
                var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions {
            Title = Loc.T("cli.save_submission_file"),
            SuggestedFileName = fileName,
            DefaultExtension = ".stsub".TrimStart('.'),
            FileTypeChoices = new[] { new FilePickerFileType(Loc.T("common.pelbetec_submission_file")) { Patterns = new[] { "*.stsub" } } }
        });
        var path = file?.TryGetLocalPath();
        // A cancelled dialog or a location with no local path counts as not saved.
        if (string.IsNullOrEmpty(path)) { _vm.OnOfflineExportSaved(null); return; }
        try { await System.IO.File.WriteAllBytesAsync(path, bytes); _vm.OnOfflineExportSaved(path); }
        catch (Exception) { _vm.OnOfflineExportSaved(null); }
    }

    /// <summary>
    /// Checks keys in order f, openFolder, rec, v, and only the first one found is handled.
    /// Messages without q are dropped, and a q that is not a number throws into the catch below.
    /// </summary>
    void OnWebMessage(object? sender, WebHostMessageEventArgs e) {
        if (string.IsNullOrEmpty(e.Body)) return;
        try {
            using var doc = JsonDocument.Parse(e.Body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("q", out var qEl)) return;
            var qid = qEl.GetInt32();
            if (root.TryGetProperty("f", out var fEl)) {   // cờ nghi ngờ
                // Only JSON true or the string "true" sets the flag; any other value clears it.
                var on = fEl.ValueKind == JsonValueKind.True || (fEl.ValueKind == JsonValueKind.String && fEl.GetString() == "true");
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _vm?.SetFlag(qid, on));
                return;
            }
            if (root.TryGetProperty("openFolder", out _)) { Avalonia.Threading.Dispatcher.UIThread.Post(() => _vm?.OpenPracticalFolder(qid)); return; }
            if (root.TryGetProperty("rec", out var recEl) && recEl.ValueKind == JsonValueKind.String) {
                var act = recEl.GetString();
                Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                    if (act == "start") _vm?.StartRecording(qid);
                    else if (act == "stop") _ = _vm?.StopRecordingAsync(qid);
                    else if (act == "play") _vm?.PlayRecording(qid);
                });
                return;
            }
            if (!root.TryGetProperty("v", out var vEl)) return;
            // Non-string values pass their raw JSON text, so 3 becomes "3".
            var value = vEl.ValueKind == JsonValueKind.String ? vEl.GetString() : vEl.ToString();
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _vm?.ApplyWebAnswer(qid, value));
        } catch { /* body không phải JSON mong muốn — bỏ qua */ }
    }
}
