/*
 * Shows the quiz result review as HTML in an embedded web control, rebuilding the page when the
 * bound view model reports changes to review questions, question font size or result detail. The
 * view subscribes to the view model each time its data context changes.
 */
using System;
using Avalonia.Controls;

using PelbeTec.Client.App.ViewModels;

namespace PelbeTec.Client.App.Views;

public partial class ResultView : UserControl
{
    private MainWindowViewModel? _vm;

    public ResultView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous view model first, so a replaced DataContext stops triggering
        // renders here.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmChanged;
        }
        _vm = DataContext as MainWindowViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmChanged;
        }
        RenderReview();
    }

    private void OnVmChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainWindowViewModel.HasReviewQuestions)
            or nameof(MainWindowViewModel.QuestionFontSize) or nameof(MainWindowViewModel.ResultDetail))
        {
            RenderReview();
        }
    }

    private void RenderReview()
    {
        // With no view model or no score, a blank page in the background colour is shown instead.
        if (_vm is null || !_vm.HasScore)
        {
            ReviewWeb.NavigateToString("<!DOCTYPE html><html><body style=\"background:#F4F6FA;margin:0\"></body></html>");
            return;
        }
        var html = ResultHtmlBuilder.BuildResultPage(_vm, _vm.QuestionFontSize, _vm.WebBaseUrl);
        // If WebBaseUrl is not an absolute URI, the page loads with no base URI.
        Uri? baseUri = Uri.TryCreate(_vm.WebBaseUrl, UriKind.Absolute, out var u) ? u : null;
        ReviewWeb.NavigateToString(html, baseUri);
    }
}
