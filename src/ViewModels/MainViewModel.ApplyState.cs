/*
 * Takes each radio state snapshot and brings the view model in line with it. ApplyState keeps the
 * previous snapshot in `was` until the new one is stored. It works out the connect, PTT, VOX, mode
 * and VFO edges from the pair. It then starts the side effects those edges call for, copies radio
 * values into cached fields, and raises property-change notifications. The small sealed classes
 * below carry captured data for callbacks: queued state updates, mode transitions run under
 * `_radioTransitionGate`, discovery results, firewall checks and saved pairing grants.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FT710Remote.Cat;
using FT710Remote.Infrastructure;
using FT710Remote.Protocol;
using FT710Remote.Radio;
using FT710Remote.Remote;

namespace FT710Remote.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private void ApplyState(RadioState s)
    {
        // Once `_shutdown` is set, later snapshots are ignored entirely and nothing is notified.
        if (_shutdown)
        {
            return;
        }

        // Drop snapshots older than the one already applied.
        if (s.Sequence != 0 && _state.Sequence != 0 && s.Sequence < _state.Sequence)
        {
            return;
        }

        // `was` keeps the old snapshot for the change checks made after `_state` is overwritten.
        var was = _state;
        var connectionChanged = s.Connected != was.Connected;
        var modeChanged = s.Mode != was.Mode;
        var vfoActiveChanged = s.ActiveVfo != was.ActiveVfo;
        // Leaving USB/LSB for any other mode forgets which sideband the SSB profile was last
        // applied for.
        if (modeChanged && s.Mode is not ("USB" or "LSB"))
        {
            _ssbProfileAppliedMode = null;
        }

        if (connectionChanged)
        {
            // Any connect or disconnect starts a new session generation. ModeTransitionWork
            // carries a generation and checks it through TransitionContextCurrent before jumping
            // frequency. The increment is atomic.
            Interlocked.Increment(ref _radioSessionGeneration);
            _ssbProfileAppliedMode = null;
        }

        // These edge flags still read the old `_state`, which is equivalent to `was` at this
        // point.
        var justConnected = s.Connected && !_state.Connected;
        var voxOnToOff = _state.VoxOn && !s.VoxOn;
        var voxOffToOn = !_state.VoxOn && s.VoxOn;
        var pttOnToOff = _state.Ptt && !s.Ptt;
        var pttOffToOn = !_state.Ptt && s.Ptt;
        // The USB audio route check is queued only on PTT release, and only when the service
        // supports local audio.
        if (pttOnToOff && _svc.SupportsLocalAudio)
        {
            QueueUsbRouteCheck();
        }

        // Requested CW memory playback is stopped once the radio is outside CW, CW-L and CW-R.
        // While still in CW, the request flag is cleared as soon as the service reports that
        // playback has ended.
        if (_cwPlaybackRequested && s.Mode is not ("CW" or "CW-L" or "CW-R"))
        {
            StopCwMemory();
        }
        else if (_cwPlaybackRequested && !_svc.CwMemoryPlaybackActive)
        {
            _cwPlaybackRequested = false;
            OnChanged(nameof(CwPlaybackStatus));
            OnChanged(nameof(CanPtt));
            OnChanged(nameof(CwControlsEditable));
            OnChanged(nameof(CwSpotEditable));
            CommandManager.InvalidateRequerySuggested();
        }

        // `dropped` must be taken before the assignment below, because afterwards
        // `_state.Connected` is already the new value.
        var dropped = !s.Connected && _state.Connected;
        _state = s;
        if (pttOffToOn || pttOnToOff)
        {
            TxVisualTrace.Log("state", s.Ptt, $"seq {s.Sequence}");
        }
        if (justConnected)
        {
            // The keying port is logged as "none" when no device is selected.
            var keyingPort = SelectedCwKeyingPort?.Device;
            SessionRecorder.Log($"connected {s.Model} on {s.Port} @ {s.Baud}; CW keying port {(string.IsNullOrEmpty(keyingPort) ? "none" : keyingPort)}; VOX {(s.VoxOn ? "on" : "off")}; ports seen: {string.Join(", ", Ports.Select(p => p.Display))}");
        }

        if (dropped)
        {
            SessionRecorder.Log($"disconnected{(string.IsNullOrEmpty(s.LastError) ? "" : ": " + s.LastError)}");
        }

        if (pttOffToOn)
        {
            SessionRecorder.Log($"TX ON  ({s.Mode}, {(s.VoxOn ? "VOX on" : "VOX off")}{(IsRemoteMode ? ", remote" : "")})");
        }
        else if (pttOnToOff)
        {
            SessionRecorder.Log("TX off");
        }
        // Memories are reloaded on connect and cleared on drop, but only if they are wanted.
        if (justConnected && RadioMemoriesWanted)
        {
            RefreshRadioMemories();
        }
        else if (dropped && RadioMemoriesWanted)
        {
            ClearRadioMemories(NotConnectedMemoryStatus);
        }

        if (justConnected || dropped)
        {
            RadioMenu?.OnConnectionChanged(justConnected);
        }

        if (justConnected)
        {
            // The modulation-source session is told whether a local audio radio is connected at
            // this moment.
            _modSourceSession.BeginConnection(_svc.SupportsLocalAudio && _localSvc.State.Connected);
            if (FmMicProfileApplies)
            {
                _fmMicProfile.BeginConnection();
            }

            if (EssbApplies)
            {
                _essbProfile.BeginConnection();
                _essbAutoRestoreFailed = false;
            }
        }

        // Keep the serial-port picker on the rig's actual baud rate.
        if (justConnected && s.Baud is { } b && b != SelectedBaud)
        {
            SelectedBaud = b;
        }

        // Resume direct hosting once a local radio connects, unless it is
        // already listening with its station service enabled.
        if (justConnected && _directHostingEnabled && _localSvc.State.Connected
            && (!_directHost.IsListening || _directStationRemote == null || !_directStationRemote.Enabled))
        {
            // The hosting task is started without being awaited; its result and errors are not
            // observed here.
            _ = ApplyDirectHostingAsync();
        }

        // Remembered-computer hosting is switched on automatically only for a connected local
        // radio, outside remote mode, when station remote is not already enabled.
        if (justConnected && _localSvc.State.Connected && _relaySettings.RememberComputers
            && !IsRemoteMode && !_stationRemote.Enabled)
        {
            RemoteHostingEnabled = true;
            _ = StartRememberedHostingAsync();
        }

        KeyboardCw.ObserveRadioState();
        Paddle.Observe();
        // True when the VFO selected from the CW console is now the active one. In that case, or
        // once the selection has been answered, or on disconnect, the pending selection is
        // cleared.
        var modeAgnosticMailbox = _cwConsoleVfoSelection is { } selectedMailbox
                                  && s.ActiveVfo == selectedMailbox;
        if (modeAgnosticMailbox || _cwConsoleVfoAnswered || !s.Connected)
        {
            _cwConsoleVfoSelection = null;
            _cwConsoleVfoAnswered = false;
        }

        if (!s.Connected)
        {
            _cwRequestInFlight = false;
        }

        // This is compared with `_currentMode`, the mode the UI last applied, not with `was.Mode`.
        // While our own CW request is in flight and the radio still reports a non-CW mode, the
        // receive mode is not applied.
        var modeChangedRx = s.Mode != null && s.Mode != _currentMode;
        if (modeChangedRx
            && !(_cwRequestInFlight && !IsCwMode(s.Mode)))
        {
            ApplyReceiveMode(s.Mode, false, modeAgnosticMailbox);
        }

        ApplyRxMute(s);

        // While a remote operator holds the PTT lease, keep the PC microphone
        // bridge off.
        if (_svc.SupportsLocalAudio)
        {
            // The latch keeps the microphone bridge off after a remote lease ends while the rig is
            // still keyed. For example, if the lease drops with Ptt true, remoteOver stays true
            // until a snapshot arrives with Ptt false.
            var remoteOver = _stationRemote.PttLeaseActive
                             || (_directStationRemote?.PttLeaseActive ?? false)
                             || (_remoteOverLatched && s.Ptt);
            _remoteOverLatched = remoteOver && s.Ptt;
            if (!remoteOver && UsbAudioCompatibilityMode && _txAudioEnabled
                && (pttOffToOn || voxOffToOn))
            {
                // The PC microphone is prepared only on a PTT or VOX rising edge, never on each
                // snapshot while keyed.
                PreparePcMicForTransmit();
            }
            // Both transmit inputs are forced off while a remote operator holds the rig. VOX
            // transmit also requires TX audio to be enabled.
            _txAudio.SetTransmitState(s.Ptt && !remoteOver,
                                      s.VoxOn && _txAudioEnabled && !remoteOver);
            // The mic source is restored only once PTT and VOX are both off, after either one was
            // just released.
            if (UsbAudioCompatibilityMode && (pttOnToOff || voxOnToOff) && !s.Ptt && !s.VoxOn)
            {
                RestoreMicSource("PC microphone stop");
            }
        }

        if (!s.Connected)
        {
            _scopeLive = false;
        }
        UpdateAudioRouting();

        // When the radio drops, turn the TX audio bridge off but keep the PC
        // microphone preference.
        if (!s.Connected && (_txAudioEnabled || _txAudioRequested))
        {
            // The flag is raised only for the duration of this setter call and is reset in
            // `finally`, even if the setter throws.
            _preservePcMicPreferenceOnStop = true;
            try
            {
                TxAudioEnabled = false;
            }
            finally
            {
                _preservePcMicPreferenceOnStop = false;
            }
        }
        OnChanged(nameof(ScopeBadge));

        // ScopeWinLeft is notified when either window edge moves.
        if (s.ScopeWinLeft != was.ScopeWinLeft || s.ScopeWinRight != was.ScopeWinRight)
        {
            OnChanged(nameof(ScopeWinLeft));
        }

        if (connectionChanged)
        {
            OnChanged(nameof(IsConnected));
        }

        OnChanged(nameof(RemoteRadioHeadline));
        // The audio setup is recomputed only when connection, mode, PTT or VOX changed.
        if (connectionChanged || modeChanged || s.Ptt != was.Ptt || s.VoxOn != was.VoxOn)
        {
            AudioSetupChanged();
        }

        OnChanged(nameof(RemoteConnected));
        OnChanged(nameof(TxBpfSupported));
        OnChanged(nameof(SsbVoiceProfileEnabled));

        OnChanged(nameof(ConnectLabel));
        OnChanged(nameof(StatusText));
        OnChanged(nameof(StatusState));
        if (s.VfoA != was.VfoA) OnChanged(nameof(VfoADisplay));
        if (s.VfoB != was.VfoB) OnChanged(nameof(VfoBDisplay));

        // Channel numbers follow the VFO frequencies in CB mode.
        if (IsCbMode)
        {
            foreach (var p in new[] { nameof(VfoAChannel), nameof(VfoBChannel), nameof(HasVfoAChannel), nameof(HasVfoBChannel), nameof(CbChannels) })
            {
                OnChanged(p);
            }
        }

        OnChanged(nameof(ActiveVfoDisplay));
        if (vfoActiveChanged)
        {
            OnChanged(nameof(IsVfoAActive));
            OnChanged(nameof(IsVfoBActive));
        }

        OnChanged(nameof(SplitOn));
        OnChanged(nameof(VfoAStatus));
        OnChanged(nameof(VfoBStatus));
        OnChanged(nameof(InactiveVfoDisplay));
        OnChanged(nameof(InactiveVfoLabel));
        OnChanged(nameof(ActiveVfoStatus));

        // The band is derived from CurrentFreq, not directly from the snapshot, and its position
        // is remembered on every call.
        var band = BandFromFrequency(CurrentFreq);
        if (band != _selectedBand)
        {
            _selectedBand = band;
            OnChanged(nameof(SelectedBand));
        }

        RememberBandPosition(band);

        // Re-apply the tuning settings for the current band.
        if (IsConnected && !IsTx && _requestedOperatingVfo is null)
        {
            var m = _state.Mode;
            if (m is not null)
            {
                ApplyBandTuning(band, m);
            }
        }

        OnChanged(nameof(ModeBadge));
        OnChanged(nameof(SMeterPercent));
        OnChanged(nameof(SMeterFraction));
        OnChanged(nameof(PoFraction));
        OnChanged(nameof(AlcFraction));
        OnChanged(nameof(SwrFraction));
        OnChanged(nameof(SMeterRaw));
        OnChanged(nameof(PoMeterRaw));
        OnChanged(nameof(SwrMeterRaw));
        OnChanged(nameof(AlcMeterRaw));
        OnChanged(nameof(CompMeterRaw));
        OnChanged(nameof(IsTx));
        OnChanged(nameof(CanPtt));
        OnChanged(nameof(CwKeyingPortStatus));
        OnChanged(nameof(CwControlsSupported));
        OnChanged(nameof(CwLocalControlsSupported));
        OnChanged(nameof(CwSpotEditable));
        OnChanged(nameof(CwModeActive));
        OnChanged(nameof(CwMemoryPlaybackSupported));
        OnChanged(nameof(CwMemoryPlaybackEditable));
        OnChanged(nameof(CwControlsEditable));
        OnChanged(nameof(CwSpotEditable));
        OnChanged(nameof(QuickCqHint));
        OnChanged(nameof(CwKeyerEnabled));
        OnChanged(nameof(CwKeyerType));
        OnChanged(nameof(CwSpeedWpm));
        OnChanged(nameof(CwPitchHz));
        // The keyboard CW sidetone follows the rig's pitch. The reported speed is copied to both
        // keyboard CW and the paddle.
        if (s.CwPitchHz is { } sidetonePitch)
        {
            KeyboardCw.SidetonePitchHz = sidetonePitch;
        }
        if (s.CwSpeedWpm is { } wpm) { KeyboardCw.Wpm = wpm; Paddle.Wpm = wpm; }
        OnChanged(nameof(CwBreakInEnabled));
        OnChanged(nameof(CwDelayMs));
        OnChanged(nameof(CwFullBreakIn));
        OnChanged(nameof(CwBreakInTypeKnown));
        OnChanged(nameof(AudioSwitchesEnabled));
        OnChanged(nameof(CanChangeUsbAudioCompatibility));
        OnChanged(nameof(AudioDeviceSelectionEnabled));
        OnChanged(nameof(AudioVisual));
        OnChanged(nameof(TxAudioStatus));
        OnChanged(nameof(StationRemoteStatus));
        OnChanged(nameof(TunerOn));
        OnChanged(nameof(TunerStatus));
        NotifyTunerType();
        // The flag is raised while the TX BPF fields and notifications are updated, and is reset
        // in `finally` even if a handler throws.
        _applyingTxBpfFromRadio = true;
        try
        {
            // The radio's TX BPF index is adopted only when the receive mode did not change in
            // this snapshot.
            if (!modeChangedRx)
            {
                if (s.TxBpf is { } bpfFromRadio && bpfFromRadio != _txBpfIndex)
                {
                    _txBpfIndex = bpfFromRadio;
                }
            }

            OnChanged(nameof(TxBpfOptions));
            OnChanged(nameof(TxBpfIndex));
        }
        finally
        {
            _applyingTxBpfFromRadio = false;
        }
        SyncTxVoiceChain(s.Mode);
        // `_statusConnected` tracks the connection for TX BPF purposes. On mode change, VFO change
        // or a connection edge, the BPF is re-read while connected. When disconnected it is reset
        // to -1, meaning none.
        if (modeChanged || vfoActiveChanged || _statusConnected != s.Connected)
        {
            _statusConnected = s.Connected;
            if (s.Connected)
            {
                RefreshTxBpf();
            }
            else if (_txBpfIndex != -1)
            {
                _txBpfIndex = -1;
                OnChanged(nameof(TxBpfIndex));
            }
        }

        // While the service marks the receive passband as busy, the cached width and shift are
        // left alone, so radio echoes don't overwrite an edit in progress.
        if (!_svc.ReceivePassbandBusy)
        {
            // A refresh also fires when only the width or the shift differs. For example, if
            // FilterIdx goes from 5 to 6 in the same mode, the passband is refreshed.
            var refreshPassband = modeChanged
                                  || connectionChanged
                                  || _receiveWidthIndex != (s.FilterIdx ?? -1)
                                  || _receiveShift != s.IfShiftHz;
            // A missing FilterIdx is stored as -1.
            _receiveWidthIndex = s.FilterIdx ?? -1;
            _receiveShift = s.IfShiftHz;
            // The last known width is remembered per mode family. SSB modes use the SSB table, and
            // DATA and DATA-L look up the CW width table.
            if (s.Mode is "USB" or "LSB" && CatCommands.SsbWidthHz(_receiveWidthIndex) is { } ssbHz)
            {
                _lastKnownSsbWidthHz = ssbHz;
            }
            else if (s.Mode is "DATA" or "DATA-L" && CatCommands.CwWidthHz(_receiveWidthIndex) is { } dataHz)
            {
                _lastKnownDataWidthHz = dataHz;
            }
            if (refreshPassband)
            {
                RefreshReceivePassband();
            }
        }

        if (s.FilterIdx is { } fi)
        {
            var name = CatCommands.FilterLabelForIndex(fi);
            // An empty label for an index leaves the current filter name unchanged.
            if (name.Length > 0 && name != _filter)
            {
                _filter = name;
                OnChanged(nameof(Filter));
                OnChanged(nameof(FilterWidthHz));
            }
        }

        // The CW filter properties update only while CW is active. `_lastCwFilterIdx` stays put
        // outside CW, so re-entering CW with a different index still raises the change.
        if ((s.FilterIdx ?? -1) != _lastCwFilterIdx && CwModeActive)
        {
            _lastCwFilterIdx = s.FilterIdx ?? -1;
            OnChanged(nameof(FilterWidthHz));
            OnChanged(nameof(CwFilterIndex));
            OnChanged(nameof(CwWidthText));
        }
        // Preamp and attenuator values are cast to int before being compared with the cached
        // index.
        if (s.Controls.TryGetValue("preamp", out var pre)
            && (int)pre != _preampIndex)
        {
            _preampIndex = (int)pre;
            OnChanged(nameof(PreampIndex));
        }
        if (s.Controls.TryGetValue("attenuator", out var att) && (int)att != _attIndex)
        {
            _attIndex = (int)att;
            OnChanged(nameof(AttIndex));
        }

        // Controls follow the connection. A reported value is always applied
        // on connect; otherwise RF gain follows only while the RF/SQL switch
        // is 0, and squelch only while it is not.
        foreach (var c in AllControls)
        {
            // Every control is enabled or disabled with the connection, even when the snapshot has
            // no value for it.
            c.IsEnabled = s.Connected;
            if (s.Controls.TryGetValue(c.Name, out var radioValue))
            {
                // For example, with RfSqlVr 0 rf_gain is applied and squelch is skipped. With
                // RfSqlVr 1 the reverse happens. When justConnected is true, both are applied.
                if (justConnected
                    || ((c.Name != "rf_gain" || s.RfSqlVr == 0)
                        && (c.Name != "squelch" || s.RfSqlVr != 0)))
                {
                    c.ApplyFromState(radioValue, justConnected);
                }
            }
        }

        OnChanged(nameof(NotchOn));
        OnChanged(nameof(AutoNotchOn));
        OnChanged(nameof(ContourOn));
        OnChanged(nameof(MicEqOn));
        // For the noise blanker, DNR and processor, only a reported zero is pushed again here,
        // with the justConnected flag passed through.
        if (s.Controls.TryGetValue("noise_blanker", out var blanker) && blanker == 0)
        {
            NoiseBlanker.ApplyFromState(0, justConnected);
        }

        if (s.Controls.TryGetValue("dnr", out var dnr) && dnr == 0)
        {
            DnrLevel.ApplyFromState(0, justConnected);
        }

        if (s.Controls.TryGetValue("processor", out var proc) && proc == 0)
        {
            ProcLevel.ApplyFromState(0, justConnected);
        }

        if (s.RitOn != _ritOn)
        {
            _ritOn = s.RitOn;
            OnChanged(nameof(RitOn));
        }

        if (s.XitOn != _xitOn)
        {
            _xitOn = s.XitOn;
            OnChanged(nameof(XitOn));
        }

        if (s.ClarOffset != _clarOffset)
        {
            _clarOffset = s.ClarOffset;
            OnChanged(nameof(ClarOffsetText));
        }

        var eq1 = Eq1;
        var eq2 = Eq2;

        // The chained assignment enables or disables equaliser bands 1 to 3 together; the next one
        // does the same for bands 4 to 6.
        Eq3.IsEnabled = eq2.IsEnabled = eq1.IsEnabled = s.Connected;
        var eq4 = Eq4;
        var eq5 = Eq5;

        Eq6.IsEnabled = eq5.IsEnabled = eq4.IsEnabled = s.Connected;
        // TX EQ is applied only when the snapshot carries EQ entries. Each band takes three values
        // read by key: eqNf, eqNl and eqNb.
        if (s.TxEq.Count > 0)
        {
            Eq1.ApplyFromState(TxEqValue(s, "eq1f"), TxEqValue(s, "eq1l"), TxEqValue(s, "eq1b"));
            Eq2.ApplyFromState(TxEqValue(s, "eq2f"), TxEqValue(s, "eq2l"), TxEqValue(s, "eq2b"));
            Eq3.ApplyFromState(TxEqValue(s, "eq3f"), TxEqValue(s, "eq3l"), TxEqValue(s, "eq3b"));
            Eq4.ApplyFromState(TxEqValue(s, "eq4f"), TxEqValue(s, "eq4l"), TxEqValue(s, "eq4b"));
            Eq5.ApplyFromState(TxEqValue(s, "eq5f"), TxEqValue(s, "eq5l"), TxEqValue(s, "eq5b"));
            Eq6.ApplyFromState(TxEqValue(s, "eq6f"), TxEqValue(s, "eq6l"), TxEqValue(s, "eq6b"));
        }
        if (s.AmcRelease != _amcRelease)
        {
            _amcRelease = s.AmcRelease;
            OnChanged(nameof(AmcReleaseIdx));
        }

        if (s.RfSqlVr != _rfSqlVr)
        {
            _rfSqlVr = s.RfSqlVr;
            OnChanged(nameof(RfSqlVrIdx));
        }

        if (s.Agc != _agc)
        {
            _agc = s.Agc;
            OnChanged(nameof(AgcSel));
        }

        if (s.VoxOn != _voxOn)
        {
            _voxOn = s.VoxOn;
            OnChanged(nameof(VoxOn));
        }

        // The cached gains are compared after an int cast, so a difference only in the fractional
        // part does not count as a change.
        if ((int)_voxGain != s.VoxGain)
        {
            _voxGain = s.VoxGain;
            OnChanged(nameof(VoxGain));
            OnChanged(nameof(VoxGainText));
        }

        if ((int)_antiVox != s.AntiVox)
        {
            _antiVox = s.AntiVox;
            OnChanged(nameof(AntiVox));
            OnChanged(nameof(AntiVoxText));
        }

        if (_voxDelayIdx != s.VoxDelayIdx)
        {
            _voxDelayIdx = s.VoxDelayIdx;
            OnChanged(nameof(VoxDelayIdx));
        }

        if (_voxSelectIdx != s.VoxSelect)
        {
            _voxSelectIdx = s.VoxSelect;
            OnChanged(nameof(VoxSelectIdx));
        }

        OnChanged(nameof(CanSwitchRadioPower));
        OnChanged(nameof(RadioPowerLabel));

        OnChanged(nameof(VoxStatus));

        // Scope controls follow the radio.
        if (_speedIdx != s.ScopeSpeed) { _speedIdx = s.ScopeSpeed; OnChanged(nameof(SpeedSel)); }
        if (_colorIdx != s.ScopeColor) { _colorIdx = s.ScopeColor; OnChanged(nameof(ColorSel)); }
        if (_spanIdx != s.ScopeSpanIdx) { _spanIdx = s.ScopeSpanIdx; OnChanged(nameof(SpanSel)); }
        if (_modeRaw != s.ScopeModeIdx)
        {
            _modeRaw = s.ScopeModeIdx;
            OnChanged(nameof(ScopeModeSel));
            OnChanged(nameof(ScopeFollow));
            OnChanged(nameof(ScopeModeChoice));
        }
        // Scope centring and bandpass visibility are re-checked on every snapshot, after the scope
        // mode fields are updated.
        MaintainCentredScope(false);
        KeepBandpassInView();
        // Waterfall level is a slider too: hold off while it is being dragged.
        if (!_svc.SliderBusy("scope_level")
            && DateTime.UtcNow - _lastLevelInput >= TimeSpan.FromMilliseconds(750)
            && _levelIdx != s.ScopeLevel)
        {
            _levelIdx = s.ScopeLevel;
            OnChanged(nameof(LevelSel));
            OnChanged(nameof(LevelText));
        }

        OnChanged(nameof(ConnectionDetails));
        RefreshMemorySelection();
        // Command CanExecute states are re-queried once the fields are current.
        CommandManager.InvalidateRequerySuggested();
        VoiceKeyer.ObserveRadioState();
        RefreshVfoStatus();
    }

    /// <summary>
    /// Holds a CW mode request for ModeTransitionWork: the mode value, an optional band-stack jump
    /// with its VFO, and the request number. Both OnCompleted and EndNow end the request through
    /// EndOwnCwRequest. OnCompleted first marshals that call through ApplyOnUi, while EndNow calls
    /// it directly.
    /// </summary>
    private sealed class CwModeRequest
    {
        public bool cwRequest;

        public MainViewModel owner;

        public int request;

        public string value;

        public BandStackEntry cwJump;

        public char jumpVfo;

        public Action start;

        public Action<bool> completed;

        public Action finish;

        internal void OnCompleted(bool a)
        {
            // The success flag is ignored, so the request ends the same way whether or not the
            // radio confirmed it.
            owner.ApplyOnUi(new Action(this.EndOnUi));
        }

        internal void EndOnUi()
        {
            owner.EndOwnCwRequest(request);
        }

        internal void EndNow()
        {
            owner.EndOwnCwRequest(request);
        }
    }

    /// <summary>
    /// Runs a mode change for one radio session and generation while holding
    /// `_radioTransitionGate`. A completion callback is used only for CW requests on a
    /// RemoteRadioSession.
    /// </summary>
    private sealed class ModeTransitionWork
    {
        public IRadioSession radio;

        public int generation;

        public CwModeRequest context;

        internal void Run()
        {
            Action<bool> action;
            if (context.cwRequest && radio is RemoteRadioSession)
            {
                // The completion delegate is created once and cached on the context, so repeat
                // runs pass the same instance.
                action = (context.completed ?? (context.completed = new Action<bool>(context.OnCompleted)));
            }
            else
            {
                action = null;
            }

            var completion = action;
            bool transition;
            // Holding the gate keeps the mode change and the optional frequency jump together with
            // respect to other holders of the same lock.
            lock (context.owner._radioTransitionGate)
            {
                transition = context.owner.SetTransitionMode(radio, generation, context.value, completion);
                // The jump happens only if the transition was made and the session and generation
                // are still current. A connect or disconnect in between bumps the generation and
                // skips it.
                if (transition && context.cwJump is not null
                    && context.owner.TransitionContextCurrent(radio, generation))
                {
                    radio.SetFrequency(context.jumpVfo, context.cwJump.FrequencyHz);
                    MainViewModel.ApplyStackedWidth(radio, context.cwJump);
                    // When ScopeModeSel is 2, the fixed scope window is also recentred on the jump
                    // frequency.
                    if (context.owner.ScopeModeSel == 2)
                    {
                        radio.SetScopeFixedWindowCentered(context.cwJump.FrequencyHz);
                    }
                }
            }

            // Without a completion callback, or when no transition was made, nothing else will end
            // the CW request, so it is ended here on the UI.
            if (context.cwRequest && (completion is null || !transition))
            {
                context.owner.ApplyOnUi(context.finish ?? (context.finish = new Action(context.EndNow)));
            }
        }
    }

    /// <summary>
    /// Captures a snapshot and its owner so that ApplyState can be queued as a parameterless
    /// Action.
    /// </summary>
    private sealed class StateUpdate
    {
        public MainViewModel owner;

        public RadioState s;

        internal void Apply()
        {
            owner.ApplyState(s);
        }
    }

    /// <summary>
    /// Turns a network scan into the discovered-host list and status text.
    /// </summary>
    private sealed class DiscoveryResults
    {
        public MainViewModel owner;

        public HashSet<string> own;

        public List<DirectRemoteDiscoveredHost> found;

        internal bool IsOtherHost(DirectRemoteDiscoveredHost h)
        {
            // Only this computer's own host is excluded, and only at its own direct port. For
            // example, an own address listening on a different port still counts as another host.
            return
                !(own.Contains(h.Host) && h.Port == owner._directHost.Port);
        }

        internal void Show()
        {
            // The selection is cleared before the list is rebuilt, so it never points at an item
            // that has been removed.
            owner._selectedDiscoveredDirectHost = null;
            owner.OnChanged("SelectedDiscoveredDirectHost");
            owner.DiscoveredDirectHosts.Clear();
            foreach (var h in found)
            {
                owner.DiscoveredDirectHosts.Add(h);
            }

            owner.OnChanged("HasDiscoveredDirectHosts");
            // A single result is selected automatically. With none or several, the user has to
            // choose.
            if (found.Count == 1)
            {
                owner.SelectedDiscoveredDirectHost = found[0];
            }

            owner.DirectScanStatus = found.Count switch
            {
                0 => "No stations found. On the station computer, connect the " +
                     "FT-710 and start Direct hosting (REMOTE > Let another " +
                     "computer control this radio > Same LAN / VPN). Both " +
                     "computers must be on the same network, set to Private " +
                     "in Windows. You can still type the address below.",
                1 => "Found " + found[0].Name + ". Enter the pairing code it " +
                     "shows to connect.",
                _ => $"Found {found.Count} stations. Choose one, then " +
                     "enter the pairing code it shows."
            };
        }
    }

    /// <summary>
    /// Runs the firewall check for a program, port and dev flag. OnChecked applies the result on
    /// the dispatcher thread when called off it. If there is no Application, or the caller is
    /// already on the UI thread, it applies the result inline.
    /// </summary>
    private sealed class FirewallCheck
    {
        public string program;

        public int port;

        public bool dev;

        public MainViewModel owner;

        internal FirewallStatus Check()
        {
            return FirewallSetup.Check(program, port, dev);
        }

        internal void OnChecked(Task<FirewallStatus> t)
        {
            var result = new FirewallResult { check = this, t = t };
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(result.Apply));
                return;
            }

            result.Apply();
        }
    }

    private sealed class FirewallResult
    {
        public Task<FirewallStatus> t;

        public FirewallCheck check;

        internal void Apply()
        {
            // A faulted or cancelled check leaves the status null, and Result is never read in
            // that case.
            check.owner._firewallStatus = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
            check.owner.OnChanged("FirewallStatusText");
            check.owner.OnChanged("FirewallNeedsAttention");
            check.owner.OnChanged("FirewallCanRepair");
        }
    }

    private sealed class PairingGrantSave
    {
        public MainViewModel owner;

        public PairingGrantMessage grant;

        public Func<DirectSavedStation, bool> matchesGrant;

        /// <summary>
        /// Replaces any saved Internet station with the same StationId by a new entry. The new
        /// entry is saved to the store before it is added to the observable list.
        /// </summary>
        internal void Save()
        {
            foreach (var old in owner.SavedDirectStations
                .Where(matchesGrant ?? (matchesGrant = new Func<DirectSavedStation, bool>(IsSameStation))).ToList())
            {
                owner._directStationStore.Stations.Remove(old);
                owner.SavedDirectStations.Remove(old);
            }

            var station = new DirectSavedStation
            {
                Internet = true,
                StationId = grant.StationId,
                ClientId = grant.ClientId,
                Name = grant.StationName.Length > 0 ? grant.StationName : "FT-710 station",
                ProtectedCredential = DirectSavedStationStore.ProtectCredential(grant.Credential),
                PairedAt = DateTimeOffset.UtcNow,
                LastConnectedAt = DateTimeOffset.UtcNow
            };
            owner._directStationStore.Stations.Add(station);
            owner._directStationStore.Save();
            owner.SavedDirectStations.Add(station);
        }

        internal bool IsSameStation(DirectSavedStation s)
        {
            // Only Internet entries match, so a LAN entry with the same StationId is kept.
            return s.Internet && s.StationId == grant.StationId;
        }
    }
}
