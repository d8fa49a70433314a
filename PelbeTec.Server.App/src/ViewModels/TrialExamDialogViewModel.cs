/*
 * Starts a local preview host over the app's wwwroot folder and renders the given questions into
 * one HTML document whose asset URLs use that host's base address. Render numbers questions
 * consecutively and runs again whenever FontSize changes. Dispose disposes the host, so the window
 * owning this view model should dispose it when it closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Paper;
using PelbeTec.Server.Core.Preview;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>"预览考卷" window: renders the test's questions plus per-group HTML, served through PaperPreviewHost from the shared wwwroot.</summary>
public sealed partial class TrialExamDialogViewModel : ObservableObject, IDisposable
{
    private readonly PaperPreviewHost _host;
    private readonly IReadOnlyList<QuestionDto> _questions;
    private readonly IReadOnlyDictionary<int, string> _groupHtml;

    public string TestName { get; }
    [ObservableProperty] private double _fontSize = 16;
    [ObservableProperty] private string _documentHtml = "";
    public string BaseUrl => _host.BaseUrl;
    public string Summary => Loc.F("srv.questions_4", _questions.Count);

    public TrialExamDialogViewModel(string testName, IReadOnlyList<QuestionDto> questions, IReadOnlyDictionary<int, string> groupHtml, string assetRootDir)
    {
        TestName = testName;
        _questions = questions;
        _groupHtml = groupHtml;
        _host = new PaperPreviewHost(WebRoot) { AssetRootDir = assetRootDir };
        _host.Start();
        Render();
    }

    private static string WebRoot => Path.Combine(System.AppContext.BaseDirectory, "wwwroot");

    private void Render()
    {
        var models = new List<QuestionViewModel>(_questions.Count);
        int no = 1;
        foreach (var q in _questions)
        {
            var m = QuestionViewModel.Create(no, q);
            // Numbering advances by leaf count, not by one. For example, a question with 3 leaves
            // numbered from 1 makes the next question start at 4.
            no += m.LeafCount;
            models.Add(m);
        }
        DocumentHtml = QuestionHtmlBuilder.BuildMany(models, FontSize, BaseUrl, print: true, baseFontSize: 0, groupHtml: _groupHtml);
    }

    partial void OnFontSizeChanged(double value) => Render();

    public void Dispose() => _host.Dispose();
}
