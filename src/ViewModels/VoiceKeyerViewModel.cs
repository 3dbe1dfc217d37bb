/*
 * Records, previews and transmits three short voice messages kept as WAV files. Recording captures
 * the chosen PC microphone into a temporary file. Preview plays a slot on a PC output device that
 * is not the radio. Transmit plays a file either into the radio's own audio endpoint, after
 * switching its modulation source and keying PTT, or through a remote sender while this side keys
 * PTT. A 100 ms dispatcher timer enforces time limits and watches radio state, and every audio
 * callback is marshaled back to the dispatcher before `Finish` is called.
 */
using FT710Remote.Audio;
using FT710Remote.Radio;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FT710Remote.ViewModels;

public sealed partial class VoiceKeyerViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Captured from the constructing thread; capture and playback callbacks marshal to it.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly IRadioSession _radio;
    private readonly TxAudioBridge _mic;
    private readonly Func<PcMicrophoneResolution>? _recordingMicrophone;
    private readonly Func<string?>? _previewDeviceId;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Only `CaptureData` takes this lock, around each writer write.
    /// </summary>
    private readonly object _recordLock = new();
    private WasapiCapture? _capture;
    private WaveFileWriter? _writer;
    private WasapiOut? _output;
    private AudioFileReader? _reader;
    private MMDevice? _device;
    private string _temporary = "", _destination = "", _status = "Ready";
    /// <summary>
    /// `_ownsPtt` means this view model keyed PTT; `_txStarted` means keying took effect, so PTT
    /// dropping afterwards ends the transmission.
    /// </summary>
    private bool _busy, _recording, _ownsPtt, _txStarted, _resumeMic, _disposed, _saving, _finishing, _transmitAttempt;
    /// <summary>
    /// Modulation source read before switching it to USB (value 1).
    /// </summary>
    private int? _source;
    private string? _mode;
    private DateTime _started;
    private bool? _lastMicrophoneAvailable;
    private int _slot; private readonly string _folder;
    private IRemoteMessageSender? _remoteSender; private bool _remote; private DateTime _remoteKeyDeadline;
    /// <summary>
    /// Passed to the remote sender's `Start` as its lead-in.
    /// </summary>
    internal static readonly TimeSpan RemoteLeadIn = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Limit on how long a remote transmission may wait for the radio to report PTT.
    /// </summary>
    internal static readonly TimeSpan RemoteKeyTimeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Delay added after a remote send that ends without error, before `Finish` runs.
    /// </summary>
    internal static readonly TimeSpan RemoteTail = TimeSpan.FromMilliseconds(400);
    public event PropertyChangedEventHandler? PropertyChanged;
    public IReadOnlyList<string> Slots { get; } = ["CQ1", "CQ2", "CQ3"];
    /// <summary>
    /// Ignored while busy or out of range: setting 3 leaves the slot unchanged and raises no
    /// notification.
    /// </summary>
    public int SelectedSlot { get => _slot; set { if (_busy || value < 0 || value > 2) return; _slot = value; Changed(); } }
    public bool IsIdle => !_busy;
    /// <summary>
    /// True when no resolver was supplied, because `null != false`.
    /// </summary>
    public bool RecordingMicrophoneAvailable => _recordingMicrophone?.Invoke().Available != false;
    public bool AudioRouteChanging { get; set; }
    public Action<string>? Log { get; set; }
    public string Status => _status;
    /// <summary>
    /// Opens the file on every read to get its length, so 12.34 s in slot 0 shows "CQ1 / 12.3 s"; a
    /// missing or undecodable file shows "Empty".
    /// </summary>
    public string MessageInfo { get { try { using var reader = new AudioFileReader(MessagePath); return $"{Slots[_slot]} / {reader.TotalTime.TotalSeconds:0.0} s"; } catch { return $"{Slots[_slot]} / Empty"; } } }
    private string MessagePath => Path.Combine(_folder, $"cq{_slot + 1}.wav");
    private string SlotPath(int slot) => Path.Combine(_folder, $"cq{slot + 1}.wav");
    public ICommand RecordCommand { get; } public ICommand PreviewCommand { get; } public ICommand TransmitCommand { get; } public ICommand QuickTransmitCommand { get; } public ICommand StopCommand { get; }
    public VoiceKeyerViewModel(IRadioSession radio, TxAudioBridge mic, Func<PcMicrophoneResolution>? recordingMicrophone = null, Func<string?>? previewDeviceId = null, string? folder = null)
    {
        _radio = radio; _mic = mic; _recordingMicrophone = recordingMicrophone; _previewDeviceId = previewDeviceId; _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "CQ");
        // Each command also checks `_disposed`, `_busy` and PTT, so nothing starts during another
        // operation or while keyed.
        RecordCommand = new RelayCommand(_ => Record(), _ => !_disposed && !_busy && !_radio.State.Ptt && RecordingMicrophoneAvailable);
        PreviewCommand = new RelayCommand(_ => Play(false), _ => !_disposed && !_busy && !_radio.State.Ptt && File.Exists(MessagePath));
        TransmitCommand = new RelayCommand(_ => Play(true), _ => CanTransmit(_slot));
        // The parameter goes through `ToString`, so 2 or "2" both select CQ3. `SelectedSlot` is
        // set first so that `Play`'s own `TransmitCommand` check tests the same slot.
        QuickTransmitCommand = new RelayCommand(p => { if (!TrySlot(p, out var slot) || !CanTransmit(slot)) return; SelectedSlot = slot; Play(true); }, p => TrySlot(p, out var slot) && CanTransmit(slot));
        StopCommand = new RelayCommand(_ => Stop(), _ => _busy);
        // This constructor starts the timer at once, so it is stopped here until `Begin` runs.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal, (_, _) => Tick(), _dispatcher); _timer.Stop();
        RefreshMicrophoneState();
    }
    private static bool TrySlot(object? parameter, out int slot) => int.TryParse(parameter?.ToString(), out slot) && slot is >= 0 and <= 2;
    private bool CanTransmit(int slot) => CanTransmitFile(SlotPath(slot));
    /// <summary>
    /// Only voice modes qualify. Local audio or a remote sender is required, and a mock or
    /// unconnected radio never transmits.
    /// </summary>
    public bool CanTransmitFile(string path) => !_disposed && !_busy && !AudioRouteChanging && (_radio.SupportsLocalAudio || RemoteSender != null) && _radio.State.Connected && !_radio.State.Mock && !_radio.State.Ptt && _radio.State.Mode is "USB" or "LSB" or "AM" or "FM" && File.Exists(path);
    public void TransmitFile(string path) { if (CanTransmitFile(path)) Play(true, path); }
    /// <summary>
    /// Clearing the sender during a remote transmission stops that transmission before the sender
    /// is dropped.
    /// </summary>
    public IRemoteMessageSender? RemoteSender { get => _remoteSender; set { if (_remoteSender != null && value == null && _remote) Stop(); _remoteSender = value; Changed(); } }
    // The radio's own USB audio endpoint never counts as a PC device.
    private static bool IsRadio(MMDevice device) => device.FriendlyName.Contains("USB Audio", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Capture goes to `PcMicrophone`. Render tries the default communications and then multimedia
    /// endpoints, then any active endpoint, and disposes every rejected radio device. It throws if
    /// only radio endpoints exist.
    /// </summary>
    private static MMDevice FindDevice(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (flow == DataFlow.Capture) return PcMicrophone.Select(enumerator);
        foreach (var role in new[] { Role.Communications, Role.Multimedia })
            try { var device = enumerator.GetDefaultAudioEndpoint(flow, role); if (!IsRadio(device)) return device; device.Dispose(); } catch { }
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            if (!IsRadio(device)) return device; else device.Dispose();
        throw new InvalidOperationException("PC preview output unavailable");
    }
    /// <summary>
    /// A resolved endpoint id wins over the configured one.
    /// </summary>
    internal static string? TransmitEndpointPreference(TxAudioBridge mic) => !string.IsNullOrWhiteSpace(mic.ResolvedRadioOutputDeviceId) ? mic.ResolvedRadioOutputDeviceId : mic.RadioOutputDeviceId;
    private MMDevice ResolveTransmitDevice()
    {
        using var enumerator = new MMDeviceEnumerator();
        return AudioDeviceCatalog.SelectRadio(enumerator, DataFlow.Render, TransmitEndpointPreference(_mic), _mic.RadioHardwareContainerId);
    }
    private MMDevice ResolveRecordingDevice()
    {
        // Captured once per recording: a mid-recording default change cannot switch devices.
        if (_recordingMicrophone == null) return FindDevice(DataFlow.Capture);
        var resolution = _recordingMicrophone();
        // The resolver's message becomes the exception text, which `Record` hands to `Finish`.
        if (!resolution.Available) throw new InvalidOperationException(resolution.Message);
        using var enumerator = new MMDeviceEnumerator();
        return PcMicrophone.SelectResolved(enumerator, resolution.Endpoint!.Id);
    }
    /// <summary>
    /// Skipped while busy so it does not overwrite a live status. "Ready" is restored only when the
    /// microphone returns from unavailable or unknown, or while an error is shown.
    /// </summary>
    public void RefreshMicrophoneState()
    {
        if (_busy || _disposed || _recordingMicrophone == null) return;
        var resolution = _recordingMicrophone();
        if (!resolution.Available) _status = "Error: " + resolution.Message;
        else if (_lastMicrophoneAvailable != true || _status.StartsWith("Error:", StringComparison.Ordinal)) _status = "Ready";
        _lastMicrophoneAvailable = resolution.Available;
        Changed();
    }
    private MMDevice ResolvePreviewDevice()
    {
        var saved = _previewDeviceId?.Invoke();
        // A saved id is used only if that device is active and not the radio; any failure falls
        // back to the automatic choice.
        if (!string.IsNullOrWhiteSpace(saved)) try { using var enumerator = new MMDeviceEnumerator(); var device = enumerator.GetDevice(saved); if (device.State == DeviceState.Active && !IsRadio(device)) return device; device.Dispose(); } catch { }
        return FindDevice(DataFlow.Render);
    }
    /// <summary>
    /// `_started` is the base for the elapsed time in `Tick`.
    /// </summary>
    private void Begin(string status) { _busy = true; _status = status; _started = DateTime.UtcNow; _timer.Start(); Changed(); }
    private void Record()
    {
        // Rechecked because this can run after a confirmation or from a stale UI state.
        if (!RecordCommand.CanExecute(null)) return;
        if (File.Exists(MessagePath) && MessageBox.Show("Replace the recording in " + Slots[_slot] + "?", "CQ Messages", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Audio goes to a random `.tmp.wav` name; `_destination` keeps the slot path for later.
        try { Directory.CreateDirectory(_folder); _destination = MessagePath; _temporary = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".tmp.wav");
            if (AudioHardware.Disabled) throw new InvalidOperationException("Audio devices are switched off (test run)");
            _device = ResolveRecordingDevice(); _capture = new WasapiCapture(_device); _writer = new WaveFileWriter(_temporary, _capture.WaveFormat);
            // Handlers are attached and `_recording` is set before `StartRecording`, so the first
            // buffer and the first tick see recording state.
            _capture.DataAvailable += CaptureData; _capture.RecordingStopped += RecordingStopped; _recording = true; Begin("Recording"); _capture.StartRecording();
        } catch (Exception ex) { Finish(ex.Message, false); }
    }
    /// <summary>
    /// Runs on the capture thread. A write error is posted to the dispatcher and ignored if
    /// `_capture` has since been replaced.
    /// </summary>
    private void CaptureData(object? sender, WaveInEventArgs e) { try { lock (_recordLock) _writer?.Write(e.Buffer, 0, e.BytesRecorded); } catch (Exception ex) { _dispatcher.BeginInvoke(() => { if (sender == _capture) Finish(ex.Message, false); }); } }
    /// <summary>
    /// The success flag is true only for a recording that stopped without an exception.
    /// </summary>
    private void RecordingStopped(object? sender, StoppedEventArgs e) => _dispatcher.BeginInvoke(() => { if (_recording && sender == _capture) Finish(e.Exception?.Message, e.Exception == null); });
    private void Play(bool transmit, string? sourcePath = null)
    {
        // Command-driven calls recheck `CanExecute`; calls with an explicit file are accepted only
        // for transmit.
        if (sourcePath == null && !(transmit ? TransmitCommand : PreviewCommand).CanExecute(null)) return;
        if (sourcePath != null && (!transmit || !CanTransmitFile(sourcePath))) return;
        // The remote path is taken only when the radio has no local audio.
        if (transmit && !_radio.SupportsLocalAudio && _remoteSender is { } sender) { PlayRemote(sender, sourcePath ?? MessagePath); return; }
        if (AudioHardware.Disabled) { Finish("Audio devices are switched off (test run)", false); return; }
        try { _transmitAttempt = transmit;
            _device = transmit ? ResolveTransmitDevice() : ResolvePreviewDevice();
            // Read-only check: the file must decode and fit the CQ length limit before any transmit side effect.
            _reader = new AudioFileReader(sourcePath ?? MessagePath);
            // Accepts lengths above zero up to 61 s; an empty or longer file throws before any
            // radio change.
            if (_reader.TotalTime <= TimeSpan.Zero || _reader.TotalTime > TimeSpan.FromSeconds(61)) throw new InvalidOperationException("Invalid CQ recording duration");
            ISampleProvider source = _reader; var output = _device.AudioClient.MixFormat;
            bool ssbChain = transmit && TxVoiceChainSettings.Shared.SsbActive;
            // Gain runs on native-format samples before resampling and the voice chain.
            if (ssbChain) source = new VolumeSampleProvider(source) { Volume = _mic.Gain };
            // Resamples to the device mix rate, for example a 44100 Hz file onto a 48000 Hz
            // endpoint.
            if (source.WaveFormat.SampleRate != output.SampleRate) source = new WdlResamplingSampleProvider(source, output.SampleRate);
            if (ssbChain) source = new TxVoiceChain(source);
            // Channel conversion only between mono and stereo.
            if (source.WaveFormat.Channels == 2 && output.Channels == 1) source = new StereoToMonoSampleProvider(source);
            else if (source.WaveFormat.Channels == 1 && output.Channels == 2) source = new MonoToStereoSampleProvider(source);
            // Anything other than mono or stereo conversion, such as a six-channel mix format, is
            // rejected here.
            if (source.WaveFormat.Channels != output.Channels) throw new InvalidOperationException("Unsupported audio channel layout");
            // Saves mode, modulation source and microphone state, then stops the live microphone,
            // all before output and PTT. A null source read throws.
            if (transmit) { _mode = _radio.State.Mode; _source = _radio.ReadModSource() ?? throw new InvalidOperationException("Cannot read radio modulation source"); _resumeMic = _mic.IsRunning; _mic.Stop(); }
            if (transmit) source = new AudioTap(source, _mic.Visual); // bar shows exactly what is transmitted
            _output = new WasapiOut(_device, AudioClientShareMode.Shared, true, 100); _output.Init(source); _output.PlaybackStopped += PlaybackStopped;
            Begin(transmit ? "Transmitting" : "Preview");
            // The source must read back as 1 before PTT is keyed. `_ownsPtt` is set before
            // `SetPtt`, and `_txStarted` after it.
            if (transmit) { if (!(_radio.SetModSource(1) && _radio.ReadModSource() == 1)) throw new InvalidOperationException("Cannot verify USB modulation source"); Log?.Invoke($"CQ transmit {Path.GetFileName(sourcePath ?? MessagePath)} -> {_device.FriendlyName} | {_device.ID} (mode {_mode}, MOD SOURCE {_source} -> USB)"); _ownsPtt = true; _radio.SetPtt(true); _txStarted = true; }
            _output.Play();
        } catch (Exception ex) { Finish(ex.Message, false); }
    }
    private void PlayRemote(IRemoteMessageSender sender, string path)
    {
        // `_remote` marks this transmission for the completion callback and for
        // `ObserveRadioState`.
        try { _transmitAttempt = true; _remote = true; _mode = _radio.State.Mode; Begin("Transmitting");
            // On success the completion waits `RemoteTail`, on error it runs at once. It is
            // ignored if the remote transmission already ended.
            sender.Start(path, RemoteLeadIn, error => Task.Delay(error is null ? RemoteTail : TimeSpan.Zero).ContinueWith(_ => _dispatcher.BeginInvoke(() => { if (_remote && _busy) Finish(error, false); })));
            Log?.Invoke($"CQ transmit {Path.GetFileName(path)} from this remote computer (mode {_mode})"); _ownsPtt = true;
            // `_txStarted` stays false here; `ObserveRadioState` sets it when the radio reports
            // PTT within 4 s.
            _remoteKeyDeadline = DateTime.UtcNow + RemoteKeyTimeout; _radio.SetPtt(true);
        } catch (Exception ex) { Finish(ex.Message, false); }
    }
    private void PlaybackStopped(object? sender, StoppedEventArgs e) { _dispatcher.BeginInvoke(() => { if (sender == _output) Finish(e.Exception?.Message, false); }); }
    public void ObserveRadioState()
    {
        // A remote send ends if no PTT appears before the deadline.
        if (_ownsPtt && _remote && !_txStarted) { if (_radio.State.Ptt) _txStarted = true; else if (DateTime.UtcNow > _remoteKeyDeadline) { Finish("The station did not start transmitting", false); return; } }
        // An owned transmission stops on disconnect, a mode change, or PTT dropping after it
        // started. Recording or preview stops if PTT appears from elsewhere.
        if (_ownsPtt && (!_radio.State.Connected || _radio.State.Mode != _mode || (_txStarted && !_radio.State.Ptt))) Stop();
        else if (_busy && !_ownsPtt && _radio.State.Ptt) Stop();
        CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// Recording stops at 60 s and playback at 65 s, above the 61 s file limit. At 12.34 s the
    /// status reads "Transmitting / 12.3 s".
    /// </summary>
    private void Tick() { if (!_busy) return; var elapsed = DateTime.UtcNow - _started; if ((_recording && elapsed.TotalSeconds >= 60) || (!_recording && elapsed.TotalSeconds >= 65)) { Stop(); return; } ObserveRadioState(); if (_busy) { _status = $"{(_recording ? "Recording" : _ownsPtt ? "Transmitting" : "Preview")} / {elapsed.TotalSeconds:0.0} s"; Changed(); } }
    public void Stop()
    {
        // `_saving` and `_finishing` block reentry while a stop is already in progress.
        if (!_busy || _finishing || _saving) return;
        // Recording is not finished here; `RecordingStopped` finishes it once capture has drained.
        // The timer is stopped so `Tick` cannot call `Stop` again.
        if (_recording && _capture != null) { _saving = true; _timer.Stop(); _status = "Saving"; Changed(); try { _capture.StopRecording(); } catch (Exception ex) { Finish(ex.Message, false); } }
        else Finish(null, false);
    }
    /// <summary>
    /// Raises every bound property at once, then requeries commands.
    /// </summary>
    private void Changed() { foreach (var name in new[] { nameof(SelectedSlot), nameof(IsIdle), nameof(RecordingMicrophoneAvailable), nameof(Status), nameof(MessageInfo) }) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); CommandManager.InvalidateRequerySuggested(); }
    /// <summary>
    /// `_disposed` is set first so every command reports not executable.
    /// </summary>
    public void Dispose() { _disposed = true; Finish(null, false); }
    /// <summary>
    /// `finished` receives an error message, or null on success.
    /// </summary>
    public interface IRemoteMessageSender { void Start(string path, TimeSpan leadIn, Action<string?> finished); void Stop(); }
}
