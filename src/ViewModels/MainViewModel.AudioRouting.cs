/*
 * Decides where receive audio plays, switches AF Gain between radio volume and PC volume, chooses
 * which microphone feeds the transmitter, and builds diagnostic reports. UpdateAudioRouting gets a
 * plan from PlanRxAudioRoute, stops the receive engine when the plan no longer matches, and
 * restarts it with AF Gain set up for the chosen listening path. The setters for PC mic, radio mic
 * and USB compatibility mode check AudioSwitchesEnabled or CanChangeUsbAudioCompatibility, save
 * the choice to _audioPreferences and raise change notifications. They then hand off to
 * UpdateTxAudioRoute or SwitchRadioMic. Busy flags (_audioTransition, _txAudioBusy, _radioMicBusy)
 * keep switches from overlapping, and AudioReport and CreateDiagnosticSnapshot gather state from
 * the audio, CAT, scope and remote objects.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FT710Remote.Audio;
using FT710Remote.Cat;
using FT710Remote.Diagnostics;
using FT710Remote.Infrastructure;
using FT710Remote.Radio;
using FT710Remote.Remote;
using FT710Remote.Scope;

namespace FT710Remote.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Brings the receive audio engine in line with the connection state and the Listen-on-Radio
    /// choice. It can be called again and again, because an engine already running on the planned
    /// route is left alone.
    /// </summary>
    private void UpdateAudioRouting()
    {
        // Re-entrancy guard. Notifications raised inside, such as AudioSetupChanged or AfGain
        // changes, may call back into routing, and those nested calls return at once. The finally
        // block clears the flag even if Start throws.
        if (_audioTransition) { return; }
        _audioTransition = true;
        try
        {
            // shouldRun says whether PC capture is wanted. usbPlayback is compared with
            // _audio.PlaybackRequested to tell when the playback route has changed.
            var (shouldRun, usbPlayback) = PlanRxAudioRoute(IsConnected, _svc.SupportsLocalAudio, ListenOnRadio);

            // Stop as soon as the desired route changes so two playback
            // routes never overlap.
            if (_audioRunning && (!shouldRun || _audio.PlaybackRequested != usbPlayback))
            {
                _audio.Stop();
                _audioRunning = false;
            }

            // The engine only starts when the plan wants it and it is stopped, so a call with an
            // unchanged plan does nothing here.
            if (shouldRun && !_audioRunning)
            {
                // Read before SoftwareOnly is overwritten. It is true only when AF Gain was
                // already a PC volume slider while listening on the radio.
                bool previousSoftware = ListenOnRadio && AfGain.SoftwareOnly;
                // Because the first argument is false and shouldRun is true here, this works out
                // to !ListenOnRadio: AF Gain is software-only exactly when the PC plays the audio.
                AfGain.SoftwareOnly = AfIsListeningVolume(false, shouldRun, ListenOnRadio);
                if (ListenOnRadio)
                {
                    if (previousSoftware)
                    {
                        // Hands the slider level to the radio's hardware AF with a floor of 20, so
                        // the speaker is not near silent. Example: a slider at 8 sends 20, and a
                        // slider at 60 sends 60.
                        _svc.SetControl("af_gain", Math.Max(20, AfGain.Value), false);
                    }
                }
                else
                {
                    // PC playback path. A slider below 5 is raised to 50 so the newly started
                    // playback can be heard. The radio's own AF is then set to 0, and the slider
                    // drives only the PC gain through ApplyAudioVolume.
                    if (AfGain.Value < 5)
                    {
                        AfGain.Value = 50;
                    }

                    _svc.SetControl("af_gain", 0, false);
                    ApplyAudioVolume();
                }
                // _audioRunning takes the result of Start, so a failed start leaves it false and
                // the next routing call tries again.
                _audioRunning = _audio.Start(usbPlayback);
                AudioSetupChanged();
                // The message appears only when Start failed and the radio RX endpoint is also not
                // OK. A failure with a configured device leaves AudioActionMessage as it was.
                if (!_audioRunning && !RadioRxOk)
                {
                    AudioActionMessage =
                        "PC receive audio is not configured — the FT-710 receive-audio device was not found.";
                }

                OnChanged(nameof(AudioStatus));
            }
            else if (!shouldRun)
            {
                // With no capture planned, AF Gain stays software-only only while a remote media
                // session exists. Otherwise it goes back to controlling the radio's hardware AF.
                AfGain.SoftwareOnly = AfIsListeningVolume(
                    _remoteMedia is not null, shouldRun, ListenOnRadio);
                OnChanged(nameof(AudioStatus));
            }
        }
        finally
        {
            _audioTransition = false;
        }
    }

    /// <summary>
    /// Examples: a remote client gives true whatever the other values; local capture with PC
    /// listening gives true; local capture in radio-speaker mode gives false; no capture and no
    /// remote session gives false.
    /// </summary>
    internal static bool AfIsListeningVolume(bool remoteClient, bool capture, bool listenOnRadio) =>
        // Remote volume belongs to the client's playback path. Local capture in
        // radio-speaker mode is hardware-only; CAT AF remains available there.
        remoteClient || (capture && !listenOnRadio);

    /// <summary>AF Gain drives the PC playback loudness, locally and on an
    /// active remote media session.</summary>
    private void ApplyAudioVolume()
    {
        // The slider is clamped to 0..100, then scaled to 0..2.25 in USB/LSB and 0..1.5 in every
        // other mode. Example: AF 60 gives 0.6 × 2.25 = 1.35 in USB, and 0.9 in AM.
        float gain = (float)(Math.Clamp(AfGain.Value, 0, 100) / 100.0
            * (CurrentMode is "USB" or "LSB" ? 2.25 : 1.5));

        _audio.Gain = gain;
        // The same gain is copied to an active remote media session, so the remote path follows
        // the slider too.
        if (_remoteMedia is { } media)
        {
            media.Gain = gain;
        }
    }

    /// <summary>
    /// Builds a plain-text audio report. It includes device IDs keyed by role (the resolved live
    /// RX/TX IDs sit next to the selected ones, so a mismatch shows), the user-facing status lines
    /// and engine counters. AudioDiagnostics.Build combines these with the receive event log and
    /// the hardware container ID.
    /// </summary>
    public string AudioReport()
    {
        // Formats the version to three components.
        string version = FT710Remote.Infrastructure.UpdateService.CurrentVersion.ToString(3);
        // Uses ordinal key matching. Values are null for any role with no device selected.
        var identities = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["receive from radio"] = SelectedRadioInput?.Id,
            ["speakers"] = SelectedSpeaker?.Id,
            ["PC mic"] = SelectedMicrophone?.Id,
            ["transmit to radio"] = SelectedRadioOutput?.Id,
            ["resolved live radio RX"] = _audio.ResolvedRadioInputDeviceId,
            ["resolved live radio TX"] = _txAudio.ResolvedRadioOutputDeviceId
        };
        var details = new[]
        {
            "AUDIO STATUS",
            "  FT-710 Receive Audio:  " + DescribeRadioReportStatus(RadioRxEndpointStatus) + (SelectedRadioInput is { } rxDevice ? "   (" + rxDevice.Name + ")" : ""),
            "  FT-710 Transmit Audio: " + DescribeRadioReportStatus(RadioTxEndpointStatus) + (SelectedRadioOutput is { } txDevice ? "   (" + txDevice.Name + ")" : ""),
            "  Your Microphone:       " + (MicrophoneOk ? "OK" : "NOT SELECTED") + (SelectedMicrophone is { } mic ? "   (" + mic.Name + ")" : ""),
            "  Your Listening Device: " + (ListeningOk ? "OK" : "NOT SELECTED") + (SelectedSpeaker is { } spk ? "   (" + spk.Name + ")" : ""),
            "",
            "TECHNICAL DETAILS",
            $"Radio connected: {IsConnected}   Listen on radio: {ListenOnRadio}   PC mic on: {_txAudioEnabled}",
            $"USB Audio Compatibility Mode: {UsbAudioCompatibilityMode}",
            $"Transmitting now: {_state.Ptt}   VOX: {(_state.VoxOn ? "ON - speech into the PC mic will key the radio" : "off")}",
            "Receive audio: " + _audio.Status,
            "Transmit audio: " + _txAudio.Status,
            $"RX capture: callbacks={_audio.CaptureCallbacks}, bytes={_audio.CaptureBytes}, samples={_audio.CaptureSamples}, RMS={_audio.CaptureRms:0.0000}, peak={_audio.CapturePeak:0.0000}, sample pushes={_audio.Visual.PushCount}, AF-FFT draws={_audio.Visual.SpectrumFrames}, oscilloscope draws={_audio.Visual.OscilloscopeFrames}, playback={_audio.PlaybackActive}, playback lag trims={_audio.PlaybackLagTrims}",
            $"PC mic capture: callbacks={_txAudio.CaptureCallbacks}, bytes={_txAudio.CaptureBytes}, visual pushes={_txAudio.Visual.PushCount}; FT-710 TX render requested={_txAudio.RadioOutputRequested}, active={_txAudio.RadioOutputActive}; self-heal recoveries={_txAudio.Recoveries}{(_txAudio.LastRecoveryFault is { } recoveryFault ? $" (last: {recoveryFault})" : "")}",
            $"Receive audio restarts this session: {_audio.Recoveries}"
        };
        return AudioDiagnostics.Build(version, identities, details,
            _audio.Events, _audioPreferences.RadioHardwareContainerId);
    }

    /// <summary>
    /// Only the two listed kinds get a positive wording; every other kind is reported as NOT FOUND.
    /// </summary>
    private static string DescribeRadioReportStatus(RadioEndpointStatus status) => status.Kind switch
    {
        RadioEndpointStatusKind.UsbAudioActive => "ACTIVE (IDENTITY UNVERIFIED)",
        RadioEndpointStatusKind.Ft710Verified => "OK (FT-710 VERIFIED)",
        _ => "NOT FOUND"
    };

    /// <summary>
    /// Gathers radio, audio, scope, remote, technical-setting, log-file and CAT-sharing state into
    /// one DiagnosticSnapshot. Renderer facts come in as parameters because they are measured by
    /// the caller.
    /// </summary>
    internal DiagnosticSnapshot CreateDiagnosticSnapshot(
        bool direct3DEnabled, string? rendererError, string? layeredError,
        long presentedFrames, double uploadLatencyMs)
    {
        // Time of the last CAT activity. It scans the traffic newest first for a RADIO entry with
        // direction → or ✓ whose text does not contain TIMEOUT, and is null when there is none.
        DateTimeOffset? lastCat = CatTraffic.Snapshot().Reverse()
            .FirstOrDefault(entry => entry.Client == "RADIO" &&
                (entry.Direction == "→" || entry.Direction == "✓") &&
                !entry.Text.Contains("TIMEOUT", StringComparison.OrdinalIgnoreCase))?.Timestamp;
        var scopeHealth = _localSvc.ScopeHealth;
        DateTimeOffset? lastGenuineFrame;
        double frameRate;
        // Both scope values are read under _scopeDiagnosticGate, so the last-frame time and the
        // frame rate are taken together.
        lock (_scopeDiagnosticGate)
        {
            lastGenuineFrame = _lastGenuineScopeFrame;
            frameRate = _scopeApproximateFrameRate;
        }
        var radio = new RadioDiagnosticState(
            _state.Connected, _state.Model, SelectedPort?.Device ?? "", SelectedBaud,
            _state.Port, _state.Baud, StatusText, lastCat, _state.LastError,
            null, _state.Ptt, _state.Mode ?? "", ActiveVfoHz, _state.TxBpf);
        var audio = new AudioDiagnosticState(
            SelectedRadioInput?.Id, SelectedRadioOutput?.Id,
            SelectedMicrophone?.Id, SelectedSpeaker?.Id,
            _audio.ResolvedRadioInputDeviceId, _txAudio.ResolvedRadioOutputDeviceId,
            _audioPreferences.RadioHardwareContainerId, _audio.IsRunning,
            _txAudio.IsRunning, _txAudio.RadioOutputActive,
            _audio.CaptureCallbacks, _audio.CaptureBytes,
            _txAudio.CaptureCallbacks, _txAudio.CaptureBytes,
            UsbAudioCompatibilityMode,
            RadioRxSetupStatus, RadioTxSetupStatus, _audio.Status,
            _txAudio.Status, _audio.Events.TakeLast(50).ToArray());
        // The scope centre is the window midpoint when the left edge is positive and the right
        // edge is above it. Example: 14,000,000 and 14,100,000 give 14,050,000. Otherwise the
        // centre is the active VFO or 0, and the span is clamped at 0.
        var scope = new ScopeDiagnosticState(
            scopeHealth.Running, scopeHealth.Status, scopeHealth.Frames,
            lastGenuineFrame, frameRate, _state.ScopeWinLeft, _state.ScopeWinRight,
            _state.ScopeWinLeft is > 0 and var left &&
            _state.ScopeWinRight > left
                ? (left + _state.ScopeWinRight) / 2
                : ActiveVfoHz ?? 0,
            Math.Max(0, _state.ScopeWinRight - _state.ScopeWinLeft),
            direct3DEnabled, direct3DEnabled ? "D3D" : "WPF fallback",
            direct3DEnabled ? "Succeeded" : string.IsNullOrWhiteSpace(rendererError)
                ? "Not active" : "Failed; WPF fallback active",
            "Collected by scope collector", "11_0 (requested)",
            string.Join(" | ", new[] { rendererError, layeredError }
                .Where(value => !string.IsNullOrWhiteSpace(value))),
            WaterfallSamplingSetting.Current.ToString(),
            RenderFrameRateSetting.Fps, RenderFrameRateSetting.LayeredRenderer);
        // On the station side, the direct host is used when one exists, otherwise the relay host.
        var effectiveRemote = _directStationRemote ?? _stationRemote;
        bool remoteClientRole = IsRemoteMode;
        // A client reports its transport from UseDirectRemote. A station prefers Direct/VPN over
        // Relay, and it is Local when neither kind of hosting is on.
        string transport = IsRemoteMode
            ? UseDirectRemote ? "Direct/VPN" : "Relay"
            : DirectHostingEnabled ? "Direct/VPN" : RemoteHostingEnabled ? "Relay" : "Local";
        // In the client role, connection and socket flags come from the client control/media
        // objects and count as false when those are null. Otherwise they come from the station
        // host.
        var remote = new RemoteDiagnosticState(
            RemoteModeEnabled: IsRemoteMode || RemoteHostingEnabled || DirectHostingEnabled,
            Mode: transport,
            Role: IsRemoteMode ? "Client" : RemoteHostingEnabled || DirectHostingEnabled ? "Station" : "Local",
            Connected: IsRemoteMode ? RemoteConnected : effectiveRemote.IsPaired,
            ControlSocketConnected: remoteClientRole ? _remoteControl?.IsConnected == true : effectiveRemote.ControlSocketConnected,
            AudioSocketConnected: remoteClientRole ? _remoteMedia?.AudioSocketConnected == true : effectiveRemote.AudioSocketConnected,
            ScopeSocketConnected: remoteClientRole ? _remoteMedia?.ScopeSocketConnected == true : effectiveRemote.ScopeSocketConnected,
            ReconnectCount: null,
            StationStatus: effectiveRemote.Status,
            ClientStatus: _remoteClientStatus,
            LastError: _state.LastError,
            PttLeaseActive: remoteClientRole ? _remoteSession?.TransmitPending == true : effectiveRemote.PttLeaseActive,
            RxAudioStreaming: remoteClientRole
                ? _remoteMedia?.AudioStatus ?? "Not connected"
                : _audio.IsRunning ? "Station RX audio bridge running" : "Not streaming",
            TxAudioStreaming: remoteClientRole
                ? _remoteMedia?.MicrophoneStatus ?? "Not connected"
                : effectiveRemote.RemoteTxAudioStatus,
            TxPacketsSent: _remoteMedia?.TxPacketsSent ?? 0,
            LastTxPacket: _remoteMedia?.LastTxPacketUtc is { } sent && sent != default
                ? new DateTimeOffset(sent, TimeSpan.Zero) : null);
        // Endpoint IDs appear here only as DiagnosticRedactor hashes, while the audio state above
        // carries the raw IDs.
        var technical = new Dictionary<string, object?>
        {
            ["CatPort"] = SelectedPort?.Device,
            ["CatBaud"] = SelectedBaud,
            ["RadioRxEndpointHash"] = DiagnosticRedactor.HashIdentifier(SelectedRadioInput?.Id),
            ["RadioTxEndpointHash"] = DiagnosticRedactor.HashIdentifier(SelectedRadioOutput?.Id),
            ["MicrophoneEndpointHash"] = DiagnosticRedactor.HashIdentifier(SelectedMicrophone?.Id),
            ["SpeakerEndpointHash"] = DiagnosticRedactor.HashIdentifier(SelectedSpeaker?.Id),
            ["UsbAudioCompatibilityMode"] = UsbAudioCompatibilityMode,
            ["Renderer"] = scope.Renderer,
            ["WaterfallSampling"] = WaterfallSamplingSetting.Current.ToString(),
            ["PresentationFps"] = RenderFrameRateSetting.Fps,
            ["LayeredRenderer"] = RenderFrameRateSetting.LayeredRenderer,
            ["ScopeSpeed"] = _state.ScopeSpeed,
            ["ScopePeak"] = _state.ScopePeak,
            ["ScopeColor"] = _state.ScopeColor,
            ["ScopeMode"] = _state.ScopeModeIdx,
            ["ScopeSpan"] = _state.ScopeSpanIdx,
            ["ScopeLevel"] = _state.ScopeLevel,
            ["RemoteMode"] = remote.Mode,
            ["RemoteRole"] = remote.Role,
            ["BuildFlavor"] = BuildFlavor.IsDev ? "DEV" : "Public",
            ["PublicUpdaterEnabled"] = UpdateService.PublicUpdatesEnabled,
            ["UiFont"] = UiFontSetting.SelectedFont,
            ["UiFontSizePercent"] = UiFontSetting.SizePercent,
            ["PresentedFrames"] = presentedFrames,
            ["GpuUploadLatencyMs"] = uploadLatencyMs
        };
        // Log paths are built from the local application-data folder and the temp folder, and the
        // same 256 * 1024 value is passed for every source.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string temp = Path.GetTempPath();
        var logSources = new[]
        {
            new DiagnosticLogSource("cat.log", Path.Combine(local, "FT710Remote", "cat.log"), 256 * 1024),
            new DiagnosticLogSource("cw-diag.log", Path.Combine(local, "FT710Remote", "cw-diag.log"), 256 * 1024),
            new DiagnosticLogSource("event-chain.log", Path.Combine(temp, "ft710_event_chain.log"), 256 * 1024),
            new DiagnosticLogSource("cat-state.log", Path.Combine(temp, "ft710_cat_state.log"), 256 * 1024),
            new DiagnosticLogSource("scope-reader.log", Path.Combine(temp, "ft710_scope_reader.log"), 256 * 1024),
            new DiagnosticLogSource("scope-calibration.log", Path.Combine(temp, "ft710_scope_calibration.log"), 256 * 1024),
            new DiagnosticLogSource("scope-gpu.log", ScopeGpuLog.Path, 256 * 1024),
            new DiagnosticLogSource("session.log", SessionRecorder.LogPath, 256 * 1024),
            new DiagnosticLogSource("previous-session.log", SessionRecorder.PreviousLogPath, 256 * 1024),
            new DiagnosticLogSource("previous-session-windows-events.txt", SessionRecorder.EvidencePath, 256 * 1024),
            new DiagnosticLogSource("crash.log", Path.Combine(local, "FT710Remote", "crash.log"), 256 * 1024)
        };
        // CAT-sharing state: rigctl and raw TCP ports with listening status and client counts,
        // queue depth and age, reconnects, and timing snapshots. The baud falls back to the
        // selected baud, and the port reads "Unavailable" when blank.
        var catShare = new CatShareDiagnosticState(
            _catShareSettings.TcpPort,
            _rigctlServer.IsListening ? "Listening" : "Inactive",
            _catShareSettings.RawTcpPort,
            _catTcpServer.IsListening ? "Listening" : "Inactive",
            _rigctlServer.ConnectedClients,
            _catTcpServer.ConnectedClients,
            _state.Baud ?? SelectedBaud,
            string.IsNullOrWhiteSpace(_state.Port) ? "Unavailable" : _state.Port,
            _localSvc.CatQueueDepth,
            _localSvc.OldestQueuedCatCommandAgeMs,
            _localSvc.CoalescedCatPollCount,
            _localSvc.ReconnectCount,
            _catShareTiming.TimeoutCount,
            _catShareTiming.RetryCount,
            _catShareTiming.Snapshot(),
            _catShareTiming.StartupSnapshot(),
            _catShareTiming.LifecycleSnapshot(),
            _catShareTiming.StartupLifecycleSnapshot());

        return new DiagnosticSnapshot(radio, audio, scope, remote, technical, logSources)
        {
            CatShare = catShare
        };
    }

    /// <summary>
    /// Shown to the user. Listening on the radio's speaker overrides engine status only when there
    /// is no remote session.
    /// </summary>
    public string AudioStatus
    {
        get
        {
            // With Listen on Radio the radio's own speaker is the RX voice —
            // the PC path may be idle. Remote listening status wins.
            if (ListenOnRadio && _remoteMedia is null)
            {
                return "listening on the radio's own speaker - AF Gain sets the radio's volume";
            }
            // A remote session's status takes priority over the local engine status.
            return _remoteMedia?.AudioStatus ?? _audio.Status;
        }
    }

    /// <summary>
    /// Audio toggles need a connection, local-audio support, no TX-audio switch in progress, and no
    /// transmit.
    /// </summary>
    public bool AudioSwitchesEnabled => IsConnected && _svc.SupportsLocalAudio && !_txAudioBusy && !IsTx;

    public bool CanChangeUsbAudioCompatibility => !_txAudioBusy && !IsTx;

    public bool UsbAudioCompatibilityMode
    {
        get => _audioPreferences.UsbAudioCompatibilityMode;
        set
        {
            // Setting the current value, or setting it during TX or a TX-audio switch, is ignored
            // without a notification.
            if (_audioPreferences.UsbAudioCompatibilityMode == value ||
                !CanChangeUsbAudioCompatibility)
            {
                return;
            }

            // Turning the mode off while the PC mic is live needs PrepareUsbModulationSource to
            // succeed. If it fails, the preference is unchanged and the notification makes a bound
            // toggle snap back.
            if (!value && _txAudioEnabled && IsConnected &&
                !PrepareUsbModulationSource())
            {
                OnChanged(nameof(UsbAudioCompatibilityMode));
                return;
            }

            _audioPreferences.UsbAudioCompatibilityMode = value;
            _audioPreferences.Save();
            // The preference is saved before the transmit engine is updated. The engine is then
            // re-applied to the current PTT/VOX state so the new deferral takes effect at once.
            _txAudio.DeferOutputUntilTx = value;
            if (_txAudioEnabled && IsConnected)
            {
                _txAudio.SetTransmitState(_state.Ptt, _state.VoxOn && _txAudioEnabled);
                // When the mode is switched on without VOX, the mic source is restored.
                if (value && !_state.VoxOn)
                {
                    RestoreMicSource("PC microphone stop");
                }
            }

            OnChanged(nameof(UsbAudioCompatibilityMode));
            OnChanged(nameof(CanChangeUsbAudioCompatibility));
        }
    }

    public bool TxAudioEnabled
    {
        get => _txAudioEnabled;
        set
        {
            // Ignored during shutdown, or when the same value is already requested and either a
            // switch is in flight or the value is already applied. This stops repeated clicks from
            // piling up.
            if (_shutdown ||
                (_txAudioRequested == value && (_txAudioBusy || _txAudioEnabled == value)))
            {
                return;
            }

            if (value && !AudioSwitchesEnabled)
            {
                // Reports the first reason that fails, in this order: not connected, no local
                // audio, TX device not configured, then busy or transmitting.
                AudioActionMessage = !IsConnected
                    ? "PC Mic can't be enabled until the FT-710 is connected."
                    : !_svc.SupportsLocalAudio
                        ? "PC Mic isn't available in this connection mode."
                        : !RadioTxOk
                            ? "PC Mic can't be enabled because the FT-710 transmit-audio device is not configured."
                            : "PC Mic can't be enabled right now — the radio is transmitting or audio is switching.";
                // Notifying on a rejected set makes a bound checkbox show the unchanged value
                // again.
                OnChanged(nameof(TxAudioEnabled));
                return;
            }

            AudioActionMessage = null;
            // PC mic and radio mic are exclusive. Enabling the PC mic clears the radio-mic
            // preference directly, without a CAT write, unless a radio-mic switch is already
            // running.
            if (value && RadioMicEnabled && !_radioMicBusy)
            {
                _audioPreferences.RadioMicEnabled = false;
                OnChanged(nameof(RadioMicEnabled));
            }
            // The voice keyer is stopped on every accepted change, on or off.
            VoiceKeyer.Stop();
            _txAudioRequested = value;
            _txAudioEnabled = value;
            OnChanged(nameof(TxAudioEnabled));

            UpdateMicSliderRole();
            // While _preservePcMicPreferenceOnStop is set, the saved PC-mic preference is left as
            // it was.
            if (!_preservePcMicPreferenceOnStop)
            {
                _audioPreferences.PcMicrophoneEnabled = value;
                _audioPreferences.Save();
            }

            OnChanged(nameof(AudioDeviceSelectionEnabled));

            // When a TX-audio switch is in flight, UpdateTxAudioRoute is not called from this
            // setter.
            if (!_txAudioBusy)
            {
                UpdateTxAudioRoute();
            }
        }
    }

    public bool RadioMicEnabled
    {
        get => _audioPreferences.RadioMicEnabled;
        set
        {
            if (_audioPreferences.RadioMicEnabled == value || _radioMicBusy)
            {
                return;
            }

            // Unlike the PC mic, there is no separate TX-device check here; only the shared switch
            // conditions apply.
            if (!AudioSwitchesEnabled)
            {
                AudioActionMessage = !IsConnected
                    ? "Radio mic needs the FT-710 connected."
                    : "Radio mic can't change while transmitting or while audio is switching.";
                OnChanged(nameof(RadioMicEnabled));
                return;
            }

            AudioActionMessage = null;
            _audioPreferences.RadioMicEnabled = value;
            _audioPreferences.Save();
            OnChanged(nameof(RadioMicEnabled));
            // The preference is saved before the CAT write runs. If the write fails, it stays
            // saved and only a message is shown.
            SwitchRadioMic(value);
        }
    }

    /// <summary>
    /// Turns off the PC mic when needed, writes MOD SOURCE for each mode group off the UI thread,
    /// logs a note, and turns the PC mic back on when leaving radio mic.
    /// </summary>
    private async void SwitchRadioMic(bool radioMic)
    {
        // Let an in-flight TX-audio switch settle first.
        _radioMicBusy = true;
        try
        {
            if (radioMic)
            {
                TxAudioEnabled = false;
                // Waits up to 60 × 50 ms = 3 s for the PC mic to finish shutting down, then
                // carries on even if it has not.
                for (int w = 0; w < 60 && (_txAudioBusy || _txAudioRequested); w++)
                {
                    await System.Threading.Tasks.Task.Delay(50);
                }
            }

            // 0 selects the radio's MIC jack and 1 selects USB, as the note strings below
            // describe.
            int source = radioMic ? 0 : 1;
            // The MOD SOURCE setting is per mode group, so each group gets its
            // own write.
            bool ok = await System.Threading.Tasks.Task.Run(() =>
            {
                // Nothing is written while disconnected or transmitting.
                if (!_svc.State.Connected || _svc.State.Ptt) { return false; }
                bool sent = true;
                foreach (string group in RadioMicModeGroups)
                {
                    // The non-short-circuit &= writes every group even after a failure, and the
                    // result is true only if all writes succeeded.
                    sent &= _svc.SetModSource(source, group);
                }

                return sent;
            });
            // The note is logged whether or not the write succeeded.
            _audio.Note(radioMic
                ? "Radio mic (FT-710 MIC jack): MOD SOURCE MIC for SSB/AM/FM, PC mic off"
                : "Radio mic off: MOD SOURCE USB for SSB/AM/FM, PC mic on");
            if (!ok)
            {
                AudioActionMessage =
                    "The radio's MOD SOURCE could not be changed. Check the CAT connection and try again.";
            }

            // Leaving radio-mic mode turns the PC mic back on even when the write failed. That
            // setter can still reject it and show its own message.
            if (!radioMic)
            {
                TxAudioEnabled = true;
            }
        }
        finally
        {
            // Cleared in finally, so a failed or thrown switch does not block later radio-mic
            // changes.
            _radioMicBusy = false;
        }
    }
}
