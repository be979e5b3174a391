/*
 * Records microphone audio to a WAV file through Windows MCI string commands in winmm.dll. Start
 * opens a waveaudio device under an alias unique to this instance and records at 16 kHz, mono,
 * 16-bit. StopAndSave stops the device, writes a temp file and closes it, while Cancel closes
 * without saving. _open and _recording track the device so each path closes the alias, and Dispose
 * deletes the last saved file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Start.Cloud
{
    public sealed class VoiceRecorder : IDisposable
    {
        private const int WaveMapper = -1;

        /// <summary>
        /// A per-instance alias, so two recorders in one process never address the same MCI device.
        /// </summary>
        private readonly string _alias = "startvoice" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private bool _open;
        private bool _recording;
        private string _lastPath;

        [DllImport("winmm.dll", EntryPoint = "mciSendString", CharSet = CharSet.Auto)]
        private static extern int MciSendString(string command, StringBuilder buffer, int bufferSize, IntPtr hwndCallback);

        public string LastPath { get { return _lastPath; } }

        public bool Start()
        {
            try
            {
                // Closes any device left open by an earlier Start before opening a new one.
                CloseAlias();
                if (Mci("open new type waveaudio alias " + _alias) != 0) return false;
                _open = true;
                // 语音消息只需要稳定小包：单声道、16kHz、16bit。
                Mci("set " + _alias + " bitspersample 16");
                Mci("set " + _alias + " channels 1");
                Mci("set " + _alias + " samplespersec 16000");
                // Block alignment is 2 bytes per frame: 1 channel × 2 bytes. The results of these
                // set commands are ignored; only open and record failures abort.
                Mci("set " + _alias + " alignment 2");
                if (Mci("record " + _alias) != 0)
                {
                    CloseAlias();
                    return false;
                }
                _recording = true;
                _lastPath = null;
                return true;
            }
            catch { CloseAlias(); return false; }
        }

        public string StopAndSave()
        {
            if (!_open) return null;
            try
            {
                if (_recording)
                {
                    Mci("stop " + _alias);
                    _recording = false;
                }

                string dir = Path.Combine(Path.GetTempPath(), "StartVoice");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "v_" + Guid.NewGuid().ToString("N") + ".wav");
                // Quotes are stripped because the path is wrapped in quotes inside the command
                // string.
                Mci("save " + _alias + " \"" + path.Replace("\"", "") + "\"");
                CloseAlias();
                // A file of 1024 bytes or less counts as an empty recording; it is deleted and
                // null is returned.
                if (File.Exists(path) && new FileInfo(path).Length > 1024)
                {
                    _lastPath = path;
                    return path;
                }
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                return null;
            }
            catch { CloseAlias(); return null; }
        }

        public void Cancel()
        {
            try
            {
                if (_open)
                {
                    if (_recording) Mci("stop " + _alias);
                    CloseAlias();
                }
            }
            catch { }
            _recording = false;
        }

        private void CloseAlias()
        {
            if (!_open) return;
            try { Mci("close " + _alias); } catch { }
            _open = false;
            _recording = false;
        }

        private static int Mci(string command)
        {
            // MCI returns 0 on success; a failed P/Invoke maps to -1, so callers see any failure
            // as nonzero.
            try { return MciSendString(command, null, 0, IntPtr.Zero); }
            catch { return -1; }
        }

        public void Dispose()
        {
            Cancel();
            // The saved recording is deleted here, so callers must read or copy it before
            // disposing.
            try { if (!string.IsNullOrEmpty(_lastPath) && File.Exists(_lastPath)) File.Delete(_lastPath); } catch { }
        }
    }
}
