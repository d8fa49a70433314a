using System;
using Avalonia.Controls;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Views;

/// <summary>Main window of the exam server; hosts the current view.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
    }

    // ---- Confirm-on-close ------------------------------------------------------------

    // True only after the user confirmed and the shutdown ran.
    // Lets the second Close() pass through without re-prompting. Without this the
    // confirm-then-Close() flow would loop forever.
    private bool _confirmedClose;

    /// <summary>
    /// Intercept the main-window close.
    /// Cancel before the shell is driven down, ask the teacher, then close for real.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_confirmedClose)
            return; // second pass, after the shutdown has run (see below).

        // Without this view-model the close goes ahead with no prompt and no update applied.
        if (DataContext is not MainWindowViewModel vm)
            return;

        // The tiered verdict comes from the view-model (AssessClose).
        var assessment = vm.AssessClose();
        if (assessment.Tier == CloseTier.Clean)
        {
            // Nothing at risk: skip the prompt and shut down normally, but still apply
            // a downloaded update.
            vm.PendingUpdate?.ApplyOnClose();
            return; // not cancelled; the close proceeds without prompting.
        }

        // This must be set before the first await. The handler returns to the window at that
        // await, and the window reads Cancel at that moment, so setting it later would not stop
        // the close.
        e.Cancel = true;

        // Tier the prompt by what the close actually disturbs.
        bool proceed;
        if (assessment.Tier == CloseTier.ActiveTesting)
        {
            // Candidates are taking the exam right now.
            proceed = await ConfirmDialog.AskAsync(
                this,
                Loc.T("srv.candidates_are_taking_the_exam"),
                Loc.F("srv.candidates_are_currently_taking_the_exam", assessment.TestingCandidates, assessment.TestingSubjects),
                confirmText: Loc.T("srv.close_anyway"),
                danger: true);
        }
        else
        {
            // Exam open but nobody is taking it yet.
            proceed = await ConfirmDialog.AskAsync(
                this,
                Loc.T("srv.close_the_server"),
                Loc.T("srv.the_exam_is_open_closing_will"),
                confirmText: Loc.T("srv.close_server"),
                danger: true);
        }
        // Cancel stays true here, so no shutdown runs.
        if (!proceed)
            return; // user said no; stay open.

        // Shutdown progress dialog, with a subtitle naming how many machines are being
        // disconnected.
        var disconnectSub = assessment.OnlineClients > 0
            ? Loc.F("srv.disconnecting_connected_machines_and_sav", assessment.OnlineClients)
            : Loc.T("srv.stopping_the_server_and_saving_data_2");
        // The window stays open during the shutdown because the close was cancelled, so it can
        // still own the progress dialog.
        await ShutdownProgressDialog.RunAsync(
            this,
            title: Loc.T("srv.closing_the_exam_server"),
            message: disconnectSub,
            work: vm.ShutdownAsync);

        // Apply a pending update, then let our own Close pass through.
        vm.PendingUpdate?.ApplyOnClose();
        // Set the flag before Close(), because Close() raises Closing again and that second pass
        // must return at the flag check.
        _confirmedClose = true;
        Close();
    }
}
