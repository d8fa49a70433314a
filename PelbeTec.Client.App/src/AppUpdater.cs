/*
 * Checks the feed in the background, downloads any newer release and raises UpdateDownloaded on
 * the UI thread with a PendingUpdate. The handler applies it at most once, either now with a
 * restart or silently after exit. With no subscriber it is applied on exit.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Velopack;

namespace PelbeTec.Client.App;

public static class AppUpdater
{
    // 更新源：服务器上托管 Velopack 产物（RELEASES、nupkg、setup）的目录 URL
    public const string FeedUrl = "https://downloads.vendor-updates.example/exam/client";

    public sealed class PendingUpdate
    {
        private readonly UpdateManager _mgr;
        private readonly UpdateInfo _info;
        /// <summary>
        /// Set by whichever apply method runs first, so later calls return and the update is never
        /// applied twice.
        /// </summary>
        private bool _consumed;
        internal PendingUpdate(UpdateManager mgr, UpdateInfo info) { _mgr = mgr; _info = info; }
        public string Version => _info.TargetFullRelease?.Version?.ToString() ?? "";
        public void ApplyNowAndRestart()
        {
            if (_consumed) return;
            _consumed = true;
            _mgr.ApplyUpdatesAndRestart(_info);
        }
        public void ApplyOnClose()
        {
            if (_consumed) return;
            _consumed = true;
            _mgr.WaitExitThenApplyUpdates(_info, restart: false, silent: true);
        }
    }

    public static event Action<PendingUpdate>? UpdateDownloaded;

    public static async Task CheckInBackgroundAsync()
    {
        try
        {
            if (!Enabled) return;
            var mgr = new UpdateManager(FeedUrl);
            // Without a Velopack install there is nothing to update, so the check is skipped.
            if (!mgr.IsInstalled) return;
            var info = await mgr.CheckForUpdatesAsync();
            if (info is null) return;
            await mgr.DownloadUpdatesAsync(info);
            var pending = new PendingUpdate(mgr, info);
            // The handler is copied once so the null test and the posted call use the same value.
            var handler = UpdateDownloaded;
            if (handler is null) { pending.ApplyOnClose(); return; }
            Dispatcher.UIThread.Post(() => handler(pending));
        }
        catch { /* 更新失败静默，下次启动再试 */ }
    }

    private static readonly bool Enabled = true;
}
