/*
 * Code-behind for the candidate detail window. When the window loads, it renders the candidate's
 * paper HTML in the embedded web view and starts loading the timeline. JSON messages from that
 * page can open a practical question's folder. The reset, offline-import and retake buttons each
 * confirm with the user through the owning window, run the view-model operation, and then report
 * its status or result. Every handler except close returns silently unless DataContext is the
 * candidate detail view model.
 */
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Server.Core;
using PelbeTec.Shared;
using System;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace PelbeTec.Server.App.Views;

public partial class CandidateDetailDialog : Window
{

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (DataContext is not CandidateDetailDialogViewModel vm) return;

        if (vm.HasPaper)
        {
            // An empty BaseUri becomes a null base, because constructing a Uri from an empty
            // string throws.
            var baseUri = string.IsNullOrEmpty(vm.BaseUri) ? null : new Uri(vm.BaseUri);
            Web.NavigateToString(vm.DocumentHtml, baseUri);
        }

        // The timeline load is not awaited, so the window finishes loading without waiting for it.
        _ = vm.LoadTimelineAsync();
    }

    /// <summary>
    /// Nút bên phần câu hỏi thực hành: app chỉ nhận thông báo và tự mở thư mục.
    /// </summary>
    private void OnWebMessage(object? sender, PelbeTec.Hosting.WebHostMessageEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Body) || DataContext is not CandidateDetailDialogViewModel vm) return;
        try
        {
            using var doc = JsonDocument.Parse(e.Body);
            var root = doc.RootElement;
            // Only a body shaped like {"action":"openFolder","qid":3} acts, opening question 3's
            // folder. Other actions or a non-integer qid are dropped, and a non-string action or
            // malformed JSON throws into the catch below.
            if (root.TryGetProperty("action", out var a) && a.GetString() == "openFolder" &&
                root.TryGetProperty("qid", out var q) && q.TryGetInt32(out var qid))
                Avalonia.Threading.Dispatcher.UIThread.Post(() => vm.OpenPracticalFolder(qid));
        }
        catch { /* ignore - message not from our panel */ }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async void OnReset(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CandidateDetailDialogViewModel vm) return;
        // The confirmation dialogs need an owner window; without one, the action is abandoned with
        // no feedback.
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null) return;

        string title;
        string message;
        string buttonText;
        // Suspension is checked before the finished state. The three branches change only the
        // wording, and each runs the same ResetCommand.
        if (vm.IsSuspended)
        {
            title = Loc.T("srv.lift_the_candidate_s_suspension");
            message = Loc.T("srv.the_candidate_can_sign_in_and");
            buttonText = Loc.T("srv.lift_suspension_2");
        }
        else if (!vm.IsFinished)
        {
            // Đưa về đăng nhập lại
            title = Loc.T("srv.let_the_candidate_re_enter");
            message = Loc.T("srv.reset_the_sign_in_session_so");
            buttonText = Loc.T("srv.let_re_enter");
        }
        else
        {
            // Đã nộp, mở cho làm tiếp
            title = Loc.T("srv.let_the_candidate_continue");
            message = Loc.T("srv.reopen_the_submitted_session_the_candida");
            buttonText = Loc.T("srv.let_continue_2");
        }

        if (!await ConfirmDialog.AskAsync(owner, title, message, buttonText))
            return;

        vm.ResetCommand.Execute(null);
        // The notice shows whatever ActionStatus the reset left on the view model.
        await ConfirmDialog.NotifyAsync(owner, Loc.T("srv.finished"), vm.ActionStatus);
    }

    private async void OnImportOffline(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CandidateDetailDialogViewModel vm) return;
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null) return;

        var files = await owner.StorageProvider.OpenFilePickerAsync(new()
        {
            Title = Loc.T("srv.select_offline_submission_file_stsub"),
            AllowMultiple = false,
            FileTypeFilter = [new(Loc.T("common.pelbetec_submission_file")) { Patterns = ["*.stsub"] }]
        });
        // A cancelled picker yields no files, and a file with no local path yields null; either
        // ends the import.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;

        var result = await vm.ImportOfflineSubmissionAsync(path);
        // AskAsync is used only as a message box here, with a single OK button and its answer
        // ignored. On success, the text gives the candidate number, name, answered count,
        // converted score over scale, and raw score over maximum.
        await ConfirmDialog.AskAsync(
            owner,
            result.Ok ? Loc.T("srv.offline_submission_imported_successfully")
                      : Loc.T("srv.could_not_import_the_submission"),
            result.Ok ? Loc.F("srv.questions_score_raw", result.Sbd, result.Name, result.Answered,
                                            result.Converted, result.Scale, result.Raw, result.RawMax)
                      : result.Message,
            "OK", danger: !result.Ok);
    }

    private async void OnRetake(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CandidateDetailDialogViewModel vm) return;
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null) return;

        if (!await ConfirmDialog.AskAsync(
            owner,
            Loc.T("srv.delete_answers_and_let_the_candidate"),
            Loc.T("srv.all_of_the_candidate_s_answers"),
            Loc.T("srv.delete_retake"),
            danger: true))
        {
            return;
        }

        // The retake is awaited so ActionStatus reflects its outcome before the notice is shown.
        await vm.RetakeCommand.ExecuteAsync(null);
        await ConfirmDialog.NotifyAsync(owner, Loc.T("srv.finished"), vm.ActionStatus);
    }
}
