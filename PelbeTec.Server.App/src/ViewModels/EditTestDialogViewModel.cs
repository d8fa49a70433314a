/*
 * Edits one test in memory. The constructor loads the test model and renders a preview, and
 * UpdatePart and BackToPreview change the model and re-render. Nothing reaches the server until
 * Save writes the whole model and renames the test if its name changed. The editor pane is a small
 * contenteditable page whose __flush function posts its HTML; ApplyEditorPayload stores it so
 * BackToPreview can append it as a new essay question. PartEditDialogViewModel holds one
 * question's HTML and score while its editor is open, and Confirm marks it accepted.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>A question's content and score, as the part editor shows it.</summary>
public sealed record TestPart(string Html, double Score);

/// <summary>
/// Edits a test of the subject: the preview numbers its questions and posts
/// <c>{"action":"editpart","n":N}</c> when one is clicked; the editor writes a new essay question.
/// Saving writes the whole test back.
/// </summary>
public sealed partial class EditTestDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _testId;
    /// <summary>
    /// Null when the server returns no model. Every edit method then does nothing, and Save reports
    /// the test name in LastErrors.
    /// </summary>
    private readonly ImportTest? _test;
    /// <summary>
    /// The name at open time; Save renames only when the trimmed box text differs from it.
    /// </summary>
    private readonly string _name;
    private string _editorContent = "";

    /// <summary>The name box; Save renames the test when it was changed.</summary>
    public string TestName { get; set; }
    public string EditorTitle => TestName;
    public string BaseUri => _state.Server.ExamBaseUri;
    public int Port => _state.Server.Port;
    public bool HasWarning { get; }
    public string WarningText { get; }
    public bool Saved { get; private set; }
    public IReadOnlyList<string> LastErrors { get; private set; } = [];

    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowPreview))] private bool _showEditor;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _previewHtml = "";
    [ObservableProperty] private string _editorHtml = "";
    public bool ShowPreview => !ShowEditor;

    public EditTestDialogViewModel(AppState state, int testId, string name, int variantCount)
    {
        _state = state; _testId = testId; _name = TestName = name;
        _test = state.Server.TestModel(testId);
        // Any variant count above zero turns on the warning, with the count in its text.
        HasWarning = variantCount > 0;
        WarningText = HasWarning ? Loc.F("srv.test_versions", variantCount) : "";
        Rebuild();
    }

    /// <summary>
    /// Renders the whole test again after each change; the preview is empty when there is no model.
    /// </summary>
    private void Rebuild() => PreviewHtml = _test is null ? "" : _state.Server.BuildEditPreviewHtml(_test, true, true, 0);

    /// <summary>
    /// Ordinals are 1-based as numbered in the preview: ordinal 1 is Questions[0]. Out-of-range
    /// ordinals give null.
    /// </summary>
    public TestPart? PartAt(int ordinal) =>
        _test is { } t && ordinal >= 1 && ordinal <= t.Questions.Count
            ? new TestPart(t.Questions[ordinal - 1].HtmlContent ?? "", t.Questions[ordinal - 1].Score) : null;

    public void UpdatePart(int ordinal, string html, double score)
    {
        // Out-of-range ordinals and a missing model are ignored, with no error.
        if (_test is null || ordinal < 1 || ordinal > _test.Questions.Count) return;
        var q = _test.Questions[ordinal - 1];
        q.HtmlContent = html;
        // Stored as float, so a double such as 0.1 is narrowed.
        q.Score = (float)score;
        Rebuild();
    }

    /// <summary>Other preview messages carry nothing this dialog acts on.</summary>
    public void ApplyPreviewAction(string json) { }

    /// <summary>The editor page posts <c>{"html":"…"}</c> when flushed.</summary>
    public void ApplyEditorPayload(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // JSON without "html" leaves the earlier content, and malformed JSON is ignored.
            if (doc.RootElement.TryGetProperty("html", out var h)) _editorContent = h.GetString() ?? "";
        }
        catch (JsonException) { }
    }

    [RelayCommand]
    private void AddQuestion()
    {
        // Cleared so content flushed in an earlier editor session is not appended again.
        _editorContent = "";
        // The script only defines __flush, which passes the div's innerHTML to window.__post;
        // __post is not defined in this markup.
        EditorHtml = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>body{font-family:sans-serif;margin:16px}"
            + "#ed{min-height:300px;border:1px solid #ccc;border-radius:6px;padding:10px;outline:none}</style></head>"
            + "<body><div id=\"ed\" contenteditable=\"true\"></div><script>"
            + "window.__flush=function(){window.__post({html:document.getElementById('ed').innerHTML});};"
            + "</script></body></html>";
        ShowEditor = true;
    }

    [RelayCommand]
    private void BackToPreview()
    {
        // Appends only while the editor is shown and the content is not blank. Leaving the editor
        // with blank content adds nothing.
        if (_test != null && ShowEditor && !string.IsNullOrWhiteSpace(_editorContent))
        {
            // The new question is an essay worth 1 point, with empty code, group and note.
            _test.Questions.Add(new ImportQuestion
            {
                QuestionType = (sbyte)QuestionType.Essay, HtmlContent = _editorContent, Score = 1,
                Code = "", QuestionGroup = "", Note = "",
            });
            _editorContent = "";
            Rebuild();
        }
        ShowEditor = false;
    }

    [RelayCommand]
    private async Task Save()
    {
        if (_test is null) { LastErrors = [TestName]; return; }
        IsBusy = true;
        try
        {
            await _state.Server.SaveTestContentAsync(_testId, _test);
            // The rename runs only after the content save succeeds, and a blank name is ignored.
            if (TestName.Trim() is { Length: > 0 } newName && newName != _name) await _state.Server.RenameTestAsync(_testId, newName);
            Saved = true;
        }
        catch (Exception ex) { LastErrors = [ex.Message]; StatusText = ex.Message; }
        finally { IsBusy = false; }
    }
}

/// <summary>One question of a test in its own editor: content HTML and score.</summary>
public sealed partial class PartEditDialogViewModel : ObservableObject
{
    public int Ordinal { get; }
    public int Port { get; }
    public string BaseUri { get; }
    [ObservableProperty] private string _html;
    [ObservableProperty] private double _score;
    public bool Saved { get; private set; }

    /// <summary>
    /// Html and Score are set through their fields, so no change events fire during construction.
    /// </summary>
    public PartEditDialogViewModel(int ordinal, string html, double score, int port, string baseUri)
    {
        Ordinal = ordinal; _html = html; _score = score; Port = port; BaseUri = baseUri;
    }

    public void Confirm() => Saved = true;
}
