using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Shared;
using PelbeTec.Server.App.Printing;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

/// <summary>배포 서버 외부 셸(상단 바 + 좌측 메뉴 + 본문).</summary>
public partial class ExamShellView : UserControl
{
    public ExamShellView()
    {
        InitializeComponent();
    }

    private ExamShellViewModel? Vm => DataContext as ExamShellViewModel;

    /// <summary>셸 표시 직후(로드 끝난 뒤) 아직 못 뽑은 답안지가 남아 있으면 묻는다 — 지난 번에 쌓인 건이
    /// 여전히 대기 중일 수 있어 네/아니오로 묻고, 프린터가 없거나 라이선스가 막으면 알리기만 한다.
    /// 대기 건이 없거나 셸이 창에 붙지 않은 상태(창이 뜨기 전)면 아무 일도 하지 않는다.</summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Continue only with a view model and at least one earlier pending sheet.
        if (Vm is not { AutoPrint: { PreviousPending: { Count: > 0 } } printer }) return;
        var win = TopLevel.GetTopLevel(this) as Window;
        // The dialogs need an owner window. Before the shell is attached, return without printing
        // or dismissing anything.
        if (win == null) return;

        var count = printer.PreviousPending.Count;
        // A missing printer is checked before the license, so if both are lacking only the printer
        // message appears.
        var problem = AutoPrintSettings.Current.PrinterName == null ? Loc.T("srv.no_printer_selected_click_the_auto")
                    : !LicenseGate.CanExportReport ? Loc.T("srv.the_current_license_plan_does_not_3") : null;
        // When a problem is shown, the user is only told about it. The earlier pending sheets are
        // neither printed nor dismissed.
        if (problem != null)
        {
            await ConfirmDialog.NotifyAsync(win, Loc.T("srv.answer_sheets_still_waiting_to_print"),
                Loc.F("srv.the_last_time_this_exam_was", count, problem));
        }
        else if (await ConfirmDialog.AskAsync(win, Loc.T("srv.answer_sheets_still_waiting_to_print"),
            Loc.F("srv.the_last_time_this_exam_was_2", count), Loc.T("srv.print_now")))
        {
            printer.PrintPreviousPending();
        }
        else
        {
            // Answering no dismisses the earlier pending sheets instead of leaving them waiting.
            printer.DismissPreviousPending();
        }
    }

    /// <summary>버튼 플라이아웃이 열릴 때 인쇄 상태·프린터 목록을 새로 구성(ViewModel이 처리).</summary>
    private void OnAutoPrintPanelOpening(object? sender, System.EventArgs e) => Vm?.OpenAutoPrintPanel();

    /// <summary>현재 기기에 잡힌 프린터로 체크박스·드롭다운을 다시 구성한다.</summary>
    private async void OnAutoPrintRefreshPrinters(object? sender, RoutedEventArgs e)
    {
        var cfg = Vm?.AutoPrintConfig;
        if (cfg != null) await cfg.RefreshPrintersAsync();
    }

    /// <summary>자동 출력 설정(인쇄 켜기·프린터)을 저장한다 — 앱 전체 설정이라 모든 시험공간에 적용된다.</summary>
    private async void OnAutoPrintSave(object? sender, RoutedEventArgs e)
    {
        var cfg = Vm?.AutoPrintConfig;
        if (cfg == null || TopLevel.GetTopLevel(this) is not Window win) return;
        await cfg.SaveAsync(win);
    }

    /// <summary>실패해 쌓인 답안지를 모두 버린다 — 네/아니오.</summary>
    private async void OnAutoPrintDiscardFailed(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || TopLevel.GetTopLevel(this) is not Window win) return;
        int n = vm.AutoPrint.FailedCount;
        // With no failed sheets there is nothing to discard, so no confirmation is shown.
        if (n == 0) return;
        if (await ConfirmDialog.AskAsync(win, Loc.T("srv.discard_failed_sheets"),
            Loc.F("srv.discard_answer_sheets_that_failed_to", n),
            Loc.T("srv.discard_sheets"), danger: true))
            vm.AutoPrint.DiscardFailed();
    }
}
