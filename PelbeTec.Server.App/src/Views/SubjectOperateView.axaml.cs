/*
 * Code-behind for a subject's candidate list. It turns button and checkbox events into calls on
 * the SubjectOperateViewModel found in DataContext. Most handlers first find the owning Window and
 * then open modal dialogs through DialogTelemetry.ShowTracked. After a dialog closes, the handler
 * reloads the list or applies the result, but only when the dialog reports Saved, Changed or
 * Confirmed. Row selection supports Shift-click ranges: a tunnelling pointer handler records the
 * Shift state before a row checkbox handler runs, and _anchorRow remembers the last toggled row.
 * Bulk actions check SelectedCount before they open any dialog or confirmation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Shared;
using System.Linq;
using System.Threading.Tasks;

namespace PelbeTec.Server.App.Views;

public partial class SubjectOperateView : UserControl
{
    // Shift modifier state at the moment of the pointer-press that toggles a row,
    // captured from raw input (a handled checkbox Click would not give us the
    // KeyModifiers back). See OnAnyPointerPressed.
    private bool _shiftHeld;
    /// <summary>
    /// The last row whose checkbox was toggled, which is where a Shift range starts. It is kept by
    /// reference and looked up with IndexOf on each toggle, so a reordered list still finds it. A
    /// row that has left Candidates gives -1, which skips the range step.
    /// </summary>
    private CandidateRowViewModel? _anchorRow;

    public SubjectOperateView()
    {
        InitializeComponent();
        // Tunnel routing runs this on the way down to the pressed control, before the checkbox
        // handles the press. handledEventsToo keeps it firing even when the press is already
        // marked handled, so _shiftHeld is set before OnRowChecked reads it.
        AddHandler(PointerPressedEvent, OnAnyPointerPressed, RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    /// <summary>
    /// This is null whenever DataContext is missing or is another type; the handlers then return
    /// without doing anything.
    /// </summary>
    private SubjectOperateViewModel? Vm => DataContext as SubjectOperateViewModel;

    /// <summary>
    /// The report picker is built from vm.ReportKeys() and returns the chosen key. A dismissed
    /// picker or a key with no case below falls through the switch, so nothing happens.
    /// </summary>
    private async void OnReports(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        // Dialogs here need an owner Window, so the view does nothing when its top level is not a
        // Window.
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var choice = await DialogTelemetry.ShowTracked<string>(
            ActionPickerDialog.Reports(vm.ReportKeys()), owner);

        switch (choice)
        {
            case "entry-card":
                await DialogTelemetry.ShowTracked(
                    new EntryCardDialog { DataContext = vm.BuildEntryCards() }, owner);
                break;
            case "candidate-list":  // 考生名单
                await DialogTelemetry.ShowTracked(
                    new TableReportViewDialog { DataContext = vm.BuildCandidateListView() }, owner);
                break;
            case "score-sheet":  // 考试成绩表
                await DialogTelemetry.ShowTracked(
                    new TableReportViewDialog { DataContext = vm.BuildScoreSheetView() }, owner);
                break;
            // This case builds sheets for every candidate and needs no selection, unlike
            // OnAnswerSheets. It passes its own message for the case where no candidate has a
            // paper.
            case "answer-sheet":  // 答题卡(全部)
                await ShowAnswerSheetsAsync(owner, vm.BuildAllAnswerSheets(),
                    Loc.T("srv.answer_sheets_can_only_be_printed"));
                break;
            case "stats":  // 成绩统计
                await DialogTelemetry.ShowTracked(
                    new SubjectStatsDialog { DataContext = vm.BuildStatsReport() }, owner);
                break;
            case "analysis":  // 卷面分析
                await DialogTelemetry.ShowTracked(
                    new AnalysisDialog { DataContext = vm.BuildAnalysis() }, owner);
                break;
            case "student-analysis":  // 学生分析报告
                await DialogTelemetry.ShowTracked(
                    new StudentAnalysisDialog { DataContext = vm.BuildStudentAnalysis() }, owner);
                break;
            case "practical":  // 实操 / 作文导出
                await ExportPracticalAsync(owner, vm);
                break;
        }
    }

    private async void OnAnswerSheets(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        // Answer sheets for the selection need at least one checked row. With none, only the
        // status text changes and no dialog opens.
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        await ShowAnswerSheetsAsync(owner, vm.BuildAnswerSheets(),
            Loc.T("srv.answer_sheets_can_only_be_printed_2"));
    }

    /// <summary>
    /// Shared by both answer-sheet entry points. When the built view model has zero candidates, it
    /// shows a notice with the caller's emptyMessage instead of an empty sheet dialog. The result
    /// of that notice is discarded.
    /// </summary>
    private static async Task ShowAnswerSheetsAsync(
        Window owner, AnswerSheetViewModel avm, string emptyMessage)
    {
        if (avm.CandidateCount == 0)
        {
            await ConfirmDialog.AskAsync(owner, Loc.T("srv.no_papers_to_print_answer_sheets"),
                emptyMessage, "OK", false);
            return;
        }
        await DialogTelemetry.ShowTracked(new AnswerSheetDialog { DataContext = avm }, owner);
    }

    /// <summary>
    /// Only IsChecked == true selects all. Unchecked, and also the indeterminate state (null),
    /// clear the whole selection.
    /// </summary>
    private void OnHeaderCheck(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null)
        {
            return;
        }
        if (sender is CheckBox cb)
        {
            if (cb.IsChecked == true)
            {
                vm.SelectAllCommand.Execute(null);
            }
            else
            {
                vm.ClearSelectionCommand.Execute(null);
            }
        }
    }

    private void OnAnyPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // This records Shift for every press anywhere in the view, not only on checkboxes.
        // OnRowChecked reads the value and then resets it.
        _shiftHeld = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
    }

    /// <summary>
    /// row.IsSelected must already hold the toggled state when this runs, because it becomes the
    /// target value for the whole Shift range.
    /// </summary>
    private void OnRowChecked(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || sender is not CheckBox { DataContext: CandidateRowViewModel row })
        {
            return;
        }

        // Either index can be -1, when the row or the anchor is not in Candidates; a Shift range
        // needs both to be found.
        int idx = vm.Candidates.IndexOf(row);
        int anchorIdx = _anchorRow is null ? -1 : vm.Candidates.IndexOf(_anchorRow);

        // Shift+click: apply the clicked row's new state across the anchor..clicked
        // range.
        if (_shiftHeld && anchorIdx >= 0 && idx >= 0)
        {
            // Example: the anchor is at index 6 and the user Shift-clicks row 2 to selected. Then
            // lo = 2 and hi = 6, so rows 2 through 6, including the anchor, become selected. Any
            // of them that were unselected change state too.
            int lo = System.Math.Min(anchorIdx, idx);
            int hi = System.Math.Max(anchorIdx, idx);
            bool target = row.IsSelected;
            for (int i = lo; i <= hi; i++)
            {
                vm.Candidates[i].IsSelected = target;
            }
        }

        // The anchor moves on every toggle, with or without Shift, so successive Shift-clicks
        // measure their range from the last clicked row.
        _anchorRow = row;
        // The count is rebuilt after the range loop, so SelectedCount, which gates the bulk
        // handlers, includes rows changed in bulk.
        vm.RecountSelection();
        // The reset means a later toggle with no pointer press before it, such as a keyboard
        // toggle, does not act as a range click.
        _shiftHeld = false;
    }

    /// <summary>
    /// Allows one .xlsx file. A cancelled picker, or a file without a local path, makes path null
    /// or empty and ends here. The list is reloaded after the import dialog whatever its outcome,
    /// because this dialog model exposes no flag for it here.
    /// </summary>
    private static async Task ImportExcelAsync(Window owner, SubjectOperateViewModel vm)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("srv.choose_candidate_excel_file"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } },
        });
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        var dialogVm = vm.BuildImportDialog(path);
        await DialogTelemetry.ShowTracked(new ExcelImportDialog { DataContext = dialogVm }, owner);
        vm.ReloadNow();
    }

    /// <summary>
    /// A cancelled save picker gives a null file, so path is null and the export is skipped.
    /// </summary>
    private static async Task ExportPracticalAsync(Window owner, SubjectOperateViewModel vm)
    {
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("srv.export_practical_task_essay_work_zip"),
            SuggestedFileName = vm.PracticalZipName,
            DefaultExtension = "zip",
            FileTypeChoices = new[] { new FilePickerFileType("ZIP") { Patterns = new[] { "*.zip" } } },
        });
        string? path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        var (candidates, files, essays) = await vm.ExportPracticalAsync(path);
        // The export counts as successful only when at least one file or essay was written. For
        // example, candidates 3, files 0 and essays 0 shows the "no work" message, and the
        // candidate count is not shown.
        bool any = files + essays > 0;
        await ConfirmDialog.AskAsync(owner,
            any ? Loc.T("srv.practical_task_essay_export_complete") : Loc.T("srv.no_practical_task_essay_work"),
            any ? Loc.F("srv.candidates_submitted_files_essay_answers", candidates, files, essays, path)
                : Loc.T("srv.no_candidate_in_this_subject_has"),
            "OK", false);
    }

    /// <summary>
    /// The list is reloaded only when the student picker reports Changed.
    /// </summary>
    private static async Task PickFromLibraryAsync(Window owner, SubjectOperateViewModel vm)
    {
        var dialogVm = vm.BuildStudentPicker();
        var dialog = new StudentPickerDialog { DataContext = dialogVm };
        await DialogTelemetry.ShowTracked(dialog, owner);
        if (dialogVm.Changed)
        {
            vm.ReloadNow();
        }
    }

    // 添加考生 — the handler awaits the chosen branch so its dialog completes
    // before the handler returns.
    private async void OnAddCandidate(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        var choice = await DialogTelemetry.ShowTracked<string>(
            ActionPickerDialog.AddCandidate(), owner);
        // A dismissed picker (null) or an unknown key maps to Task.CompletedTask, so awaiting it
        // does nothing.
        await (choice switch
        {
            "manual" => AddCandidateManualAsync(owner, vm),
            "library" => PickFromLibraryAsync(owner, vm),
            "excel" => ImportExcelAsync(owner, vm),
            _ => Task.CompletedTask,
        });
    }

    private static async Task AddCandidateManualAsync(Window owner, SubjectOperateViewModel vm)
    {
        // A null id opens the candidate dialog in add mode.
        var dialogVm = vm.BuildCandidateDialog(null);
        await DialogTelemetry.ShowTracked(new CandidateDialog { DataContext = dialogVm }, owner);
        if (dialogVm.Saved)
        {
            vm.ReloadNow();
        }
    }

    private async void OnEditCandidate(object? sender, RoutedEventArgs e)
    {
        // The edit button lives in a row template, so the row comes from the button's DataContext
        // and not from the selection.
        if (Vm is not { } vm
            || sender is not Button { DataContext: CandidateRowViewModel row }
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        // Passing the row's Id opens the same dialog in edit mode, where null (as in adding a
        // candidate) means a new candidate.
        var dialogVm = vm.BuildCandidateDialog(row.Id);
        await DialogTelemetry.ShowTracked(new CandidateDialog { DataContext = dialogVm }, owner);
        if (dialogVm.Saved)
        {
            vm.ReloadNow();
        }
    }

    // Candidate detail window; the list is reloaded when it reports a change.
    private async void OnRowDetail(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm
            || sender is not Button { DataContext: CandidateRowViewModel row }
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        // The detail dialog is built from the row's Id.
        var dialogVm = vm.BuildCandidateDetail(row.Id);
        await DialogTelemetry.ShowTracked(new CandidateDetailDialog { DataContext = dialogVm }, owner);
        if (dialogVm.Changed)
        {
            vm.ReloadNow();
        }
    }

    /// <summary>
    /// Distribution does not depend on the checked rows and runs with no selection check.
    /// </summary>
    private async void OnDistribute(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        // Changes are applied only when the dialog is confirmed, and that call is awaited so it
        // finishes before the handler returns.
        var dialogVm = vm.BuildDistributeDialog();
        await DialogTelemetry.ShowTracked(new SubjectDistributeDialog { DataContext = dialogVm }, owner);
        if (dialogVm.Confirmed)
        {
            await vm.ApplyDistributeAsync(dialogVm);
        }
    }

    private async void OnSetPassword(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        // Like the other bulk dialogs below, this one is gated on a selection, and the mode is
        // applied only on Confirmed.
        var dialogVm = vm.BuildPasswordDialog();
        await DialogTelemetry.ShowTracked(new PasswordModeDialog { DataContext = dialogVm }, owner);
        if (dialogVm.Confirmed)
        {
            await vm.ApplyBulkPasswordModeAsync(dialogVm);
        }
    }

    private async void OnAssignRoom(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        // The same PickOneDialog serves rooms and slots. Only the dialog's SelectedTag is passed
        // on to be applied.
        var dialogVm = vm.BuildRoomPick();
        await DialogTelemetry.ShowTracked(new PickOneDialog { DataContext = dialogVm }, owner);
        if (dialogVm.Confirmed)
        {
            await vm.ApplyAssignRoomAsync(dialogVm.SelectedTag);
        }
    }

    private async void OnAssignSlot(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        var dialogVm = vm.BuildSlotPick();
        await DialogTelemetry.ShowTracked(new PickOneDialog { DataContext = dialogVm }, owner);
        if (dialogVm.Confirmed)
        {
            await vm.ApplyAssignSlotAsync(dialogVm.SelectedTag);
        }
    }

    private async void OnAssignTest(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        var dialogVm = vm.BuildAssignTestDialog();
        await DialogTelemetry.ShowTracked(new AssignTestDialog { DataContext = dialogVm }, owner);
        if (dialogVm.Confirmed)
        {
            // The IDs that were checked in the dialog are handed to the seating-based assignment.
            await vm.ApplyAssignTestsBySeatingAsync(dialogVm.CheckedIds);
        }
    }

    private async void OnAdjustTime(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        var dialogVm = vm.BuildAdjustTimeDialog();
        await DialogTelemetry.ShowTracked(new AdjustTimeDialog { DataContext = dialogVm }, owner);
        if (dialogVm.Confirmed)
        {
            // The dialog supplies the adjustment as a signed second count.
            await vm.ApplyAdjustTimeAsync(dialogVm.SignedSeconds);
        }
    }

    private async void OnBulkMessage(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        var dialogVm = vm.BuildBulkMessageDialog();
        await DialogTelemetry.ShowTracked(new BulkMessageDialog { DataContext = dialogVm }, owner);
        if (dialogVm.Confirmed)
        {
            // The message text is read from the dialog only after confirmation.
            await vm.ApplyBulkMessageAsync(dialogVm.Text);
        }
    }

    /// <summary>
    /// The confirm-then-command pattern is shared with the other bulk actions below. The
    /// confirmation title shows SelectedCount, and the command runs through Execute(null), which is
    /// not awaited.
    /// </summary>
    private async void OnBulkCollect(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        var confirmed = await ConfirmDialog.AskAsync(owner, Loc.F("srv.collect_papers_from_selected_candidates", vm.SelectedCount), Loc.T("srv.these_candidates_papers_will_be_force"), Loc.T("srv.collect_papers"), false);
        if (confirmed)
        {
            // This runs only when the user accepts the confirmation; declining leaves the
            // selection untouched.
            vm.BulkForceCollectCommand.Execute(null);
        }
    }

    private async void OnBulkReLogin(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        var confirmed = await ConfirmDialog.AskAsync(owner, Loc.F("srv.let_candidates_back_in", vm.SelectedCount), Loc.T("srv.lifts_the_suspension_and_allows_sign"), Loc.T("srv.let_back_in_2"), false);
        if (confirmed)
        {
            vm.BulkReLoginCommand.Execute(null);
        }
    }

    private async void OnBulkSuspend(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        // This confirmation passes null as the button label and true as the last argument, the
        // same pair the delete confirmation uses.
        var confirmed = await ConfirmDialog.AskAsync(owner, Loc.F("srv.suspend_selected_candidates_from_the_exa", vm.SelectedCount), Loc.T("srv.deducts_100_of_the_score_final"), null, true);
        if (confirmed)
        {
            vm.BulkSuspendCommand.Execute(null);
        }
    }

    private async void OnBulkWarn25(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        // The 25 and 50 deductions come from separate commands, each with its own confirmation
        // text.
        var confirmed = await ConfirmDialog.AskAsync(owner, Loc.F("srv.reprimand_selected_candidates", vm.SelectedCount), Loc.T("srv.deducts_25_of_the_score_candidates"), Loc.T("srv.deduct_25"), false);
        if (confirmed)
        {
            vm.BulkWarn25Command.Execute(null);
        }
    }

    private async void OnBulkWarn50(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        var confirmed = await ConfirmDialog.AskAsync(owner, Loc.F("srv.warn_selected_candidates", vm.SelectedCount), Loc.T("srv.deducts_50_of_the_score_candidates"), Loc.T("srv.deduct_50"), false);
        if (confirmed)
        {
            vm.BulkWarn50Command.Execute(null);
        }
    }

    private async void OnBulkStopNoMark(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        if (vm.SelectedCount == 0)
        {
            vm.Status = Loc.T("common.no_candidates_selected");
            return;
        }
        // This runs only after the user confirms, like the other bulk actions.
        var confirmed = await ConfirmDialog.AskAsync(owner, Loc.F("srv.stop_the_exam_for_selected_candidates", vm.SelectedCount), Loc.T("srv.locks_in_the_current_score_with"), Loc.T("srv.stop_exam"), false);
        if (confirmed)
        {
            vm.BulkStopNoMarkCommand.Execute(null);
        }
    }

    /// <summary>
    /// Deletion checks for no selection before confirming. The count shown in the confirmation is
    /// whatever SelectedCount currently holds, and DeleteSelectedCommand runs only if the user
    /// accepts.
    /// </summary>
    private async void OnDeleteSelected(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        var confirmed = await ConfirmDialog.AskAsync(owner, Loc.F("srv.delete_selected_candidates", vm.SelectedCount), Loc.T("srv.the_selected_candidates_will_be_removed"), null, true);
        if (confirmed)
        {
            vm.DeleteSelectedCommand.Execute(null);
        }
    }
}
