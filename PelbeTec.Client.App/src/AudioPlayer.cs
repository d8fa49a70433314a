/*
 * Plays one audio file at a time and toggles between playing and stopped. Windows uses an NAudio
 * reader and output pair, and Linux runs the external player chosen by LinuxAudio.Player. Play
 * always calls Stop first, so resources from an earlier playback are released before new ones are
 * created. Stop clears every field, which makes IsPlaying report false afterwards.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace PelbeTec.Client.App
{
    /// <summary>Воспроизведение записи вопроса с переключением «играет ↔ стоп».
    /// Windows — NAudio (MP3/WAV); Linux — системный плеер без зависимостей.</summary>
    public sealed class AudioPlayer : System.IDisposable
    {
        private WaveOutEvent? _out;
        private AudioFileReader? _reader;
        private Process? _proc;

        /// <summary>
        /// On Linux this reports playing while the player process is alive. Elsewhere it reports
        /// playing only while NAudio's state is Playing.
        /// </summary>
        public bool IsPlaying => System.OperatingSystem.IsLinux()
            ? _proc is { HasExited: false }
            : _out?.PlaybackState == PlaybackState.Playing;

        /// <summary>Запустить или остановить; возвращает новое состояние «играет».</summary>
        public bool Toggle(string path)
        {
            // Returns false after stopping. Otherwise the result is whether Play managed to start.
            if (IsPlaying) { Stop(); return false; }
            return Play(path);
        }

        public bool Play(string path)
        {
            Stop();
            try
            {
                if (System.OperatingSystem.IsLinux())
                {
                    return PlayLinux(path);
                }

                _reader = new AudioFileReader(path);
                _out = new WaveOutEvent();
                _out.Init(_reader);
                // The sender check ignores a stopped event from an output that a later Play has
                // already replaced. Natural end of playback still releases the current resources.
                _out.PlaybackStopped += (s, _) => { if (ReferenceEquals(s, _out)) Stop(); };
                _out.Play();
                return true;
            }
            catch
            {
                Stop();
                return false;
            }
        }

        private bool PlayLinux(string path)
        {
            var player = LinuxAudio.Player;
            // If no player binary was found, nothing is started.
            if (player == null) return false;

            var psi = new ProcessStartInfo(player) { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add(path);
            _proc = Process.Start(psi);
            // Process.Start can return null, and that counts as not playing.
            return _proc != null;
        }

        public void Stop()
        {
            // Only a still-running process is killed. Each release step is wrapped separately so
            // that one failure does not skip the others.
            try { if (_proc is { HasExited: false }) _proc.Kill(); } catch { }
            try { _proc?.Dispose(); } catch { }
            try { _out?.Stop(); } catch { }
            try { _out?.Dispose(); } catch { }
            try { _reader?.Dispose(); } catch { }
            _proc = null; _out = null; _reader = null;
        }

        public void Dispose() => Stop();
    }
}
