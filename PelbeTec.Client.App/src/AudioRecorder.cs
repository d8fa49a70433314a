/*
 * Records a voice answer to a uniquely named temp WAV file. Start picks NAudio on Windows or a
 * LinuxAudio recorder process on Linux. StopAsync returns a task from a TaskCompletionSource
 * created in Start. On Windows the task completes later, in OnStopped, once NAudio reports the
 * stop. On Linux it completes inside StopLinux after the process ends. In both cases the result is
 * the path only when the file holds more than a bare 44-byte WAV header; otherwise it is null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using NAudio.Wave;

namespace PelbeTec.Client.App
{
    /// <summary>Запись голосового ответа. Windows — NAudio в 22,05 кГц моно WAV;
    /// Linux — системный рекордер (arecord/parecord/…), которого может не быть.</summary>
    public sealed class AudioRecorder : IDisposable
    {
        private WaveInEvent? _waveIn;
        private WaveFileWriter? _writer;
        /// <summary>
        /// Non-null only while a Linux recording runs.
        /// </summary>
        private Process? _proc;                       // активный системный рекордер
        private TaskCompletionSource<string?>? _stopTcs;
        private string? _path;
        public bool IsRecording { get; private set; }

        public static bool HasMicrophone => OperatingSystem.IsWindows()
            ? WaveInEvent.DeviceCount > 0
            : OperatingSystem.IsLinux() && LinuxAudio.Recorder != null;

        /// <summary>Начать запись во временный WAV. false — микрофона/рекордера нет.</summary>
        public bool Start()
        {
            if (IsRecording) return false;
            if (!HasMicrophone) return false;
            try
            {
                _path = Path.Combine(Path.GetTempPath(), $"pelbetec_rec_{Guid.NewGuid():N}.wav");
                // Continuations run asynchronously, so code awaiting StopAsync does not run inline
                // on NAudio's callback thread inside TrySetResult.
                _stopTcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

                var ok = OperatingSystem.IsLinux() ? StartLinux() : StartWindows();
                // A failed start releases any partly created objects and resets IsRecording. _path
                // and _stopTcs are replaced by the next Start.
                if (!ok) Cleanup();
                return ok;
            }
            catch
            {
                Cleanup();
                return false;
            }
        }

        private bool StartWindows()
        {
            // Records 22050 Hz, 16-bit, mono, which matches the format LinuxAudio uses.
            _waveIn = new WaveInEvent { WaveFormat = new WaveFormat(22050, 16, 1) };
            _writer = new WaveFileWriter(_path!, _waveIn.WaveFormat);
            _waveIn.DataAvailable += OnData;
            _waveIn.RecordingStopped += OnStopped;
            _waveIn.StartRecording();
            IsRecording = true;
            return true;
        }

        private bool StartLinux()
        {
            var exe = LinuxAudio.Recorder;
            if (exe == null) return false;

            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in LinuxAudio.RecordArgs(exe, _path!))
                psi.ArgumentList.Add(a);
            _proc = Process.Start(psi);
            // A null process means the recorder could not be launched, and Start then cleans up.
            if (_proc == null) return false;
            IsRecording = true;
            return true;
        }

        /// <summary>Остановить запись; вернуть путь к WAV (null — ничего не записано).</summary>
        public Task<string?> StopAsync()
        {
            if (!IsRecording || _stopTcs == null) return Task.FromResult<string?>(null);
            // Cleared first, so a second StopAsync returns null immediately instead of stopping
            // twice.
            IsRecording = false;

            if (OperatingSystem.IsLinux()) { StopLinux(); return _stopTcs.Task; }
            if (_waveIn is null) return Task.FromResult<string?>(null);

            // This only requests the stop. The returned task completes when OnStopped runs.
            _waveIn.StopRecording();
            return _stopTcs.Task;
        }

        /// <summary>Останавливает процесс (SIGTERM — рекордер дописывает WAV) и разрешает задачу.</summary>
        private void StopLinux()
        {
            var proc = _proc;
            var path = _path;
            // The field is cleared before the process is stopped, so Cleanup or Dispose will not
            // touch the stopped process again.
            _proc = null;

            if (proc != null)
            {
                try { LinuxAudio.StopRecording(proc); } catch { }
                try { proc.Dispose(); } catch { }
            }

            // TrySetResult does nothing if the task has already completed.
            _stopTcs?.TrySetResult(HasAudio(path) ? path : null);
        }

        // NAudio порождает эти события вне UI-потока
        private void OnData(object? sender, WaveInEventArgs e)
        {
            // Runs on NAudio's thread; write errors are swallowed so recording continues.
            try { _writer?.Write(e.Buffer, 0, e.BytesRecorded); } catch { }
        }

        private void OnStopped(object? sender, StoppedEventArgs e)
        {
            var path = _path;
            // The writer is disposed before HasAudio runs, so the file length it checks is final.
            try { _writer?.Dispose(); } catch { }
            try { _waveIn?.Dispose(); } catch { }
            _writer = null; _waveIn = null;
            // Path is captured before disposal so that the result refers to this recording.
            _stopTcs?.TrySetResult(HasAudio(path) ? path : null);
        }

        /// <summary>
        /// For example, a file of exactly 44 bytes gives null.
        /// </summary>
        private static bool HasAudio(string? path) =>
            path != null && File.Exists(path) && new FileInfo(path).Length > 44;

        private void Cleanup()
        {
            try { _writer?.Dispose(); } catch { }
            try { _waveIn?.Dispose(); } catch { }
            try { _proc?.Dispose(); } catch { }
            _writer = null; _waveIn = null; _proc = null;
            IsRecording = false;
        }

        public void Dispose()
        {
            if (IsRecording)
            {
                IsRecording = false;
                if (OperatingSystem.IsLinux()) { if (_proc != null) try { LinuxAudio.StopRecording(_proc); } catch { } }
                else { try { _waveIn?.StopRecording(); } catch { } }
            }
            // Cleanup always runs, even when no recording was active.
            Cleanup();
        }
    }
}
