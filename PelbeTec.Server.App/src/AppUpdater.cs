using System.Threading.Tasks;
using Avalonia.Threading;
using PelbeTec.Telemetry;
using Velopack;

namespace PelbeTec.Server.App;

/// <summary>
/// Auto-update Hub desktop qua Velopack: tải nền khi startup, đợi user bấm "Cài & khởi động lại".
/// </summary>
public static class AppUpdater
{
    private static readonly bool Enabled = true;

    public const string FeedUrl = "https://downloads.example/exam/server";

    /// <summary>Bắn lên UI thread khi có bản mới đã tải xong (app đang chạy).</summary>
    public static event System.Action<PendingUpdate>? UpdateDownloaded;

    /// <summary>Wrapper quanh UpdateManager + UpdateInfo đã tải xong, UI gọi để apply.</summary>
    public sealed class PendingUpdate
    {
        private readonly UpdateManager _mgr;
        private readonly UpdateInfo _info;
        /// <summary>
        /// Ensures only one of the two apply paths runs, however many times the UI calls them.
        /// </summary>
        private bool _consumed;
        internal PendingUpdate(UpdateManager mgr, UpdateInfo info) { _mgr = mgr; _info = info; }

        public string Version => _info.TargetFullRelease?.Version?.ToString() ?? "";

        /// <summary>User bấm nút → restart ngay, Velopack tự apply.</summary>
        public void ApplyNowAndRestart()
        {
            if (_consumed) return;
            _consumed = true;
            _mgr.ApplyUpdatesAndRestart(_info);
        }

        /// <summary>Apply khi đóng app.</summary>
        public void ApplyOnClose()
        {
            if (_consumed) return;
            _consumed = true;
            // Applies silently after the app exits, then restarts it.
            _mgr.WaitExitThenApplyUpdates(_info, silent: false, restart: true);
        }
    }

    /// <summary>Khởi động app → check async, không block. Có bản mới thì tải về rồi phát sự kiện.</summary>
    public static async Task CheckInBackgroundAsync()
    {
        try
        {
            if (!Enabled) return;
            var mgr = new UpdateManager(FeedUrl);
            // Only installed builds check for updates; a run from the development environment
            // returns here.
            if (!mgr.IsInstalled) return; // dev run (dotnet run / rider) → bỏ qua
            var info = await mgr.CheckForUpdatesAsync();
            // Gửi telemetry sớm — Velopack có thể force-restart trong DownloadUpdatesAsync,
            // chưa kịp flush recording background → mất heartbeat lần đầu sau update.
            Track.Flush();
            if (info == null) return;
            await mgr.DownloadUpdatesAsync(info);
            var pending = new PendingUpdate(mgr, info);
            var handler = UpdateDownloaded;
            // With no UI subscriber, the update is queued to apply when the app closes instead of
            // being dropped.
            if (handler == null) { pending.ApplyOnClose(); return; }
            // The handler is copied beforehand, so unsubscribing later cannot null it; it is
            // invoked on the UI thread.
            Dispatcher.UIThread.Post(() => handler(pending));
        }
        catch { /* swallow */ }
    }
}
