using FT710Remote.Audio;
using FT710Remote.Radio;
using NAudio.Wave;
using System.IO;

namespace FT710Remote.ViewModels;

public sealed partial class VoiceKeyerViewModel
{
    /// <summary>
    /// Ends whatever the keyer is doing, on the UI thread: the capture and its file (kept in the
    /// slot only when <paramref name="keepRecording"/>), the playback, the remote sender, then
    /// the radio (PTT up, MOD SOURCE back, the PC microphone bridge resumed), and shows
    /// <paramref name="error"/> if there is one.
    /// </summary>
    private void Finish(string? error, bool keepRecording)
    {
        if (_finishing) return;
        _finishing = true;
        try
        {
            _timer.Stop();
            var capture = _capture;
            _capture = null;
            if (capture != null)
            {
                capture.DataAvailable -= CaptureData;
                capture.RecordingStopped -= RecordingStopped;
                try { capture.StopRecording(); } catch { }
                capture.Dispose();
            }
            lock (_recordLock) { _writer?.Dispose(); _writer = null; }
            var saved = false;
            if (_recording)
            {
                try { saved = KeepRecording(_temporary, _destination, keepRecording && error == null); }
                catch (Exception ex) { error ??= ex.Message; }
            }

            var output = _output;
            _output = null;
            if (output != null)
            {
                output.PlaybackStopped -= PlaybackStopped;
                try { output.Stop(); } catch { }
                output.Dispose();
            }
            _reader?.Dispose(); _reader = null;
            _device?.Dispose(); _device = null;
            if (_remote) try { _remoteSender?.Stop(); } catch { }

            try { ReleaseRadio(_radio, _ownsPtt, _source, _mode, _resumeMic ? _mic : null); }
            catch (Exception ex) { error ??= ex.Message; }
            if (_transmitAttempt)
                Log?.Invoke(error == null ? "CQ transmit finished" : "CQ transmit failed: " + error);

            _busy = _recording = _ownsPtt = _txStarted = _resumeMic = _saving = _remote = _transmitAttempt = false;
            _source = null;
            _mode = null;
            _status = error != null ? "Error: " + error : saved ? Slots[_slot] + " saved" : "Ready";
        }
        finally { _finishing = false; }
        Changed();
    }

    /// <summary>
    /// Moves a finished recording into its slot, replacing the old message, when it is to be
    /// kept and holds audio; otherwise deletes it and leaves the slot as it was. True when the
    /// slot was replaced.
    /// </summary>
    internal static bool KeepRecording(string temporary, string destination, bool keep)
    {
        if (!File.Exists(temporary)) return false;
        if (keep)
        {
            bool hasAudio;
            using (var reader = new WaveFileReader(temporary)) hasAudio = reader.Length > 0;
            if (hasAudio)
            {
                File.Move(temporary, destination, true);
                return true;
            }
        }
        File.Delete(temporary);
        return false;
    }

    /// <summary>
    /// Puts the radio back after a CQ message: PTT up first if the keyer raised it, then the MOD
    /// SOURCE read before keying (for the mode it was read in), then the PC microphone bridge
    /// if it was running.
    /// </summary>
    internal static void ReleaseRadio(IRadioSession radio, bool ownsPtt, int? source, string? mode, TxAudioBridge? resumeMic)
    {
        if (ownsPtt) radio.SetPtt(false);
        if (source is int original && !radio.SetModSource(original, mode))
            throw new InvalidOperationException("Cannot restore the radio's modulation source");
        resumeMic?.Start();
    }
}
