using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PelbeTec.Client.App
{
    /// <summary>Запись/воспроизведение без .NET-зависимостей на Linux — через системные
    /// утилиты (arecord/parecord/pw-record и aplay/paplay/pw-play).
    /// Формат один для всех бэкендов: WAV 22,05 кГц моно, signed 16-bit LE (как на Windows).</summary>
    internal static class LinuxAudio
    {
        /// <summary>
        /// Array order is search priority: the first tool found wins.
        /// </summary>
        private static readonly string[] RecorderNames = { "arecord", "parecord", "pw-record" };
        private static readonly string[] PlayerNames = { "aplay", "paplay", "pw-play" };
        /// <summary>
        /// Only arecord takes the rate from this constant; the other tools hard-code the same
        /// value.
        /// </summary>
        private const string Rate = "22050";

        private static string? _recorder, _player;
        private static bool _recorderProbed, _playerProbed;

        /// <summary>Полный путь рекордера (PATH + /usr/bin, /bin, /usr/local/bin) или null.</summary>
        public static string? Recorder =>
            _recorderProbed ? _recorder : (_recorderProbed = true, _recorder = FindFirst(RecorderNames)).Item2;

        /// <summary>Полный путь плеера или null.</summary>
        public static string? Player =>
            _playerProbed ? _player : (_playerProbed = true, _player = FindFirst(PlayerNames)).Item2;

        private static string? FindFirst(string[] names) =>
            names.Select(FindBinary).FirstOrDefault(p => p != null);

        /// <summary>Аргументы запуска рекордера, пишущего WAV: формат выбирается по типу бэкенда.</summary>
        public static string[] RecordArgs(string exe, string wavPath) =>
            Path.GetFileName(exe) switch
            {
                "arecord" => new[] { "-q", "-f", "S16_LE", "-r", Rate, "-c", "1", "-t", "wav", wavPath },
                "parecord" => new[] { "--format=s16le", "--rate=22050", "--channels=1", "--file-format=wav", wavPath },
                _ => new[] { "--format=s16", "--rate=22050", "--channels=1", wavPath },
            };

        /// <summary>Останавливает запись SIGTERM'ом, чтобы рекордер успел дописать WAV-заголовок,
        /// в отличие от Process.Kill (SIGKILL).
        /// Если процесс не завершился — хард-kill как страховка.</summary>
        public static void StopRecording(Process proc)
        {
            try
            {
                // Signal is sent through the external kill tool, because Process offers no
                // SIGTERM.
                var kill = FindBinary("kill");
                if (kill != null)
                {
                    var psi = new ProcessStartInfo(kill) { UseShellExecute = false, CreateNoWindow = true };
                    psi.ArgumentList.Add("-TERM");
                    psi.ArgumentList.Add(proc.Id.ToString(CultureInfo.InvariantCulture));
                    using (var killProc = Process.Start(psi))
                        killProc?.WaitForExit(1000);
                    if (proc.WaitForExit(2000)) return;
                }
            }
            catch { }
            // Reached when kill is missing, fails or the recorder ignores SIGTERM; the WAV header
            // may then be incomplete.
            try { proc.Kill(); proc.WaitForExit(1000); } catch { }
        }

        /// <summary>PATH пользователя плюс типовые системные каталоги — лаунчеры часто
        /// обрезают PATH до системного /usr/bin:/bin.</summary>
        private static string? FindBinary(string name)
        {
            try
            {
                // PATH entries come first, so a user's own build shadows the system ones.
                var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
                    .Split(':', StringSplitOptions.RemoveEmptyEntries)
                    .Concat(new[] { "/usr/bin", "/bin", "/usr/local/bin" });
                foreach (var dir in dirs)
                {
                    var p = Path.Combine(dir, name);
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
            return null;
        }
    }
}
