/*
 * Runs the transmit audio side of the main view model. It switches PC microphone capture and the
 * radio's USB modulation source on and off, and it applies eSSB presets, the FM mic profile, the
 * TX voice chain and the SSB voice profiles. UpdateTxAudioRoute does the start and stop work on a
 * pool thread and loops until the result matches the latest request. PTT preparation reuses
 * PrepareUsbModulationSource and RestoreMicSource. eSSB and SSB profile writes go through
 * _bandTransitions.SubmitOrdered under _radioTransitionGate, and their results return to the UI
 * through ApplyOnUi. Most setters save _audioPreferences right after a change.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FT710Remote.Infrastructure;
using FT710Remote.Protocol;
using FT710Remote.Radio;
using FT710Remote.Audio;
using FT710Remote.Remote;

namespace FT710Remote.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Sets the busy flags first and raises change notifications for every dependent property,
        /// so bound controls reflect the switch while it runs. The finally block clears the flags
        /// and raises the same notifications, including after the early return on shutdown.
        /// </summary>
        private async void UpdateTxAudioRoute()
        {
            // TxAudioStatus reads this flag to show "Starting…" or "Stopping…" until the finally
            // block clears it.
            _txAudioBusy = true;
            OnChanged(nameof(CanPtt));
            VoiceKeyer.AudioRouteChanging = true;
            OnChanged(nameof(AudioSwitchesEnabled));
            OnChanged(nameof(AudioDeviceSelectionEnabled));
            OnChanged(nameof(CanChangeUsbAudioCompatibility));
            OnChanged(nameof(TxAudioStatus));
            CommandManager.InvalidateRequerySuggested();
            try
            {
                // The loop runs again when the request changed during the await, so the final
                // route follows the latest toggle rather than the first.
                while (!_shutdown)
                {
                    // Snapshot of the request; it is compared with _txAudioRequested again after
                    // the await.
                    var target = _txAudioRequested;
                    // The mode is captured before preparation so that a mode change during the
                    // work aborts the start (see the check further down).
                    var routeMode = _svc.State.Mode;
                    ApplyMicDrive();
                    if (_svc.SupportsLocalAudio)
                        _txAudio.SetTransmitState(_state.Ptt, target && _state.VoxOn);
                    _txRoutingTask = Task.Run(() =>
                    {
                        try
                        {
                            if (target)
                            {
                                // Returns false without setting an error, so TxAudioStatus then
                                // shows _txAudio.Status or an older error. A start is refused
                                // while the radio is keyed or disconnected.
                                if (_shutdown || !_svc.State.Connected || _svc.State.Ptt) return false;
                                // In USB compatibility mode without VOX, nothing is prepared here.
                                // That leaves preparation to PreparePcMicForTransmit, which calls
                                // PrepareUsbModulationSource without checking compatibility mode.
                                if (!UsbAudioCompatibilityMode || _state.VoxOn)
                                {
                                    // PrepareUsbModulationSource sets _txRouteError on each false
                                    // return, so the thrown message carries that reason into the
                                    // catch below.
                                    if (!PrepareUsbModulationSource())
                                        throw new InvalidOperationException(
                                            _txRouteError ?? "Could not prepare USB microphone route.");
                                }
                                // Rechecked after preparation because it may take time: a
                                // shutdown, disconnect or mode change meanwhile, or a failed
                                // capture start, throws with the capture status as the message.
                                if (_shutdown || !_svc.State.Connected ||
                                    _svc.State.Mode != routeMode || !_txAudio.Start())
                                    throw new InvalidOperationException(_txAudio.Status);
                                _txRouteError = null;
                                return true;
                            }
                            // A successful stop still falls through to return false, which then
                            // makes the commit below record the route as off.
                            _txAudio.Stop();
                            RestoreMicSource();
                            _txRouteError = null;
                        }
                        catch (Exception ex)
                        {
                            // Any failure stops capture and restores the mic source, so a
                            // half-prepared route is undone before returning false.
                            _txRouteError = ex.Message;
                            _txAudio.Stop();
                            RestoreMicSource();
                        }
                        return false;
                    });
                    var succeeded = await _txRoutingTask;
                    _audio.Note(target
                        ? (succeeded ? $"PC mic switched on: {_txAudio.Status}" : $"PC mic failed to start: {_txRouteError}")
                        : "PC mic switched off");
                    if (_shutdown) return;
                    // Example: the user enables, then disables before the start finishes. Target
                    // true no longer equals requested false, so the loop runs again and stops the
                    // route. A start that succeeds after the link dropped also loops, with the
                    // request forced to false.
                    if (target != _txAudioRequested || (succeeded && !IsConnected))
                    {
                        if (!IsConnected) _txAudioRequested = false;
                        continue;
                    }
                    // Both fields take the outcome, so a failed start clears the request too and
                    // the toggle shows off.
                    _txAudioEnabled = _txAudioRequested = succeeded;
                    OnChanged(nameof(TxAudioEnabled));
                    UpdateMicSliderRole();
                    break;
                }
            }
            finally
            {
                _txAudioBusy = false;
                VoiceKeyer.AudioRouteChanging = false;
                AudioSetupChanged();
                OnChanged(nameof(AudioSwitchesEnabled));
                OnChanged(nameof(AudioDeviceSelectionEnabled));
                OnChanged(nameof(CanChangeUsbAudioCompatibility));
                OnChanged(nameof(TxAudioStatus));
                OnChanged(nameof(CanPtt));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Restores the modulation source session first, then resets the USB route object. Both
        /// catch paths in this file and the stop path call this.
        /// </summary>
        private void RestoreMicSource(string reason = "PC microphone stop")
        {
            _modSourceSession.Restore(reason);
            _usbRoute.Reset();
        }

        /// <summary>
        /// Returns true when there is nothing to prepare: the PC mic is off or there is no local
        /// audio. Returns false and logs when capture is not running. Otherwise it prepares the USB
        /// source and switches capture into the transmit state.
        /// </summary>
        private bool PreparePcMicForTransmit()
        {
            if (!_txAudioEnabled || !_svc.SupportsLocalAudio)
                return true;
            if (!_txAudio.IsRunning)
            {
                _txRouteError = "PC microphone capture is not armed.";
                _audio.Note($"PTT blocked: {_txRouteError}");
                return false;
            }
            try
            {
                // A false here needs no cleanup in this method; PrepareUsbModulationSource has
                // already logged the failure and restored the source when that was needed.
                if (!PrepareUsbModulationSource())
                    return false;
                // A refused transmit state becomes an exception, so the catch below logs it and
                // restores the mic source.
                if (!_txAudio.SetTransmitState(true, _state.VoxOn))
                    throw new InvalidOperationException(_txAudio.Status);
                _txRouteError = null;
                return true;
            }
            catch (Exception ex)
            {
                _txRouteError = ex.Message;
                _audio.Note($"PC mic TX preparation failed: {ex.Message}");
                RestoreMicSource();
                return false;
            }
        }

        /// <summary>
        /// Returns true early when the PC mic is off, local audio is missing, or the route is
        /// already prepared for the current mode. A null mode reaches IsPrepared as "", and then
        /// throws inside the try, which takes the general failure path.
        /// </summary>
        private bool PrepareUsbModulationSource()
        {
            var mode = _svc.State.Mode;
            if (!_txAudioEnabled || !_svc.SupportsLocalAudio ||
                _usbRoute.IsPrepared(mode ?? ""))
                return true;
            try
            {
                if (string.IsNullOrWhiteSpace(mode))
                    throw new InvalidOperationException("Radio mode is unavailable.");
                _usbRoute.Prepare(mode);
                return true;
            }
            catch (ModulationChangeDeferredException ex)
            {
                // A deferred change only records and logs the reason; unlike other failures it
                // does not call RestoreMicSource.
                _txRouteError = ex.Message;
                _audio.Note($"USB modulation-source preparation deferred: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                _txRouteError = ex.Message;
                _audio.Note($"USB modulation-source preparation failed: {ex.Message}");
                RestoreMicSource();
                return false;
            }
        }

        public double UsbModGain
        {
            get => _audioPreferences.UsbModGain;
            set
            {
                // Rounds, then clamps to 0–100. For example, 37.6 becomes 38, 120 becomes 100 and
                // -5 becomes 0. An unchanged result returns before saving.
                var gain = (int)Math.Clamp(Math.Round(value), 0, 100);
                if (_audioPreferences.UsbModGain == gain) return;
                _audioPreferences.UsbModGain = gain;
                _audioPreferences.Save();
                OnChanged(nameof(UsbModGain));
                OnChanged(nameof(UsbModGainText));
                // The value reaches the radio only while the PC mic is on and connected. With the
                // FM profile it goes through _usbRoute with fmGainChanged false; otherwise it is
                // sent directly with the current mode.
                if (!_txAudioEnabled || !IsConnected) return;
                if (FmAudioProfileEnabled) _usbRoute.ApplyGainChange(_svc.State.Mode ?? "", false);
                else _svc.SetUsbModGain(gain, _svc.State.Mode);
            }
        }

        public string UsbModGainText => _audioPreferences.UsbModGain.ToString();
        public bool FmAudioProfileEnabled => IsDevBuild;

        /// <summary>
        /// False whenever the local service has a mock backend, which disables every eSSB action
        /// and auto-restore in this file.
        /// </summary>
        private bool EssbApplies => _localSvc.MockForTesting == null;

        public string EssbStatus
        {
            get => _essbStatus;
            private set { _essbStatus = value; OnChanged(nameof(EssbStatus)); }
        }

        /// <summary>
        /// Index 0 is Off; these two flags are always complements of each other.
        /// </summary>
        public bool EssbPresetOn => _essbPresetIndex != 0;
        public bool EssbPresetOff => _essbPresetIndex == 0;

        /// <summary>
        /// Any index other than Off and Broadcast shows the radio-only 4K badge.
        /// </summary>
        public string EssbPresetBadge => (EssbPreset)_essbPresetIndex switch
        {
            EssbPreset.Off => "",
            EssbPreset.Broadcast => "eSSB BROADCAST",
            _ => "eSSB RADIO-ONLY 4K"
        };

        public string SsbVoiceProfileShown => EssbPresetOn
            ? "Paused: the eSSB preset sets the radio's voice settings. Set eSSB preset to Off to use RAGCHEW/DX again."
            : SsbVoiceProfileStatus;
        /// <summary>
        /// Raises change notifications for everything derived from _essbPresetIndex. It is also
        /// called on rejection so bound selectors snap back to the stored index.
        /// </summary>
        private void NotifyEssbPresetShown()
        {
            OnChanged(nameof(EssbPresetIndex));
            OnChanged(nameof(EssbPresetOn));
            OnChanged(nameof(EssbPresetOff));
            OnChanged(nameof(EssbPresetBadge));
            OnChanged(nameof(SsbVoiceProfileShown));
        }

        // The setter only queues the apply/verify sequence for the chosen preset.
        public int EssbPresetIndex
        {
            get => _essbPresetIndex;
            set
            {
                // Out-of-range or unchanged values are ignored. The setter never stores the index
                // itself; QueueEssbPreset does that after its checks pass.
                if (value < 0 || value >= EssbPresetOptions.Count || value == _essbPresetIndex)
                    return;
                QueueEssbPreset((EssbPreset)value);
            }
        }

        private void QueueEssbPreset(EssbPreset preset)
        {
            // Presets require the local, non-mock backend and a live connection; a remote station
            // backend is rejected.
            if (!EssbApplies || !IsConnected || !ReferenceEquals(_svc.Backend, _localSvc))
            {
                EssbStatus = "Connect this PC to the FT-710 (not a remote station) first.";
                NotifyEssbPresetShown();
                return;
            }
            // Off is accepted in any mode, so a preset can always be cleared; the other presets
            // need USB or LSB.
            if (preset != EssbPreset.Off && _state.Mode is not ("USB" or "LSB"))
            {
                EssbStatus = "Switch the radio to USB or LSB first.";
                NotifyEssbPresetShown();
                return;
            }
            // Clearing this flag lets EnsureEssbForMode attempt an automatic restore again.
            _essbAutoRestoreFailed = false;
            _essbPresetIndex = (int)preset;
            NotifyEssbPresetShown();
            EssbStatus = preset == EssbPreset.Off ? "Restoring your settings…" : "Applying…";
            // Remember the operator's prior audio state once for the whole engagement so
            // leaving the preset restores it.
            if (preset != EssbPreset.Off)
            {
                // Because of ??=, moving from one preset to another keeps the very first snapshot.
                // For example, Broadcast then Radio-only later restores the state from before
                // Broadcast.
                _essbPreviousAudio ??= (_txAudioEnabled, RadioMicEnabled, TxVoiceChainEnabled);
                if (preset == EssbPreset.Broadcast)
                {
                    // Broadcast uses the PC voice chain: force it on and feed PC audio over USB.
                    TxVoiceChainEnabled = true;
                    // If the radio mic was on, only that switch is turned off; otherwise the PC
                    // mic is enabled directly.
                    if (RadioMicEnabled)
                        RadioMicEnabled = false;
                    else
                        TxAudioEnabled = true;
                }
                else
                {
                    // Radio-Only 4K is built around the radio MIC jack.
                    RadioMicEnabled = true;
                }
            }
            // Work runs in submission order and under the same lock as SSB profile writes. An
            // exception becomes a NotVerified result, so ReportEssb still runs and the UI resyncs.
            _bandTransitions.SubmitOrdered(() =>
            {
                EssbResult result;
                try
                {
                    lock (_radioTransitionGate)
                        result = _essbProfile.Apply(preset);
                }
                catch (Exception ex)
                {
                    result = new EssbResult(EssbOutcome.NotVerified, ex.Message, false);
                }
                ReportEssb(preset, result);
            });
        }

        private void ReportEssb(EssbPreset requested, EssbResult result)
        {
            // The when guard covers both Applied and Unchanged. Example: requesting Broadcast with
            // an Applied result and Wide false gives the Broadcast text plus "TX 50–3050 Hz (the
            // radio refused 50–4000)". Applied with Off requested falls to result.Detail.
            var message = result.Outcome switch
            {
                EssbOutcome.Applied or EssbOutcome.Unchanged when requested != EssbPreset.Off =>
                    (requested == EssbPreset.Broadcast
                        ? "Broadcast on: radio flat (PROC off, MIC EQ off), PC voice chain on"
                        : "Radio-only 4K on: radio MIC jack, PROC 25, MIC EQ on, P-EQ 100 Hz +3 · 3200 Hz +6")
                      + (result.Wide ? " · TX 50–4000 Hz." : " · TX 50–3050 Hz (the radio refused 50–4000)."),
                EssbOutcome.Unchanged or EssbOutcome.Restored =>
                    "Off: your TX bandwidth, processor and EQ settings are back (verified).",
                EssbOutcome.Deferred => "Waits until the radio stops transmitting; try again.",
                EssbOutcome.WrongMode => "Switch the radio to USB or LSB first.",
                _ => result.Detail
            };
            // The detail is logged whatever the outcome, while the status shows the friendlier
            // message.
            _audio.Note($"eSSB: {result.Detail}");
            // Once the profile is no longer active, the operator's previous audio state
            // (mic source / chain) is put back as well.
            var failed = result.Outcome is EssbOutcome.Deferred or EssbOutcome.WrongMode or
                EssbOutcome.Unreadable or EssbOutcome.NotVerified;
            // On failure, or when nothing is active, the selector follows the profile's real
            // state. After a success the index set by QueueEssbPreset stands.
            ApplyOnUi(() =>
            {
                EssbStatus = message;
                var shown = _essbProfile.IsActive ? (EssbPreset)_essbProfile.Applied : EssbPreset.Off;
                if (failed || shown == EssbPreset.Off)
                {
                    _essbPresetIndex = (int)shown;
                    NotifyEssbPresetShown();
                }
                if (!_essbProfile.IsActive)
                    RestoreEssbAudio();
            });
        }

        // Back to the audio state before the preset engaged; each setting is written only
        // when the operator's value differs.
        private async void RestoreEssbAudio()
        {
            if (_essbPreviousAudio is not (var previousTx, var previousRadioMic, var previousChain))
                return;
            _essbPreviousAudio = null;
            TxVoiceChainEnabled = previousChain;
            if (RadioMicEnabled != previousRadioMic)
            {
                RadioMicEnabled = previousRadioMic;
                // Wait (bounded) for the asynchronous mic-source change before
                // switching the PC path back.
                for (var i = 0; i < 100 && _radioMicBusy; i++)
                    await Task.Delay(DefaultRemotePcMicLevel);
            }
            // When the radio mic was the earlier source, the PC mic switch is left as it is.
            if (!previousRadioMic && TxAudioEnabled != previousTx)
                TxAudioEnabled = previousTx;
        }

        // Applies a pending startup Broadcast preset once the radio is on USB/LSB and not
        // transmitting, and restores the radio's settings when it leaves SSB.
        private void EnsureEssbForMode(IRadioSession radio)
        {
            if (_essbStartupBroadcastPending && !_essbProfile.IsActive &&
                ReferenceEquals(radio, _localSvc) && EssbApplies)
            {
                var startup = radio.State;
                if (startup.Connected && !startup.Ptt && startup.Mode is "USB" or "LSB")
                {
                    _essbStartupBroadcastPending = false;
                    ApplyOnUi(() =>
                    {
                        if (_essbPresetIndex == 0)
                            QueueEssbPreset(EssbPreset.Broadcast);
                    });
                    return;
                }
            }

            // Auto-restore stops after an unreadable or unverified result until QueueEssbPreset
            // clears _essbAutoRestoreFailed.
            if (!EssbApplies || !ReferenceEquals(radio, _localSvc) || !_essbProfile.IsActive ||
                _essbAutoRestoreFailed)
                return;
            var s = radio.State;
            if (!s.Connected || s.Ptt || string.IsNullOrWhiteSpace(s.Mode)) return;
            // In USB or LSB, a restore happens only when the profile is active but records Off as
            // applied. Outside SSB, for example in FM, it always restores with "leaving SSB for
            // FM".
            var startupVerification = s.Mode is "USB" or "LSB";
            if (startupVerification && _essbProfile.Applied != EssbPreset.Off)
                return;
            var result = _essbProfile.Restore(startupVerification
                ? "recovered after restart"
                : $"leaving SSB for {s.Mode}");
            if (result.Outcome is EssbOutcome.Unreadable or EssbOutcome.NotVerified)
                _essbAutoRestoreFailed = true;
            // An Unchanged result is not reported, so repeated calls with nothing to do stay
            // quiet.
            if (result.Outcome != EssbOutcome.Unchanged)
                ReportEssb(EssbPreset.Off, result);
        }

        // Puts the radio's voice settings back while the preset is engaged. Best-effort:
        // a failure is only logged.
        private void RestoreEssbProfile(string reason)
        {
            // Reports the result as an Off request, so ReportEssb also puts back the earlier audio
            // state when the profile is no longer active.
            if (!EssbApplies || !_essbProfile.IsActive) return;
            try
            {
                ReportEssb(EssbPreset.Off, _essbProfile.Restore(reason));
            }
            catch (Exception ex)
            {
                _audio.Note($"eSSB restore on {reason} failed: {ex.Message}");
            }
        }

        public bool TxVoiceChainEnabled
        {
            get => _audioPreferences.TxVoiceChainEnabled;
            set
            {
                if (_audioPreferences.TxVoiceChainEnabled == value) return;
                _audioPreferences.TxVoiceChainEnabled = value;
                _audioPreferences.Save();
                // Resyncs the shared chain with the current mode before notifying, so the status
                // text is already updated when bindings refresh.
                SyncTxVoiceChain(_state.Mode);
                OnChanged(nameof(TxVoiceChainEnabled));
            }
        }

        public TxVoiceParams TxVoiceParams
        {
            get => TxVoiceChainSettings.Shared.Params;
            set
            {
                // Preferences copy back from the shared settings after the set, so they hold
                // whatever the shared object keeps.
                TxVoiceChainSettings.Shared.Params = value;
                _audioPreferences.TxVoiceParams = TxVoiceChainSettings.Shared.Params;
                // Saving is debounced so dragging a control does not write on every step.
                _voiceParamsSave ??= new DispatcherTimer(
                    TimeSpan.FromMilliseconds(800),
                    DispatcherPriority.Background,
                    (_, _) =>
                    {
                        _voiceParamsSave.Stop();
                        _audioPreferences.Save();
                    },
                    Dispatcher.CurrentDispatcher);
                // Stop then Start restarts the 800 ms wait. Example: three sets 100 ms apart
                // produce one save 800 ms after the last. The timer is created once, on the first
                // caller's dispatcher.
                _voiceParamsSave.Stop();
                _voiceParamsSave.Start();
            }
        }

        public TxVoiceParams TxVoiceProfile(int slot)
        {
            // Missing slots are seeded once: slot 1 from the current parameters and slot 2 from
            // BrighterVoiceParams. Any slot number other than 1, such as 0 or 3, reads slot 2.
            if (_audioPreferences.TxVoiceProfile1 == null || _audioPreferences.TxVoiceProfile2 == null)
            {
                _audioPreferences.TxVoiceProfile1 ??= TxVoiceParams;
                _audioPreferences.TxVoiceProfile2 ??= BrighterVoiceParams;
                _audioPreferences.Save();
            }
            return (slot == 1 ? _audioPreferences.TxVoiceProfile1 : _audioPreferences.TxVoiceProfile2).Clamped();
        }

        public void LoadTxVoiceProfile(int slot)
        {
            // Goes through the TxVoiceParams setter, so the shared chain updates and the save is
            // debounced.
            TxVoiceParams = TxVoiceProfile(slot);
        }

        public void SaveTxVoiceProfile(int slot)
        {
            // Seeds both slots first. Without this, overwriting slot 2 could leave slot 1 empty,
            // to be seeded later from different parameters.
            TxVoiceProfile(slot);
            if (slot == 1)
                _audioPreferences.TxVoiceProfile1 = TxVoiceParams;
            else
                _audioPreferences.TxVoiceProfile2 = TxVoiceParams;
            _audioPreferences.Save();
        }

        public TxVoiceBandwidth TxVoiceBandwidth => TxVoiceChainSettings.Shared.Bandwidth;
        public bool TxVoiceSsbActive => TxVoiceChainSettings.Shared.SsbActive;

        private void SyncTxVoiceChain(string mode)
        {
            var chain = TxVoiceChainSettings.Shared;
            var ssb = mode is "USB" or "LSB";
            // In a dev build the chain is active in SSB even with voice disabled, giving
            // "Protection only". In a release build with it disabled, USB shows "Off".
            var active = ssb && (IsDevBuild || _audioPreferences.TxVoiceChainEnabled);
            // Only _txBpfIndex 5 selects Wide; every other index uses the enum's default value.
            var bandwidth = _txBpfIndex == 5 ? TxVoiceBandwidth.Wide : default;
            chain.Bandwidth = bandwidth;
            chain.VoiceEnabled = _audioPreferences.TxVoiceChainEnabled;
            chain.SsbActive = active;
            var status = !active
                ? (ssb ? "Off: PC TX audio passes through unchanged." : "Not in SSB: PC TX audio passes through unchanged.")
                : (chain.VoiceEnabled ? "Voice EQ + compressor on" : "Protection only (HPF, LPF, limiter)")
                  + (bandwidth == TxVoiceBandwidth.Wide
                      ? " · 4K shape: presence 3650 Hz, LPF 3950 Hz"
                      : " · 3K shape: presence 2750 Hz, LPF 3000 Hz");
            // The notification is raised only when the text actually changes.
            if (status != TxVoiceChainStatus)
            {
                TxVoiceChainStatus = status;
                OnChanged(nameof(TxVoiceChainStatus));
            }
        }

        public double FmUsbModGain
        {
            get => _audioPreferences.FmUsbModGain;
            set
            {
                // Same rounding and 0–100 clamp as UsbModGain; for example, 99.5 becomes 100.
                var gain = (int)Math.Clamp(Math.Round(value), 0, 100);
                if (_audioPreferences.FmUsbModGain == gain) return;
                _audioPreferences.FmUsbModGain = gain;
                _audioPreferences.Save();
                OnChanged(nameof(FmUsbModGain));
                OnChanged(nameof(FmUsbModGainText));
                // While the FM profile is enabled, sliding re-applies the FM value immediately.
                if (FmAudioProfileEnabled && _txAudioEnabled && IsConnected)
                    _usbRoute.ApplyGainChange(_svc.State.Mode ?? "", fmGainChanged: true);
            }
        }

        public string FmUsbModGainText => _audioPreferences.FmUsbModGain.ToString();

        /// <summary>
        /// Needs both the FM profile feature and a non-mock local backend.
        /// </summary>
        private bool FmMicProfileApplies =>
            FmAudioProfileEnabled && _localSvc.MockForTesting == null;

        public string FmProfileStatus
        {
            get => _fmProfileStatus;
            private set
            {
                if (_fmProfileStatus == value) return;
                _fmProfileStatus = value;
                OnChanged(nameof(FmProfileStatus));
            }
        }

        private void ReportFmProfile(FmMicProfileResult result)
        {
            // The Applied message lists the FM MIC EQ bands. The "+0;-0;0" format always signs the
            // level: 3 gives "+3", -2 gives "-2" and 0 gives "0".
            var message = result.Outcome switch
            {
                FmMicProfileOutcome.Applied =>
                    $"FM profile on: MIC EQ {string.Join(" · ", FmAudioProfile.MicEq.Select(b => $"{b.FreqHz} {b.LevelDb:+0;-0;0}"))}, MIC EQ ON (verified).",
                FmMicProfileOutcome.Restored => "Left FM: original MIC EQ and MIC settings restored (verified).",
                FmMicProfileOutcome.Deferred => "FM profile waits until the radio stops transmitting.",
                _ => $"FM profile: {result.Detail}"
            };
            _audio.Note(result.Detail);
            ApplyOnUi(() => FmProfileStatus = message);
        }

        private void RestoreFmMicProfile(string reason)
        {
            // Best-effort: does nothing unless the profile applies and is active, and only logs an
            // exception.
            if (!FmMicProfileApplies || !_fmMicProfile.IsActive)
                return;
            try { ReportFmProfile(_fmMicProfile.Restore(reason)); }
            catch (Exception ex) { _audio.Note($"FM profile restore on {reason} failed: {ex.Message}"); }
        }

        // Entering FM applies the FM mic profile; leaving FM restores the original MIC EQ
        // and MIC settings. The USB microphone route is then re-prepared for the new mode
        // when needed.
        private void EnsureFmAudioForMode(IRadioSession radio)
        {
            // Acts only for the local backend, and never while keyed, with transmit activity
            // pending, or with no mode.
            if (!FmAudioProfileEnabled || !ReferenceEquals(radio, _localSvc)) return;
            var state = radio.State;
            if (!state.Connected || state.Ptt || _localSvc.TransmitActivityPending ||
                string.IsNullOrWhiteSpace(state.Mode))
                return;
            if (FmMicProfileApplies)
            {
                // FM modes apply the profile; other modes restore it if it is active. Otherwise a
                // default result is used, which is reported only if its outcome differs from
                // Unchanged.
                var result = FmAudioProfile.AppliesTo(state.Mode)
                    ? _fmMicProfile.EnsureApplied()
                    : _fmMicProfile.IsActive
                        ? _fmMicProfile.Restore($"leaving FM for {state.Mode}")
                        : default(FmMicProfileResult);
                if (result.Outcome != FmMicProfileOutcome.Unchanged)
                    ReportFmProfile(result);
            }
            // Uses the same rule as UpdateTxAudioRoute: the USB route is not prepared in
            // compatibility mode without VOX.
            if (!_txAudioEnabled || !_svc.SupportsLocalAudio ||
                (UsbAudioCompatibilityMode && !_state.VoxOn))
                return;
            if (!_usbRoute.NeedsPreparationOnModeEntry(state.Mode)) return;
            if (PrepareUsbModulationSource())
                _audio.Note($"USB microphone route ready for {state.Mode}.");
        }

        private void QueueUsbRouteCheck()
        {
            if (!FmAudioProfileEnabled) return;
            // The backend is captured before the pool thread runs, so the check targets the
            // session that was current when it was queued.
            var radio = _svc.Backend;
            Task.Run(() =>
            {
                try { EnsureFmAudioForMode(radio); }
                catch (Exception ex) { _audio.Note($"USB microphone route check failed: {ex.Message}"); }
            });
        }

        private void UpdateMicSliderRole()
        {
            // While PC capture or a remote media session feeds the transmitter, the mic
            // slider drives the PC microphone; otherwise it shows the radio's own mic gain.
            var softwareOwned = _remoteMedia != null || _txAudioEnabled;
            // Returns when the slider already has the right role, so PcMicLevel is seeded and the
            // drive reapplied only on a switch.
            if (MicGain.SoftwareOnly == softwareOwned)
                return;
            if (softwareOwned)
            {
                if (!_audioPreferences.PcMicLevel.HasValue)
                {
                    // First seeding: a remote session uses DefaultRemotePcMicLevel; otherwise the
                    // current slider is rounded to even, so 42.5 gives 42 and 43.5 gives 44.
                    _audioPreferences.PcMicLevel = _remoteMedia != null
                        ? DefaultRemotePcMicLevel
                        : (int)Math.Round(MicGain.Value);
                    _audioPreferences.Save();
                }
                MicGain.SoftwareOnly = true;
                MicGain.Value = _audioPreferences.PcMicLevel.Value;
            }
            else
            {
                MicGain.SoftwareOnly = false;
                // Back on the radio, the slider is forced to the radio's mic_gain control value if
                // the state has one.
                if (_svc.State.Controls.TryGetValue("mic_gain", out var radioPercent))
                    MicGain.ApplyFromState(radioPercent, force: true);
            }
            ApplyMicDrive();
        }

        private RemoteAudioQuality RemoteQuality =>
            RemoteAudioQualityInfo.Parse(_audioPreferences.RemoteAudioQuality);

        public int RemoteAudioQualityIndex
        {
            get => (int)RemoteQuality;
            set
            {
                // Clamped to the three enum values, so 5 becomes 2. The value is stored by name
                // and pushed to the live media session and the remote session.
                var quality = (RemoteAudioQuality)Math.Clamp(value, 0, 2);
                if (quality == RemoteQuality) return;
                _audioPreferences.RemoteAudioQuality = quality.ToString();
                _audioPreferences.Save();
                var media = _remoteMedia;
                if (media != null)
                    media.TransmitQuality = quality;
                _remoteSession?.RequestReceiveQuality(quality);
                OnChanged(nameof(RemoteAudioQualityIndex));
            }
        }

        public int RemoteTransmitLimitIndex
        {
            // Gives -1 when the saved minutes are not among the options.
            get => Array.IndexOf(
                RemoteTransmitLimitSetting.MinuteOptions,
                RemoteTransmitLimitSetting.Minutes);
            set
            {
                var values = RemoteTransmitLimitSetting.MinuteOptions;
                // The uint cast rejects negatives and values that are too large in one comparison,
                // because -1 becomes 4294967295.
                if ((uint)value >= (uint)values.Length) return;
                RemoteTransmitLimitSetting.Save(values[value]);
                OnChanged(nameof(RemoteTransmitLimitIndex));
            }
        }

        private void ApplyMicDrive()
        {
            // Example: a slider value of 50 gives 0.5 × 12 = 6.0, and 150 clamps to 100, giving
            // 12. The same drive goes to local capture and to any remote media session.
            var drive = (float)(Math.Clamp(MicGain.Value, 0, 100) / 100 * 12);
            _txAudio.Gain = drive;
            if (_remoteMedia is not null)
                _remoteMedia.MicrophoneGain = drive;
        }

        public string TxAudioStatus
        {
            get
            {
                // A remote media session takes precedence over the local route status.
                if (_remoteMedia is not null)
                {
                    if (_remoteMedia.TxPacketsSent == 0)
                        return IsTx
                            ? "no microphone audio sent — check the PC microphone"
                            : $"ready · {_remoteMedia.MicrophoneStatus}";
                    // Past 600 ms since the last packet, the status shows idle. Example: 2.4 s ago
                    // reads "last sent 2s ago", and 2.6 s reads "3s".
                    if (DateTime.UtcNow - _remoteMedia.LastTxPacketUtc >= TimeSpan.FromMilliseconds(600))
                        return $"idle · last sent {(DateTime.UtcNow - _remoteMedia.LastTxPacketUtc).TotalSeconds:0}s ago · {_remoteMedia.TxPacketsSent} packets";
                    return $"sending to station · {_remoteMedia.TxPacketsSent} packets · {_remoteMedia.MicrophoneStatus}";
                }
                if (_txAudioBusy) return _txAudioRequested ? "Starting microphone routing…" : "Stopping microphone routing…";
                // A route error hides the capture status until a successful start or stop clears
                // it.
                return _txRouteError ?? _txAudio.Status;
            }
        }

        public bool SsbVoiceProfileEnabled => IsDevBuild && IsConnected && _state.Mode is "USB" or "LSB";

        public string SelectedSsbProfile
        {
            get => _selectedSsbProfile;
            set
            {
                var profile = NormalizeSsbProfile(value);
                // Reselecting the same profile is a no-op, unless a request is still pending; then
                // it queues again.
                if (profile == _selectedSsbProfile && _requestedSsbProfile is null)
                    return;
                // When the profile can be applied now, _selectedSsbProfile is not changed here
                // before the queued apply runs. Otherwise the choice is stored and saved for
                // later.
                if (SsbVoiceProfileEnabled)
                    QueueSsbVoiceProfile(ProfileFor(profile));
                else
                {
                    SetSelectedSsbProfile(profile);
                    _audioPreferences.LastSsbVoiceProfile = profile;
                    _audioPreferences.Save();
                    _ssbProfileAppliedMode = null;
                    SsbVoiceProfileStatus =
                        $"{Friendly(profile)} will apply when connected in SSB.";
                }
            }
        }

        public bool IsRagchewSelected => _selectedSsbProfile == "RAGCHEW";
        public bool IsDxSelected => _selectedSsbProfile == "DX";

        // Checkbox binding: checked = DX, unchecked = RAGCHEW.
        public bool SsbProfileIsDx
        {
            get => _selectedSsbProfile == "DX";
            // The checkbox goes through SelectedSsbProfile, so it follows the same queue-or-store
            // rules.
            set => SelectedSsbProfile = value ? "DX" : "RAGCHEW";
        }

        public string SsbVoiceProfileStatus
        {
            get => _ssbVoiceProfileStatus;
            private set
            {
                if (_ssbVoiceProfileStatus == value) return;
                _ssbVoiceProfileStatus = value;
                OnChanged(nameof(SsbVoiceProfileStatus));
                OnChanged(nameof(SsbVoiceProfileShown));
            }
        }

        public ICommand ApplyRagchewProfileCommand { get; }
        public ICommand ApplyDxProfileCommand { get; }

        private void QueueSsbVoiceProfile(SsbVoiceProfile profile)
        {
            // Blocked while eSSB is active. The notifications make the checkbox and radio buttons
            // snap back to the unchanged selection.
            if (_essbProfile.IsActive)
            {
                SsbVoiceProfileStatus = "An eSSB preset is on. Switch it Off first; it restores your settings.";
                OnChanged(nameof(SsbProfileIsDx));
                OnChanged(nameof(IsRagchewSelected));
                OnChanged(nameof(IsDxSelected));
                return;
            }
            // A profile drive goes through UsbModGain, so it is rounded, clamped, saved and
            // possibly sent to the radio before the queued write.
            if (profile.UsbDrive is { } drive)
                UsbModGain = drive;
            var radio = _svc.Backend;
            // The backend, session generation and VFO are captured now. The queued work applies
            // only if all three still match and the radio is in USB or LSB.
            var generation = Volatile.Read(ref _radioSessionGeneration);
            var requestedVfo = RequestedOperatingVfo;
            var request = ++_ssbProfileRequestVersion;
            _requestedSsbProfile = profile.Name;
            _bandTransitions.SubmitOrdered(() =>
            {
                var applied = false;
                lock (_radioTransitionGate)
                {
                    if (TransitionContextCurrent(radio, generation) &&
                        radio.State.Mode is "USB" or "LSB" &&
                        radio.State.ActiveVfo == requestedVfo)
                    {
                        applied = ApplySsbVoiceProfile(profile, radio, generation);
                    }
                }
                ApplyOnUi(() =>
                {
                    // Only the newest request acts. Example: if requests 4 and 5 are queued,
                    // request 4's callback sees version 5 and returns, leaving
                    // _requestedSsbProfile set for request 5.
                    if (request != _ssbProfileRequestVersion) return;
                    _requestedSsbProfile = null;
                    if (!applied)
                    {
                        // Profile writes are interruptible; revert an uncompleted
                        // checkbox-driven selection to the radio's own setting.
                        OnChanged(nameof(SelectedSsbProfile));
                        OnChanged(nameof(IsRagchewSelected));
                        OnChanged(nameof(IsDxSelected));
                        OnChanged(nameof(SsbProfileIsDx));
                    }
                });
            });
        }
    }
}
