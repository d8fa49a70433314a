using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using PelbeTec.Server.App.Views;
using PelbeTec.Shared;
using PelbeTec.Server.Core;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App;

public class App : Avalonia.Application
{
    private Window? _main;
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // UI 스레드에서 처리되지 않은 예외: 침묵 무시 대신 *진단 로그 + 사용자 알림*.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                // Mark the exception handled first, so the process stays alive even on the early
                // return below.
                e.Handled = true;                                              // 프로세스 보호
                if (PelbeTec.Paper.WebViewNoise.IsWebView2InitAborted(e.Exception)) return; // 무해한 시작 소음
                Program.LogCrash("UI", e.Exception); // 진단 로그
                // Fire-and-forget keeps the dispatcher free; ShowErrorAsync catches its own
                // failures, so nothing rethrows here.
                _ = ShowErrorAsync(e.Exception);     // 사용자 알림 (응답 없는 창 방지)
                return;
            };

            var root = new MainWindowViewModel();
            _main = new MainWindow { DataContext = root };
            desktop.MainWindow = _main;
            root.AskEmail = (user, save) => EmailRequiredDialog.AskAsync(_main!, user, save);

            // The flag must match "--demo" exactly, case included.
            if (desktop.Args != null && System.Linq.Enumerable.Contains(desktop.Args, "--demo"))
                root.OpenDemo();

            // 백그라운드 패키지 다운로드 완료 → 알림 (강제 종료 없음).
            AppUpdater.UpdateDownloaded += p => Dispatcher.UIThread.Post(() => _ = OnUpdateDownloadedAsync(root, p));
            // Not awaited; a download finishing later is reported through UpdateDownloaded.
            AppUpdater.CheckInBackgroundAsync();

            // 리더 플랜(라이선스) 재검증. fail-open 비차단.
            _ = RevalidateLicenseAsync(root);
        }

        // WebView2 사전 워밍: 런타임 init 을 창이 그려진 *직후* 백그라운드에서 선행 → 첫 시험지 렌더 즉시.
        Dispatcher.UIThread.Post(PelbeTec.Hosting.WebHost.PreWarm, DispatcherPriority.Background);

        base.OnFrameworkInitializationCompleted();
    }

    private async Task RevalidateLicenseAsync(MainWindowViewModel root)
    {
        try
        {
            var r = await new ActivationClient().RevalidateAsync();
            // Failures and every other outcome end silently, so licence checks never block
            // startup.
            if (r.Outcome != RevalidateOutcome.PolicyRevoked) return; // 그 외 결과는 알림 없음

            // The dashboard refresh and the dialog touch UI objects, so they run on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (root.Current is AppShellViewModel shell && shell.CurrentPage is AppDashboardViewModel dash) dash.RefreshLicense();
                if (_main != null)
                    await ConfirmDialog.NotifyAsync(_main, Loc.T("srv.the_license_is_no_longer_valid"),
                        Loc.F("srv.the_plan_has_been_removed_from", r.Reason, r.PreviousPlan));
            });
        }
        catch (Exception ex) { Program.LogCrash("license-revalidate", ex); }
    }

    private async Task OnUpdateDownloadedAsync(MainWindowViewModel vm, AppUpdater.PendingUpdate pending)
    {
        // Set before the owner check so the in-app update card appears even when no dialog can be
        // shown.
        vm.PendingUpdate = pending; // 앱 안 '업데이트' 문구 → 진행 카드 표시
        var owner = _main;
        if (owner is null) return;
        try
        {
            // The same assessment that drives the safe-close behaviour decides here whether an
            // exam is live.
            var close = vm.AssessClose(); // 단일 판단 — 데이터 안전 행동과 동일 기준
            // ① 실 시험 중: 시험 흐름을 끊지 않음 (예약 종료·강제 종료 없음).
            //    새 버전이 다운로드되었다는 알림만 표시한다.
            if (close.Tier == CloseTier.ActiveTesting)
            {
                await ConfirmDialog.AskAsync(owner,
                    Loc.T("common.a_new_update_is_available"),
                    Loc.F("srv.version_has_been_downloaded_candidates_a", pending.Version, close.TestingCandidates),
                    Loc.T("srv.got_it"), danger: false);
                return;
            }
            // ② 그 외(예정·마감·대기): 즉시 업데이트를 허용.
            var go = await ConfirmDialog.AskAsync(owner,
                Loc.T("common.a_new_update_is_available"),
                Loc.F("srv.version_has_been_downloaded_update_now", pending.Version),
                Loc.T("srv.update_and_restart_now"), danger: false);
            if (!go) return; // 현재 버전 유지
            // The server must finish stopping and saving data before the update is applied, or
            // unsaved exam data could be lost at restart.
            await ShutdownProgressDialog.RunAsync(owner, Loc.T("srv.updating"), Loc.T("srv.stopping_the_server_and_saving_data"), vm.ShutdownAsync);
            pending.ApplyNowAndRestart(); // 서버 종료 후 새 버전 적용 및 재시작
        }
        catch { /* 알림 실패는 무시 */ }
    }

    /// 제품 프로세스의 침묵 실패 방지: 사용자 알림.
    private async Task ShowErrorAsync(Exception ex)
    {
        try
        {
            var ok = new Button { Content = Loc.T("common.close"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, MinWidth = 90 };
            var dlg = new Window
            {
                Title = Loc.T("srv.an_error_occurred"),
                Width = 480, SizeToContent = SizeToContent.Height, CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Avalonia.Thickness(20), Spacing = 14,
                    Children =
                    {
                        new TextBlock { Text = Loc.T("srv.the_operation_did_not_complete_because"), FontWeight = Avalonia.Media.FontWeight.SemiBold },
                        new TextBlock { Text = ex.Message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 440 },
                        ok,
                    },
                },
            };
            ok.Click += (_, _) => dlg.Close();
            // Modal only over a visible main window; otherwise a free-standing window, so the
            // message still appears.
            if (_main is { IsVisible: true } p) await dlg.ShowDialog(p);
            else dlg.Show();
        }
        catch { /* 알림 실패해도 견딤 */ }
    }
}
