/*
 * Applies the selected SSB voice profile, reads the transmit bandwidth back after mode changes,
 * starts and stops CAT sharing, shuts the app down, and exposes the bound properties for
 * clarifier, AGC and CW controls. A mode refresh goes RefreshTxBpf → QueueModeRefresh →
 * RefreshModeOnWorker → EnsureSelectedSsbProfileApplied → ApplySsbVoiceProfile →
 * VerifySsbVoiceProfile. The session generation, mode and VFO are captured at each step and
 * checked again, both on the worker and in UI callbacks, so work that has gone stale is dropped.
 * _ssbProfileAppliedMode and _lastModeReadback record completed work so that later refreshes skip
 * it. Most control setters write to the radio only when the value has changed and the radio is
 * connected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FT710Remote.Audio;
using FT710Remote.Cat;
using FT710Remote.Infrastructure;
using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Returns true only when Apply succeeds and the session, mode and VFO are still the captured
    /// ones. The UI callback runs later and may still skip its update, so true does not mean the
    /// status text changed.
    /// </summary>
    private bool ApplySsbVoiceProfile(SsbVoiceProfile profile, IRadioSession radio, int generation)
    {
        // Captured before Apply so that a mode or VFO change during the apply and read-back is
        // detected afterwards.
        string capturedMode = radio.State.Mode;
        char capturedVfo = radio.State.ActiveVfo;
        SsbProfileApplyResult applyResult;
        try
        {
            applyResult = profile.Apply(radio);
        }
        catch (Exception ex)
        {
            // Exceptions become status text. Returning false makes EnsureSelectedSsbProfileApplied
            // clear its marker, so the next refresh tries again.
            ApplyOnUi(() => SsbVoiceProfileStatus = Friendly(profile.Name) + " profile failed: " + ex.Message);
            return false;
        }
        if (!applyResult.Ok)
        {
            // Any status other than NotConnected or WrongMode gets the bandwidth message.
            string status = applyResult.Status switch
            {
                SsbProfileApplyStatus.NotConnected => "Connect to the radio first.",
                SsbProfileApplyStatus.WrongMode => "Switch to SSB (USB/LSB) first.",
                _ => "TX bandwidth is not available in this mode.",
            };
            ApplyOnUi(() => SsbVoiceProfileStatus = status);
            return false;
        }

        string verification = VerifySsbVoiceProfile(profile, radio);
        // Read-back has already run, but if anything changed meanwhile the result is dropped
        // silently and the caller resets _ssbProfileAppliedMode.
        if (!TransitionContextCurrent(radio, generation)
            || radio.State.Mode != capturedMode
            || radio.State.ActiveVfo != capturedVfo)
        {
            return false;
        }
        // Only USB or LSB is recorded. For any other mode the marker is null, so the next SSB
        // entry applies the profile again.
        _ssbProfileAppliedMode = capturedMode == "USB" || capturedMode == "LSB" ? capturedMode : null;
        ApplyOnUi(() =>
        {
            // Checked again on the UI thread against both the radio and the view model's _state,
            // because the dispatch can run after further changes.
            if (!TransitionContextCurrent(radio, generation)
                || radio.State.Mode != capturedMode
                || radio.State.ActiveVfo != capturedVfo
                || _state.Mode != capturedMode
                || _state.ActiveVfo != capturedVfo)
            {
                return;
            }
            SetSelectedSsbProfile(profile.Name);
            // The preference is saved only when it differs after normalization. A stored unknown
            // value normalizes to "DX", so applying DX over it writes nothing.
            if (NormalizeSsbProfile(_audioPreferences.LastSsbVoiceProfile) != profile.Name)
            {
                _audioPreferences.LastSsbVoiceProfile = profile.Name;
                _audioPreferences.Save();
            }
            SsbVoiceProfileStatus = Friendly(profile.Name) + " profile applied" + verification;
        });
        return true;
    }
    /// <summary>
    /// Runs only in dev builds and not while the ESSB profile is active. _ssbProfileAppliedMode
    /// holds the sideband the profile was last applied for, so the profile is sent once per entry
    /// into SSB.
    /// </summary>
    private void EnsureSelectedSsbProfileApplied(IRadioSession radio, int generation)
    {
        if (!IsDevBuild)
        {
            return;
        }
        if (_essbProfile.IsActive)
        {
            return;
        }
        RadioState state = radio.State;
        // Disconnecting or leaving SSB clears the marker, so returning to SSB applies the profile
        // again.
        if (!state.Connected || state.Mode is not ("USB" or "LSB"))
        {
            _ssbProfileAppliedMode = null;
            return;
        }
        if (_ssbProfileAppliedMode == state.Mode)
        {
            return;
        }
        SsbVoiceProfile profile = ProfileFor(_selectedSsbProfile);
        // When switching USB↔LSB (the marker holds the other sideband) and the radio already
        // matches, only the marker moves. On a fresh entry the marker is null, so the profile is
        // always sent.
        if (_ssbProfileAppliedMode is "USB" or "LSB" && SsbProfileMatchesState(profile, state))
        {
            _ssbProfileAppliedMode = state.Mode;
            return;
        }
        // Set before applying; a failed apply resets it to null so a later refresh retries.
        _ssbProfileAppliedMode = state.Mode;
        if (!ApplySsbVoiceProfile(profile, radio, generation))
        {
            _ssbProfileAppliedMode = null;
        }
    }
    /// <summary>
    /// A match needs equal TX BPF index, processor control equal to 1, equal processor level, and
    /// equal frequency, level and width for every band. A missing key gives the dictionary default.
    /// </summary>
    private static bool SsbProfileMatchesState(SsbVoiceProfile profile, RadioState state)
    {
        if (state.TxBpf != profile.TxBpfIndex
            || state.Controls.GetValueOrDefault("processor") != 1
            || state.Controls.GetValueOrDefault("proc_level") != profile.ProcessorLevel)
        {
            return false;
        }
        foreach (SsbEqBand band in profile.Bands)
        {
            // Bands are zero-based and keys are one-based: Band 0 reads "eq1f", "eq1l" and "eq1b".
            int eqNumber = band.Band + 1;
            if (state.TxEq.GetValueOrDefault($"eq{eqNumber}f") != band.FreqIdx
                || state.TxEq.GetValueOrDefault($"eq{eqNumber}l") != band.LevelDb
                || state.TxEq.GetValueOrDefault($"eq{eqNumber}b") != band.Bwth)
            {
                return false;
            }
        }
        return true;
    }
    private void SetSelectedSsbProfile(string profile)
    {
        // Normalized first so that any unknown name selects DX.
        profile = NormalizeSsbProfile(profile);
        if (_selectedSsbProfile == profile)
        {
            return;
        }
        _selectedSsbProfile = profile;
        // Raises the change for every property derived from the selection, not only
        // SelectedSsbProfile.
        OnChanged(nameof(SelectedSsbProfile));
        OnChanged(nameof(IsRagchewSelected));
        OnChanged(nameof(IsDxSelected));
        OnChanged(nameof(SsbProfileIsDx));
    }
    /// <summary>
    /// Everything other than "RAGCHEW", null included, maps to "DX".
    /// </summary>
    private static string NormalizeSsbProfile(string profile) => profile switch
    {
        "RAGCHEW" => "RAGCHEW",
        "DX" => "DX",
        _ => "DX",
    };
    private static SsbVoiceProfile ProfileFor(string profile) =>
        NormalizeSsbProfile(profile) == "RAGCHEW"
            ? SsbVoiceProfile.Ragchew
            : SsbVoiceProfile.Dx;
    /// <summary>
    /// Reads back only when the session is the local service; remote sessions get a "not verified"
    /// suffix instead. Read-back errors become part of the suffix and do not fail the apply.
    /// </summary>
    private string VerifySsbVoiceProfile(SsbVoiceProfile profile, IRadioSession radio)
    {
        if (!ReferenceEquals(radio, _localSvc))
        {
            return " (bandwidth/EQ not verified in remote mode)";
        }
        try
        {
            List<string> mismatches = [];
            int? observedBpf = _localSvc.ReadTxBpf();
            if (observedBpf != profile.TxBpfIndex)
            {
                mismatches.Add("bandwidth");
            }
            // The return value is ignored; the comparison below reads _localSvc.State.TxEq after
            // this call.
            _localSvc.ReadTxEq();
            foreach (SsbEqBand band in profile.Bands)
            {
                int eqNumber = band.Band + 1;
                if (_localSvc.State.TxEq.GetValueOrDefault($"eq{eqNumber}f") != band.FreqIdx
                    || _localSvc.State.TxEq.GetValueOrDefault($"eq{eqNumber}l") != band.LevelDb
                    || _localSvc.State.TxEq.GetValueOrDefault($"eq{eqNumber}b") != band.Bwth)
                {
                    // The label is offset from the band number: Band 3 compares keys "eq4…" and is
                    // reported as "EQ1".
                    mismatches.Add($"EQ{band.Band - 2}");
                }
            }
            // Processor state is not read back; the success text says only that it was sent.
            return mismatches.Count == 0
                ? " — bandwidth + EQ verified; processor ON/level sent."
                : " — but read-back mismatch on: " + string.Join(", ", mismatches);
        }
        catch (Exception ex)
        {
            return " (read-back skipped: " + ex.Message + ")";
        }
    }
    /// <summary>
    /// Every name other than "RAGCHEW" displays as "DX".
    /// </summary>
    private static string Friendly(string profileName) => profileName == "RAGCHEW" ? "Ragchew" : "DX";

    // Transmit BW (TX BPF). The options depend on the current mode.
    public IReadOnlyList<string> TxBpfOptions => RadioService.TxBpfLabelsFor(_state.Mode);

    public bool TxBpfSupported => IsConnected && _svc.TxBpfSupported;

    /// <summary>
    /// Sent to the radio only for changes that come from the UI. It is not sent during a radio
    /// read-back (_applyingTxBpfFromRadio) or for negative values such as the -1 used for an
    /// unknown index.
    /// </summary>
    public int TxBpfIndex
    {
        get => _txBpfIndex;
        set
        {
            if (_txBpfIndex == value) return;
            _txBpfIndex = value;
            OnChanged(nameof(TxBpfIndex));
            RefreshVfoStatus();
            if (!_applyingTxBpfFromRadio && IsConnected && value >= 0) _svc.SetTxBpf(value);
        }
    }

    /// <summary>Edges, in Hz from the dial, of the transmit window currently selected by TxBpf,
    /// or null when the selected option carries no numeric range.</summary>
    public (int Low, int High)? TxPassbandEdgesHz
    {
        get
        {
            // Edges are given only for the SSB and data modes, and only when the radio supports TX
            // BPF.
            if (!TxBpfSupported || _state.Mode is not ("USB" or "LSB" or "DATA" or "DATA-L" or "DATA-U")) return null;
            if (_txBpfIndex < 0 || _txBpfIndex >= TxBpfOptions.Count) return null;
            // Splits the label on an en dash after removing "Hz". A label such as "300–2700 Hz"
            // gives (300, 2700); a hyphen, a non-numeric part or hi ≤ lo gives null.
            var parts = TxBpfOptions[_txBpfIndex].Replace("Hz", "").Split('–');
            if (parts.Length != 2 || !int.TryParse(parts[0].Trim(), out int lo)
                || !int.TryParse(parts[1].Trim(), out int hi) || hi <= lo) return null;
            return (lo, hi);
        }
    }

    private void RefreshTxBpf()
    {
        IRadioSession radio = _svc.Backend;
        // Generation, mode and VFO are taken now, so the queued work can tell whether the session
        // changed before it ran.
        int generation = Volatile.Read(in _radioSessionGeneration);
        string mode = _state.Mode;
        char vfo = _state.ActiveVfo;

        QueueModeRefresh(radio, generation, mode, vfo);
    }

    private void QueueModeRefresh(IRadioSession radio, int generation, string mode, char vfo)
    {
        _modeRefreshes.SubmitAsync(async () =>
        {
            // Waits for band transitions to finish so the read-back does not run halfway through a
            // band change.
            await _bandTransitions.WaitForIdleAsync().ConfigureAwait(false);
            lock (_radioTransitionGate)
            {
                // A transition can start between the await and taking the lock. If a fresh idle
                // wait has not already completed, this refresh is dropped rather than queued
                // again.
                if (!_bandTransitions.WaitForIdleAsync().IsCompleted) return;
                if (!TransitionContextCurrent(radio, generation)
                    || radio.State.Mode != mode
                    || radio.State.ActiveVfo != vfo) return;
                // Runs under _radioTransitionGate, so the profile apply it may trigger also holds
                // the gate.
                RefreshModeOnWorker(radio, generation);
            }
        });
    }

    private void RefreshModeOnWorker(IRadioSession radio, int generation)
    {
        if (!TransitionContextCurrent(radio, generation)) return;
        string mode = radio.State.Mode;
        char vfo = radio.State.ActiveVfo;

        ModeReadbackContext requestContext = new(radio, generation, mode, vfo);
        ModeReadbackContext? lastContext = _lastModeReadback;
        // When == reports the same session, generation, mode and VFO as the last completed
        // read-back, the TX BPF read is skipped but the per-mode profiles are still checked.
        if (lastContext == requestContext)
        {
            EnsureSelectedSsbProfileApplied(radio, generation);
            EnsureFmAudioForMode(radio);
            EnsureEssbForMode(radio);
            return;
        }

        // A failed read (null) becomes -1, which the setter never sends and TxPassbandEdgesHz
        // treats as no range.
        int index = radio.ReadTxBpf() ?? -1;

        ApplyOnUi(() =>
        {
            if (!TransitionContextCurrent(radio, generation)
                || radio.State.Mode != mode
                || radio.State.ActiveVfo != vfo
                || _state.Mode != mode
                || _state.ActiveVfo != vfo) return;
            // The flag stops the TxBpfIndex setter from sending the value back while these
            // notifications run. Options are raised before the index so the index refers to the
            // new list.
            _applyingTxBpfFromRadio = true;
            try { OnChanged(nameof(TxBpfSupported)); _txBpfIndex = index; OnChanged(nameof(TxBpfOptions)); OnChanged(nameof(TxBpfIndex)); }
            finally { _applyingTxBpfFromRadio = false; }
            RefreshVfoStatus();
        });
        // _lastModeReadback is stored only if the context is still current after the profiles are
        // checked; otherwise the next refresh reads again.
        if (TransitionContextCurrent(radio, generation)
            && radio.State.Mode == mode
            && radio.State.ActiveVfo == vfo)
        {
            EnsureSelectedSsbProfileApplied(radio, generation);
            EnsureFmAudioForMode(radio);
            EnsureEssbForMode(radio);
            _lastModeReadback = requestContext;
        }
    }

    public int AmcReleaseIdx
    {
        get => _amcRelease;
        // Same pattern as TxBpfIndex, without the read-back guard: negative indexes are kept
        // locally but never sent.
        set { if (_amcRelease == value) return; _amcRelease = value; OnChanged(nameof(AmcReleaseIdx)); if (IsConnected && value >= 0) _svc.SetAmcRelease(value); }
    }

    public int RfSqlVrIdx
    {
        get => _rfSqlVr;
        set { if (_rfSqlVr == value) return; _rfSqlVr = value; OnChanged(nameof(RfSqlVrIdx)); if (IsConnected && value >= 0) _svc.SetRfSqlVr(value); }
    }

    // AGC time constant: AUTO(4 and up) / FAST(1) / MID(2) / SLOW(3). 0 == not displayed.
    public string AgcSel
    {
        // Values of 4 and above show AUTO; 0 or below shows an empty string.
        get => _agc switch { 1 => "FAST", 2 => "MID", 3 => "SLOW", >= 4 => "AUTO", _ => "" };
        set
        {
            // Unknown strings map to 0 and are ignored; "AUTO" always sends 4.
            int idx = value switch { "FAST" => 1, "MID" => 2, "SLOW" => 3, "AUTO" => 4, _ => 0 };
            if (idx == 0) return; _agc = idx; OnChanged(nameof(AgcSel));
            if (IsConnected) _svc.SetAgc(idx);
        }
    }

    public void ShutdownAudio()
    {
        // These first steps run on every call; everything after the _shutdown check runs only
        // while _shutdown is still false.
        StopCwMemory();
        Cluster.Shutdown();
        try { Usage.SendAsync(true).Wait(TimeSpan.FromSeconds(3)); } catch { }
        if (_shutdown) return;
        // Bumps the generation that queued and posted work passes to TransitionContextCurrent,
        // before the queues are disposed.
        Interlocked.Increment(ref _radioSessionGeneration);
        _bandTransitions.Dispose();
        _modeRefreshes.Dispose();
        try { _catTcpServer.StopAsync().Wait(TimeSpan.FromSeconds(3)); } catch { }
        try { _rigctlServer.StopAsync().Wait(TimeSpan.FromSeconds(3)); } catch { }
        try { _catSerialShare.StopAsync().Wait(TimeSpan.FromSeconds(3)); } catch { }
        _shutdown = true;
        _microphoneMeterTimer.Stop();
        _directPairingTimer.Stop();
        _microphoneMonitor.Dispose();
        _radioRxMonitor.Dispose();
        _stationRemote.EmergencyStop("Application shutting down");
        _directStationRemote?.EmergencyStop("Application shutting down");
        KeyboardCw.Dispose();
        Paddle.Dispose();
        Amplifier.Dispose();
        Tuner.Dispose();
        CwDecoder.Dispose();
        VoiceKeyer.Dispose();
        RxRecorder.Dispose();
        _audio.AudioCaptured -= RxRecorder.AcceptAudio;
        CwContribution.Dispose();
        _audio.AudioCaptured -= CwContribution.AcceptAudio;
        _audio.Dispose();
        // PTT is released before the remote session is disposed.
        _remoteSession?.SetPtt(false);
        _remoteSession?.Dispose();
        _remoteSession = null;
        _remoteMedia?.DisposeAsync();
        _remoteMedia = null;
        _stationRemote.DisposeAsync();
        _directStationRemote?.DisposeAsync();
        _directHost.DisposeAsync();
        _remoteControl?.DisposeAsync();
        // Waits up to 2 s for the TX routing task before disposing _txAudio.
        var txRoutingTask = _txRoutingTask;
        if (txRoutingTask is not null && !txRoutingTask.IsCompleted)
        {
            try { txRoutingTask.Wait(TimeSpan.FromSeconds(2)); } catch { }
        }
        _txAudio.Dispose();
        RestoreMicSource("application exit");
        RestoreFmMicProfile("application exit");
        RestoreEssbProfile("application exit");
        // Skipped while a connection operation is in progress.
        if (!_connectionBusy) _localSvc.Disconnect();
    }

    public void EnsureTransmitStoppedForShutdown()
    {
        // Each step has its own try so one failure does not stop the rest.
        try { _svc.SetPtt(false); } catch { }
        try { _remoteSession?.SetPtt(false); } catch { }
        try { _stationRemote.EmergencyStop("Application updating"); } catch { }
        try { _directStationRemote?.EmergencyStop("Application updating"); } catch { }
    }

    private async Task ApplyCatShareSettingAsync()
    {
        // catPort follows whichever listener is starting, so the failure message names TcpPort if
        // rigctl fails and RawTcpPort after that.
        int catPort = _catShareSettings.TcpPort;
        try
        {
            if (_catShareSettings.Enabled)
            {
                _catShareError = null;
                await _rigctlServer.StartAsync(_catShareSettings.TcpPort);
                catPort = _catShareSettings.RawTcpPort;
                await _catTcpServer.StartAsync(catPort);
                // Exclude the radio's own CAT/PTT interfaces from M/CAT sharing (opening them again
                // would collide with this app's control session), whether auto-discovered this
                // session or recorded in an earlier one whose remembered port is still selected.
                var radioPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Port discovery runs only when COM ports are configured for sharing.
                if (_catShareSettings.ComPorts.Count > 0)
                {
                    try
                    {
                        // Runs on the thread pool. Ports flagged SiLabs or with role cat or ptt
                        // are excluded, with names normalized so the set's case-insensitive match
                        // works.
                        foreach (ComPortInfo port in await Task.Run(PortDiscovery.Find))
                        {
                            if (port.SiLabs || port.Role == "cat" || port.Role == "ptt")
                                radioPorts.Add(ComPortName.Normalize(port.Device));
                        }
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { /* discovery is best-effort */ }
                    // The remembered radio port is excluded even if discovery threw.
                    string? rememberedRadio = _catPreferences.Port;
                    if (rememberedRadio is { Length: > 0 })
                        radioPorts.Add(ComPortName.Normalize(rememberedRadio));
                }
                // Per-port failures do not disable sharing; two failures read like "could not open
                // COM3 (…), COM4 (…)".
                IReadOnlyList<(string Port, string Error)> comErrors =
                    _catSerialShare.Start(_catShareSettings.ComPorts, radioPorts);
                _catShareComError = comErrors.Count == 0 ? null
                    : "could not open " + string.Join(", ", comErrors.Select(f => $"{f.Port} ({f.Error})"));
            }
            else
            {
                await _rigctlServer.StopAsync();
                await _catTcpServer.StopAsync();
                await _catSerialShare.StopAsync();
                _catShareComError = null;
            }
        }
        catch (Exception ex)
        {
            // Any exception stops all three listeners, and stop errors are ignored.
            try
            {
                await _rigctlServer.StopAsync();
                await _catTcpServer.StopAsync();
                await _catSerialShare.StopAsync();
            }
            catch
            {
            }

            // Sharing is turned off and saved, so it stays off until it is enabled again.
            _catShareSettings.Enabled = false;
            _catShareSettings.Save();
            _catShareError = CatShareStartFailureMessage(catPort, ex);
            var message = _catShareError;
            // The warning is posted without waiting; with no Application the message is only
            // stored in _catShareError.
            Application.Current?.Dispatcher.BeginInvoke(
                () => System.Windows.MessageBox.Show(
                    Application.Current.MainWindow,
                    message,
                    "710 Console - CAT Share",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning));
        }
        // Runs on every path, success or failure.
        CatShareStatusChanged();
    }

    private async Task RestartCatShareAsync()
    {
        // Stops all three listeners so ApplyCatShareSettingAsync starts them on the current
        // settings.
        await _catTcpServer.StopAsync();
        await _rigctlServer.StopAsync();
        await _catSerialShare.StopAsync();
        await ApplyCatShareSettingAsync();
    }

    private void CatShareStatusChanged()
    {
        void Notify()
        {
            OnChanged(nameof(CatShareEnabled));
            OnChanged(nameof(CatShareStatus));
            OnChanged(nameof(CatShareClientCount));
        }
        // With no Application, or when already on the UI thread, the notifications run inline.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            // Non-blocking: this can fire from background threads, where a blocking Invoke
            // could deadlock. The status updates a beat later instead.
            dispatcher.BeginInvoke(Notify);
            return;
        }
        Notify();
    }

    public bool RitOn
    {
        get => _ritOn;
        set { if (_ritOn == value) return; _ritOn = value; OnChanged(nameof(RitOn)); if (IsConnected) _svc.SetRit(value); }
    }

    public bool XitOn
    {
        get => _xitOn;
        set { if (_xitOn == value) return; _xitOn = value; OnChanged(nameof(XitOn)); if (IsConnected) _svc.SetXit(value); }
    }

    /// <summary>
    /// The offset is divided by 1000 with two decimals: -1250 gives "-1.25", 0 gives "0.00".
    /// </summary>
    public string ClarOffsetText => (_clarOffset > 0 ? "+" : _clarOffset < 0 ? "-" : "") + (Math.Abs(_clarOffset) / 1000.0).ToString("0.00");

    public ICommand ClarUpCommand { get; private set; }
    public ICommand ClarDownCommand { get; private set; }
    public ICommand ClarClearCommand { get; private set; }

    public bool IsDevBuild => BuildFlavor.IsDev;

    public bool LogGlobeOpen
    {
        get => _logGlobeOpen;
        set { if (_logGlobeOpen == value) return; _logGlobeOpen = value; OnChanged(nameof(LogGlobeOpen)); }
    }

    public string ActiveTab
    {
        get => _activeTab;
        set
        {
            if (_activeTab == value) return;
            _activeTab = value;
            OnChanged(nameof(ActiveTab)); OnChanged(nameof(IsAudioWorkspace));
            // Any tab change closes the log globe; some tabs also refresh their contents on
            // opening.
            LogGlobeOpen = false;
            if (value == "memories") OnMemoriesTabOpened();
            if (value == "radiomenu") RadioMenu?.OnOpened();
            if (value == "rec")
            {
                // Refresh the microphone list now and again shortly after the workspace opens.
                System.Threading.Interlocked.Exchange(
                    ref _nextVoiceKeyerMicRefreshTicks,
                    DateTime.UtcNow.AddSeconds(2).Ticks);
                RefreshVoiceKeyerMicrophoneDevices();
            }
        }
    }

    /// <summary>
    /// Remote mode needs an active session and a radio that reports CW settings support. Local mode
    /// needs RadioId "0800" or a mock radio.
    /// </summary>
    public bool CwControlsSupported => CwLocalControlsSupported ||
        (IsConnected && IsRemoteMode && _remoteSession is { SessionActive: true } && _state.SupportsCwSettings);
    public bool CwLocalControlsSupported => IsConnected && !IsRemoteMode && (_state.RadioId == "0800" || _state.Mock);
    public bool CwSpotEditable => CwLocalControlsSupported && !IsTx && !_cwPlaybackRequested;
    public PaddleViewModel Paddle { get; }
    public RadioMenuViewModel RadioMenu { get; private set; }
    public AmplifierOutputViewModel Amplifier { get; }
    public AmplifierOutputViewModel Tuner { get; }

    /// <summary>
    /// Paddle keying is refused during PTT setup, keyboard CW, memory playback, or Tuner value 3.
    /// Powered == null still allows it. Remote mode needs a session with no pending PTT lease and
    /// CW text supported but not active.
    /// </summary>
    private bool PaddleMayKey() =>
        IsConnected
        && CwModeActive
        && !_pttPreparing
        && !KeyboardCw.IsSending
        && !_cwPlaybackRequested
        && !_svc.CwMemoryPlaybackActive
        && _state.Tuner.GetValueOrDefault() != 3
        && _state.Powered != false
        && (!IsRemoteMode
            ? _localSvc.SupportsComputerCwKeying
            : _remoteSession is { SessionActive: true, PttLeasePending: false, SupportsCwText: true, CwTextActive: false });

    public bool CwMemoryPlaybackSupported =>
        CwLocalControlsSupported ||
        (IsRemoteMode && _remoteSession is { SessionActive: true } && IsConnected && _state.SupportsCwMemoryPlayback);
    public bool CwMemoryPlaybackEditable => CwMemoryPlaybackSupported && !IsTx && !_cwPlaybackRequested && _state.Powered != false;
    public bool CwControlsEditable => CwControlsSupported && !IsTx && !_cwPlaybackRequested;
    public bool CwModeActive => CurrentMode is "CW" or "CW-L" or "CW-R";

    public int CwMemoryType
    {
        get => _cwMemoryType;
        set
        {
            // Only 0 and 1 are accepted.
            if (value < 0 || value > 1 || value == _cwMemoryType) return;
            _cwMemoryType = value;
            OnChanged(nameof(CwMemoryType));
        }
    }

    public bool CwKeyerEnabled
    {
        get => _state.CwKeyerEnabled.GetValueOrDefault();
        set
        {
            // These CW setters only send to the radio and raise no change event. The getters read
            // _state, so the shown value changes when the radio state updates.
            if (_state.CwKeyerEnabled == value || !CwControlsEditable) return;
            _svc.SetCwKeyerEnabled(value);
        }
    }

    public int CwKeyerType
    {
        get => _state.CwKeyerType.GetValueOrDefault();
        set
        {
            // Only types 0–5 are sent.
            if (_state.CwKeyerType == value || value < 0 || value > 5 || !CwControlsEditable) return;
            _svc.SetCwKeyerType(value);
        }
    }

    public int CwSpeedWpm
    {
        get => _state.CwSpeedWpm.GetValueOrDefault(20);
        set
        {
            // Only 4–60 WPM is sent, and the same speed goes to keyboard CW and the paddle.
            if (_state.CwSpeedWpm == value || value < 4 || value > 60 || !CwControlsEditable) return;
            _svc.SetCwSpeed(value);
            KeyboardCw.Wpm = value;
            Paddle.Wpm = value;
        }
    }

    public int CwPitchHz
    {
        // Shows 600 until the radio reports a pitch, as speed shows 20 and delay 200.
        get => _state.CwPitchHz.GetValueOrDefault(600);
        set
        {
            if (_state.CwPitchHz == value || !CwControlsEditable) return;
            _svc.SetCwPitch(value);
            KeyboardCw.SidetonePitchHz = value;
        }
    }

    public bool CwBreakInEnabled
    {
        get => _state.CwBreakInEnabled.GetValueOrDefault();
        set
        {
            if (_state.CwBreakInEnabled == value || !CwControlsEditable) return;
            _svc.SetCwBreakInEnabled(value);
        }
    }

    public int CwDelayMs
    {
        get => _state.CwDelayMs.GetValueOrDefault(200);
        set
        {
            if (_state.CwDelayMs == value || !CwControlsEditable) return;
            _svc.SetCwDelay(value);
        }
    }

    public bool CwFullBreakIn
    {
        get => _state.CwFullBreakIn.GetValueOrDefault();
        set
        {
            if (_state.CwFullBreakIn == value || !CwControlsEditable) return;
            _svc.SetCwFullBreakIn(value);
        }
    }
    /// <summary>Whether the radio has reported its break-in type (SEMI or FULL) yet.</summary>
    public bool CwBreakInTypeKnown => _state.CwFullBreakIn is not null;

    /// <summary>
    /// Spot-on needs an editable CW state, but spot-off needs only local support, so the spot can
    /// be released after TX starts or the mode changes.
    /// </summary>
    public void CwSpotDown() { if (CwSpotEditable && CwModeActive) _localSvc.SetCwSpot(true); }
    public void CwSpotUp() { if (CwLocalControlsSupported) _localSvc.SetCwSpot(false); }
    public string CwPlaybackStatus => _cwPlaybackRequested
        ? "Playback requested from the radio; press Stop to cancel. Timing is controlled by the FT-710."
        : "Plays an existing FT-710 radio memory (slots 1–5); this is not streamed keyboard CW.";
    public string QuickCqHint => CqMessageRouter.Choose(CurrentMode, CwMemoryPlaybackSupported) switch
    {
        CqMessagePath.CwRadioMemory => "CW mode: plays the matching existing FT-710 radio memory. Press Stop Playback to cancel.",
        CqMessagePath.Unavailable => "CW CQ requires a connected FT-710 with CAT memory playback support.",
        _ => "Voice mode: transmits the matching recorded CQ WAV message.",
    };
    /// <summary>
    /// Playback needs slots 1–5, no transmit or PTT setup in progress locally or remotely, an idle
    /// voice keyer and no TX audio busy. Powered == null still allows it.
    /// </summary>
    private bool CanStartCwMemory(int slot) =>
        CwMemoryPlaybackSupported
        && _state.Powered != false
        && CwModeActive
        && !IsTx
        && !_pttPreparing
        && _remoteSession?.TransmitPending != true
        && !_svc.CwMemoryPlaybackActive
        && _state.Tuner.GetValueOrDefault() != 3
        && !_cwPlaybackRequested
        && !_txAudioBusy
        && VoiceKeyer.IsIdle
        && slot is >= 1 and <= 5;
}
