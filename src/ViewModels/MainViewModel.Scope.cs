/*
 * Handles CW CQ memory playback and memory captions, the audio-filter and VOX settings, switching
 * radio power (including a cold wake over a COM port), and the bandscope settings, plus getting
 * scope frames and TX meter updates onto the UI thread. Most setters store a field, raise change
 * notifications, and forward the value through _svc only while connected. Centring the scope goes
 * through one background worker that drains a single pending target guarded by _centreGate. Scope
 * frames and meter notifications are coalesced, so the UI thread handles the newest pending update
 * rather than every one.
 */
using FT710Remote.Audio;
using FT710Remote.Cat;
using FT710Remote.Remote;
using FT710Remote.Radio;
using FT710Remote.Scope;
using FT710Remote.Protocol;
using FT710Remote.Contrib;
using FT710Remote.Diagnostics;
using FT710Remote.Infrastructure;
using NAudio.Wave;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace FT710Remote.ViewModels;

/// <summary>
/// MVVM view model. Holds the observable state the window binds to and wires the radio
/// service / hid listener together.
/// </summary>
public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // ---------------- CQ memories ----------------
    private void StartCwMemory(int slot, string source)
    {
        // A request that CanStartCwMemory refuses, or that the service rejects, is only logged and
        // leaves _cwPlaybackRequested unchanged, so none of the dependent UI state flips.
        if (!CanStartCwMemory(slot)) return;
        if (!_svc.PlayCwMemory(CwMemoryType, slot))
        {
            CwDiagnostics.Log($"CW CQ memory {slot} rejected by radio service ({source})");
            return;
        }
        CwDiagnostics.Log($"CW CQ memory {slot} requested via KY{CwMemoryType}{slot} ({source})");
        // The flag is set before the notifications because these properties read it; for example,
        // CanSwitchRadioPower checks it in remote mode. InvalidateRequerySuggested makes WPF
        // re-evaluate command CanExecute.
        _cwPlaybackRequested = true;
        OnChanged(nameof(CwPlaybackStatus));
        OnChanged(nameof(CanPtt));
        OnChanged(nameof(CwControlsEditable));
        OnChanged(nameof(CwSpotEditable));
        OnChanged(nameof(CanSwitchRadioPower));
        OnChanged(nameof(CwMemoryPlaybackEditable));
        CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// The VFO and mode are reported as null while disconnected. The last field is "local" or
    /// "remote" depending on whether _remoteMedia exists.
    /// </summary>
    private CwContributionRadioSnapshot CwContributionSnapshot() => new(
        IsConnected,
        IsTx,
        IsConnected ? ActiveVfoHz : null,
        IsConnected ? CurrentMode : null,
        FilterWidthHz,
        _state.FilterIdx,
        _state.IfShiftHz,
        PreampIndex,
        AttIndex,
        CwPitchHz,
        _remoteMedia is null ? "local" : "remote");
    /// <summary>
    /// Recording needs RX capture. A running bridge is reused as is; otherwise capture starts with
    /// playback off, so nothing new plays to the speaker. Each outcome is noted in the audio log.
    /// </summary>
    private bool EnsureRxCapture()
    {
        if (_audio.IsRunning)
        {
            _audio.Note($"Record RX: AudioBridge running=yes");
            return true;
        }

        _audio.Note($"Record RX: AudioBridge running=no; starting capture-only RX on {SelectedRadioInput?.Name ?? "(auto)"}");
        // The return value is the result of the start call, so a failed start tells the caller not
        // to record.
        var started = _audio.Start(playback: false);
        _audio.Note($"Record RX: capture start {(started ? "succeeded" : "failed")}; device={_audio.ResolvedRadioInputDeviceId ?? "none"}");
        return started;
    }

    private void StopCwMemory()
    {
        // Only a playback this view model requested is stopped. The flag is cleared after the stop
        // call, and the same properties StartCwMemory notified are refreshed.
        if (!_cwPlaybackRequested) return;
        _svc.StopCwMemoryPlayback();
        _cwPlaybackRequested = false;
        OnChanged(nameof(CwPlaybackStatus));
        OnChanged(nameof(CanPtt));
        OnChanged(nameof(CwControlsEditable));
        OnChanged(nameof(CwSpotEditable));
        OnChanged(nameof(CanSwitchRadioPower));
        OnChanged(nameof(CwMemoryPlaybackEditable));
        CommandManager.InvalidateRequerySuggested();
    }

    public void CancelCwMemoryPlayback() => StopCwMemory();

    private void EditCwMemories()
    {
        // The editor is blocked whenever CwSpotEditable is false. ShowDialog blocks until the
        // window closes, after which the captions are re-read from the radio.
        if (!CwSpotEditable) return;
        var editor = new CwMemoryEditWindow(_localSvc) { Owner = Application.Current.MainWindow };
        editor.ShowDialog();
        RefreshCwMemoryTexts();
    }

    public void RefreshCwMemoryTextsForFlex()
    {
        // Captions are refreshed only while CW mode is active; otherwise the call does nothing.
        if (CwModeActive) RefreshCwMemoryTexts();
    }

    /// <summary>Reads VM1..5 off the radio and refreshes the CQ captions. Best
    /// effort: on a bad serial read the previous captions are kept.</summary>
    private void RefreshCwMemoryTexts()
    {
        // Nothing is read while disconnected. _localSvc is captured before the background task, so
        // the read always goes through the local radio service.
        if (!IsConnected) return;
        var radio = _localSvc;
        // Run off the UI thread so the read can never stall the window.
        _ = Task.Run(async () =>
        {
            // Memory text can come back empty and recover on a later read.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // There are up to 4 attempts with 750 ms between them, so at most 3 waits (2.25 s)
                // plus read time.
                if (attempt > 0) await Task.Delay(750).ConfigureAwait(false);
                // Each attempt gets a fresh array, so a retry never mixes results from an earlier
                // pass.
                var texts = new string?[5];
                try
                {
                    for (int slot = 1; slot <= 5; slot++)
                        texts[slot - 1] = radio.ReadCwMemoryText(slot);
                }
                catch (Exception ex)
                {
                    FT710Remote.Cat.CatConnectionProbe.Log($"CW memory read failed: {ex.Message}");
                    // An exception ends all retries rather than only this attempt, and the
                    // previous captions stay in place.
                    break;
                }
                // Only a pass where all five slots come back null is retried. A partial result is
                // applied, and any slot still null keeps its old caption.
                if (texts.All(t => t is null)) continue;
                // CwMemoryRows is bound by the window, so the update is marshalled to the UI
                // thread.
                ApplyOnUi(() =>
                {
                    for (int i = 0; i < 5; i++)
                        if (texts[i] is not null) CwMemoryRows[i].Text = texts[i]!;
                });
                return;
            }
        });
    }

    // ---------------- audio displays ----------------
    // Controls the secondary audio spectrum scope and waterfall.  The main radio scope
    // is separate RF/IF hardware data and is not hidden by this setting.
    public bool ShowAudioDisplays
    {
        get => _showAudioDisplays;
        set
        {
            // The setting is persisted and announced only on an actual change.
            if (_showAudioDisplays == value) return;
            _showAudioDisplays = value;
            AudioDisplayVisibilitySetting.Save(value);
            OnChanged(nameof(ShowAudioDisplays));
        }
    }
    // ---------------- audio filters ----------------
    // Derived from radio controls.
    public bool NotchOn
    {
        // A missing key reads as off. The setter does not touch _state.Controls, so the getter
        // reports the new value only after that dictionary is updated.
        get => _state.Controls.TryGetValue("manual_notch", out var v) && v != 0.0;
        // A change made while disconnected is dropped, and no change notification is raised here.
        set { if (IsConnected) _svc.SetControl("manual_notch", value ? 1 : 0, true); }
    }

    public bool AutoNotchOn
    {
        get => _state.Controls.TryGetValue("auto_notch", out var v) && v != 0.0;
        set { if (IsConnected) _svc.SetControl("auto_notch", value ? 1 : 0, true); }
    }

    public bool ContourOn
    {
        get => _state.Controls.TryGetValue("contour", out var v) && v != 0.0;
        set { if (IsConnected) _svc.SetControl("contour", value ? 1 : 0, true); }
    }

    public bool MicEqOn
    {
        get => _state.Controls.TryGetValue("mic_eq", out var v) && v != 0.0;
        set { if (IsConnected) _svc.SetControl("mic_eq", value ? 1 : 0, true); }
    }

    /// <summary>
    /// These are get-only properties, so the six band view models can only be assigned during
    /// construction.
    /// </summary>
    public EqBandViewModel Eq1 { get; }
    public EqBandViewModel Eq2 { get; }
    public EqBandViewModel Eq3 { get; }
    public EqBandViewModel Eq4 { get; }
    public EqBandViewModel Eq5 { get; }
    public EqBandViewModel Eq6 { get; }

    // ---------------- vox ----------------
    public bool VoxOn
    {
        get => _voxOn;
        set
        {
            // The change is recorded and notified even when disconnected; only the radio commands
            // depend on the connection.
            if (_voxOn == value) return;
            _voxOn = value;
            OnChanged(nameof(VoxOn));
            if (!IsConnected) { OnChanged(nameof(VoxStatus)); return; }
            // VOX with no "Sound in to VOX" source triggers off nothing, so use the
            // app's PC microphone when that is the jack the operator is speaking into.
            if (value && TxAudioEnabled && _voxSelectIdx != 1) VoxSelectIdx = 1;
            _svc.SetVox(value);
            OnChanged(nameof(VoxStatus));
        }
    }

    public double VoxGain
    {
        get => _voxGain;
        set
        {
            // Only the integer part is compared, so a slider move from 12.3 to 12.7 stores nothing
            // and sends nothing, while 12.7 to 13.0 sends 13.
            if ((int)_voxGain == (int)value) return;
            _voxGain = value;
            OnChanged(nameof(VoxGain));
            OnChanged(nameof(VoxGainText));
            if (IsConnected) _svc.SetVoxGain((int)value);
        }
    }
    /// <summary>
    /// The text shows the truncated value that was sent, so 12.9 displays as "12".
    /// </summary>
    public string VoxGainText => ((int)_voxGain).ToString();

    public double AntiVox
    {
        get => _antiVox;
        set
        {
            // As with VoxGain, only a change in the integer part is stored and sent.
            if ((int)_antiVox == (int)value) return;
            _antiVox = value;
            OnChanged(nameof(AntiVox));
            OnChanged(nameof(AntiVoxText));
            if (IsConnected) _svc.SetAntiVox((int)value);
        }
    }
    public string AntiVoxText => ((int)_antiVox).ToString();

    public int VoxDelayIdx
    {
        get => _voxDelayIdx;
        set
        {
            // Negative indexes are ignored, such as the -1 a WPF selector reports when nothing is
            // selected.
            if (_voxDelayIdx == value || value < 0) return;
            _voxDelayIdx = value;
            OnChanged(nameof(VoxDelayIdx));
            if (IsConnected) _svc.SetVoxDelay(value);
        }
    }

    // ---------------- radio power ----------------
    // The menu label comes from the radio's reported power state.
    public string RadioPowerLabel => PowerMenuLabel(_state.Powered);

    /// <summary>
    /// Both null (state not yet known) and false give "Power on".
    /// </summary>
    internal static string PowerMenuLabel(bool? powered) =>
        powered == true ? "Power off" : "Power on";

    public bool CanSwitchRadioPower
    {
        get
        {
            // A shutdown or a busy remote operation blocks switching in either mode.
            if (_shutdown || _remoteBusy) return false;
            if (IsRemoteMode)
            {
                // Remote mode defers entirely to RemotePowerEnabled, with pending remote transmit
                // and both CW playback flags folded in.
                return RemotePowerEnabled(
                    _remoteSession?.SessionActive == true, IsConnected,
                    _state.SupportsRadioPower, _state.Mock, _state.Powered,
                    IsTx, _pttPreparing || _remoteSession?.TransmitPending == true,
                    _cwPlaybackRequested || _svc.CwMemoryPlaybackActive,
                    _state.Tuner == 3);
            }
            if (_state.Mock || _connectionBusy || _shutdown) return false;
            // While disconnected, the only action is a wake, which needs a CAT-capable port.
            if (!IsConnected) return HasCatPortForWake;
            // Switching also needs local audio support. Powering off is refused during TX, PTT
            // preparation, CW memory playback, or while Tuner equals 3. When the radio is not
            // known to be on, those activity checks are skipped.
            return _svc.SupportsLocalAudio && !(_state.Powered == true && (IsTx || _pttPreparing || _localSvc.CwMemoryPlaybackActive || _state.Tuner == 3));
        }
    }

    /// <summary>
    /// Every connection precondition must hold, and the power state must be known. For example,
    /// powered == null gives false. Powering on (powered == false) is allowed whatever the activity
    /// flags say; when powered on, any transmit-related activity blocks it.
    /// </summary>
    internal static bool RemotePowerEnabled(bool sessionActive, bool radioConnected,
        bool supported, bool mock, bool? powered, bool transmitting,
        bool pendingTransmit, bool cwPlayback, bool tuning) =>
        sessionActive && radioConnected && supported && !mock && powered.HasValue
        && (powered == false || !(transmitting || pendingTransmit || cwPlayback || tuning));

    /// <summary>
    /// A COM port is required for wake-after-disconnect.
    /// </summary>
    private bool HasCatPortForWake =>
        SelectedPort is not null || Ports.Any(p => p.Role == "cat" || p.SiLabs);

    /// <summary>
    /// CanSwitchRadioPower is checked again here, so a stale binding cannot bypass it.
    /// </summary>
    public void SetRadioPower(bool on)
    {
        if (!CanSwitchRadioPower) return;
        if (IsRemoteMode)
        {
            // In remote mode the label is not refreshed here; it follows the reported power state.
            RunRadioAction(() => _svc.SetRadioPower(on));
            return;
        }

        if (IsConnected)
        {
            RunRadioAction(() => _svc.SetRadioPower(on));
            OnChanged(nameof(RadioPowerLabel));
            return;
        }
        // While disconnected, a power-off request does nothing; power-on starts a cold wake in the
        // background.
        if (on) _ = ColdWakeAsync();
    }

    private static void RunRadioAction(Action action)
    {
        // A failing radio action shows a warning box instead of propagating to the caller.
        try { action(); }
        catch (Exception ex) { _ = MessageBox.Show(ex.Message, "710 Console", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async Task ColdWakeAsync()
    {
        // This guard plus _connectionBusy below prevents two wakes or connects from overlapping.
        if (_connectionBusy || _shutdown) return;
        // With no port selected, the best discovered CAT port is used.
        var port = SelectedPort?.Device ?? PortDiscovery.BestCatPort();
        // The busy flag is set on the calling thread before the background work. This disables
        // connect actions and CanSwitchRadioPower for the duration.
        _connectionBusy = true;
        OnChanged(nameof(ConnectLabel));
        OnChanged(nameof(StatusText));
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await Task.Run(() =>
            {
                // Shutdown is checked before and after the wake, so a shutdown that begins during
                // the wake still ends with a disconnect.
                if (!_shutdown) _localSvc.WakeAndConnect(port, SelectedBaud, SelectedCwKeyingPort?.Device);
                if (_shutdown) _localSvc.Disconnect();
            });
        }
        finally
        {
            // The finally block restores the busy flag and refreshes the UI even if the wake
            // throws.
            _connectionBusy = false;
            OnChanged(nameof(ConnectLabel));
            OnChanged(nameof(StatusText));
            OnChanged(nameof(RadioPowerLabel));
            OnChanged(nameof(CanSwitchRadioPower));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public int VoxSelectIdx
    {
        get => _voxSelectIdx;
        set
        {
            // The same pattern as VoxDelayIdx applies: ignore duplicates and negatives, and send
            // only while connected.
            if (_voxSelectIdx == value || value < 0) return;
            _voxSelectIdx = value;
            OnChanged(nameof(VoxSelectIdx));
            if (!IsConnected) { OnChanged(nameof(VoxStatus)); return; }
            _svc.SetVoxSelect(value);
            OnChanged(nameof(VoxStatus));
        }
    }

    /// <summary>
    /// Why nothing is triggering VOX, phrased the way the operator can act on it.
    /// </summary>
    public string VoxStatus
    {
        get
        {
            // The status is empty while disconnected. Otherwise the checks run in order: off, a
            // source/PC-mic mismatch either way, then zero gain, so only the first problem found
            // is reported.
            if (!IsConnected) return "";
            if (!_voxOn) return "VOX is off.";
            if (_voxSelectIdx == 1 && !TxAudioEnabled)
                return "VOX is listening to USB, but the selected computer microphone is not being sent to the radio — turn on Enable PC Mic above.";
            if (_voxSelectIdx != 1 && TxAudioEnabled)
                return "The app is sending your PC microphone over USB, but VOX is listening to the " +
                       (_voxSelectIdx == 0 ? "microphone jack" : "rear jack") + " - set VOX Source to USB.";
            // Only the integer part is tested, so a gain of 0.9 counts as 0.
            if ((int)_voxGain == 0)
                return "VOX gain is 0, so nothing will trigger it. Each source keeps its own gain, so this may need setting again after changing VOX Source.";
            // Index 0 and any other unmatched value fall to the microphone-jack text.
            return _voxSelectIdx switch
            {
                1 => "VOX is listening to the USB audio the app sends.",
                2 => "VOX is listening to the rear RTTY/DATA jack.",
                _ => "VOX is listening to the microphone plugged into the radio.",
            };
        }
    }

    private static List<string> BuildVoxDelays()
    {
        // VOX delay table: 30–250 ms, then 300–3000 ms in steps of 100.
        var fast = new[] { 30, 50, 100, 150, 200, 250 };
        var list = new List<string>();
        // This builds 34 labels: 6 fast entries, then positions 6 to 33 giving 300 + (i-6)*100. So
        // i=6 gives "300 ms", i=10 gives "700 ms" and i=33 gives "3000 ms".
        for (int i = 0; i < 34; i++) list.Add((i < 6 ? fast[i] : 300 + (i - 6) * 100) + " ms");
        return list;
    }

    // ---------------- bandscope ----------------
    public int SpanSel
    {
        get => _spanIdx;
        set
        {
            // Duplicates and negative indexes are ignored. ScopeViewportChanging fires before any
            // state changes.
            if (_spanIdx == value || value < 0) return;
            ScopeViewportChanging?.Invoke();
            // A smaller index is treated as zooming out.
            bool zoomingOut = value < _spanIdx;
            _spanIdx = value;
            OnChanged(nameof(SpanSel));
            // The tuning memory is updated even while disconnected, before the radio check.
            RememberTuning();
            if (!IsConnected) return;
            _svc.SetScopeSpan(value);
            // When zooming out in follow mode (2) with Free tuning and no TX, the fixed window is
            // recentred on the band-pass centre rather than the VFO marker.
            if (zoomingOut && !IsTx && !KeepTunedFrequencyCentred && ScopeModeSel == 2
                && ActiveBandpassCentreHz() is long centre)
                _svc.SetScopeFixedWindowCentered(centre);
        }
    }

    private long? ActiveBandpassCentreHz()
    {
        // The result is null when there is no active VFO frequency, so callers skip recentring.
        if (ActiveVfoHz is not long marker) return null;
        return BandpassCentreHz(marker, FilterWidthHz, IsLowerSideband,
            PassbandCentered, PassbandShiftHz);
    }

    /// <summary>
    /// The band-pass is drawn from its left edge. Lower sideband uses its right edge,
    /// centred mode splits by side, and SHIFT moves the whole graphic about its centre.
    /// </summary>
    internal static long BandpassCentreHz(long marker, long widthHz, bool lowerSideband,
        bool centered, long shiftHz)
    {
        // Example for USB: marker 14,074,000, width 3000, shift 0 gives natural 14,074,000 and
        // centre 14,075,500. For LSB the natural point is 14,071,000 and the centre 14,072,500. In
        // centred mode the centre is the marker.
        long natural = widthHz <= 0
            ? marker
            : (centered ? marker - widthHz / 2
                : lowerSideband ? marker - widthHz : marker);
        // The shift is negated on lower sideband. For example, LSB with marker 7,100,000, width
        // 2400 and shift 100 gives 7,097,500, then a centre of 7,098,700.
        long unshifted = natural + (lowerSideband ? -shiftHz : shiftHz);
        // With no usable width (≤ 0), the result is just the marker plus the signed shift.
        return widthHz <= 0 ? unshifted : unshifted + widthHz / 2;
    }

    public int SpeedSel
    {
        get => _speedIdx;
        set
        {
            if (_speedIdx == value || value < 0) return;
            _speedIdx = value;
            OnChanged(nameof(SpeedSel));
            // The speed setting is sent to the radio only while connected.
            if (IsConnected) _svc.SetScopeSpeed(value);
        }
    }

    public int ColorSel
    {
        get => _colorIdx;
        set
        {
            if (_colorIdx == value || value < 0) return;
            _colorIdx = value;
            OnChanged(nameof(ColorSel));
            // The colour setting is sent to the radio only while connected.
            if (IsConnected) _svc.SetScopeColor(value);
        }
    }

    public int PeakSel
    {
        get => _peakIdx;
        set
        {
            // The peak setting is view-only; unlike the other scope settings, it is never sent to
            // the radio.
            if (_peakIdx == value || value < 0) return;
            _peakIdx = value;
            OnChanged(nameof(PeakSel));
        }
    }

    public int LevelSel
    {
        get => _levelIdx;
        set
        {
            // Out-of-range input is clamped to 0..120 rather than ignored, so 130 becomes 120.
            value = Math.Clamp(value, 0, 120);
            if (_levelIdx == value) return;
            // The time of operator input is recorded before the level is stored.
            _lastLevelInput = DateTime.UtcNow;
            _levelIdx = value;
            OnChanged(nameof(LevelSel));
            OnChanged(nameof(LevelText));
            // The level is queued rather than set directly.
            if (IsConnected) _svc.QueueScopeLevel(value);
        }
    }

    /// <summary>
    /// The format gives "+3.5", "-3.5" and "0.0" for zero. Invariant culture keeps the decimal
    /// point a dot.
    /// </summary>
    public string LevelText =>
        RadioService.LevelDb(_levelIdx).ToString(
            "+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " dB";

    // Scope window mode. The CAT value carries more than the three choices, so the
    // mapping is rebuilt here from the current raw code.
    public int ScopeModeSel
    {
        get => ScopeCenterMode(_modeRaw);
        set
        {
            // The comparison is against the derived choice, not the raw code, so re-selecting the
            // current group does nothing.
            if (value < 0 || value == ScopeCenterMode(_modeRaw)) return;
            ScopeViewportChanging?.Invoke();
            // The raw code is rebuilt so any offset within the group is kept.
            _modeRaw = ScopeMakeCatValue(_modeRaw, value);
            OnChanged(nameof(ScopeModeSel));
            OnChanged(nameof(ScopeFollow));
            OnChanged(nameof(ScopeModeChoice));
            if (IsConnected) _svc.SetScopeMode(_modeRaw);
        }
    }

    /// <summary>
    /// Bound by the scope-mode radio buttons: 0 = centre, 1 = fixed, 2 = follow
    /// sub-band. Both this and the menu's ScopeFollow checkbox go through
    /// ScopeModeSel, so the menu and the buttons can never disagree about which mode is selected.
    /// </summary>
    public int ScopeModeChoice
    {
        get => ScopeModeSel;
        set
        {
            // Only 0..2 is accepted. The span is read before the mode switch and sent again
            // afterwards.
            if (value < 0 || value > 2 || value == ScopeModeSel) return;
            int span = SpanSel;
            ScopeModeSel = value;
            if (IsConnected)
            {
                _svc.SetScopeSpan(span);
                // Entering follow mode centres the fixed window on the VFO marker itself, unlike
                // SpanSel, which uses the band-pass centre.
                if (value == 2 && ActiveVfoHz is long centre)
                    _svc.SetScopeFixedWindowCentered(centre);
            }
        }
    }

    public bool ScopeFollow
    {
        get => ScopeModeSel == 0;
        set
        {
            // Checked maps to centre (0) and unchecked to follow (2); this path never selects
            // fixed (1).
            int mode = value ? 0 : 2;
            if (ScopeModeSel == mode) return;
            int span = SpanSel;
            ScopeModeSel = mode;
            if (IsConnected)
            {
                // As in ScopeModeChoice, the span from before the switch is sent again, and
                // leaving centre mode places the window on the VFO marker.
                _svc.SetScopeSpan(span);
                if (!value && ActiveVfoHz is long centre)
                    _svc.SetScopeFixedWindowCentered(centre);
            }
        }
    }

    /// <summary>
    /// Persisted explicitly chosen waterfall behaviour. Centred mode actively
    /// maintains a centred view of the tuned frequency.
    /// </summary>
    public bool KeepTunedFrequencyCentred
    {
        // Until set in this session, the persisted setting supplies the value.
        get => _keepTunedCentred ?? ScopeTuningSetting.KeepTunedFrequencyCentred;
        set
        {
            if (KeepTunedFrequencyCentred == value) return;
            _keepTunedCentred = value;
            // The in-memory choice changes either way; it is written to the setting only when
            // PersistScopeTuning is true.
            if (PersistScopeTuning)
                ScopeTuningSetting.KeepTunedFrequencyCentred = value;
            OnChanged(nameof(KeepTunedFrequencyCentred));
            OnChanged(nameof(ScopeTuningFree));
            OnChanged(nameof(ScopeTuningCentred));
            // Turning centring on forces an immediate recentre, even if the frequency has not
            // changed.
            if (value) MaintainCentredScope(true);
        }
    }

    /// <summary>
    /// Free leaves the scope window where it is while tuning; Centred actively
    /// maintains one exact-centre view.
    /// </summary>
    public bool ScopeTuningFree
    {
        get => !KeepTunedFrequencyCentred;
        // Assigning false is ignored, so only the selected radio button drives the change.
        set { if (value) KeepTunedFrequencyCentred = false; }
    }

    public bool ScopeTuningCentred
    {
        get => KeepTunedFrequencyCentred;
        set { if (value) KeepTunedFrequencyCentred = true; }
    }

    private void MaintainCentredScope(bool force = false)
    {
        if (!KeepTunedFrequencyCentred || !_state.Connected)
        {
            // The tracked frequency is reset, so the next call after re-enabling or reconnecting
            // always recentres.
            _centreTrackedHz = -1;
            return;
        }
        // During PTT or a band-pass drag, the call returns before updating the tracker, so the
        // recentre happens on a later call.
        if (_state.Ptt || DateTime.UtcNow < _bandpassDragUntil ||
            ActiveVfoHz is not long hz || hz <= 0)
            return;
        // Unless forced, an unchanged frequency and span means nothing is redone.
        if (!force && hz == _centreTrackedHz && _spanIdx == _centreTrackedSpan) return;
        _centreTrackedHz = hz;
        _centreTrackedSpan = _spanIdx;

        // The radio already regulates its centre display.
        if (ScopeCenterMode(_modeRaw) == 0) return;
        // The span index is clamped into the width table, so a bad index uses the first or last
        // width.
        long span = ScopeSpanWidthHz[Math.Clamp(_spanIdx, 0, ScopeSpanWidthHz.Length - 1)];
        // Example: hz 14,074,000 with a 100,000 span gives a left edge of 14,024,000. At hz 40,000
        // the left edge clamps up to 30,000, keeping the window within 30 kHz to 75 MHz.
        long left = Math.Clamp(hz - span / 2, 30_000L, 75_000_000L - span);
        // If the radio already shows exactly that window, nothing is queued.
        if (_state.ScopeWinLeft == left && _state.ScopeWinRight == left + span) return;
        QueueScopeRecentre(hz);
    }

    /// <summary>
    /// Follow-sub-band can draw the band-pass through either window edge. Only its
    /// crossing of an edge moves the display; ordinary in-view retunes stay stable.
    /// </summary>
    private void KeepBandpassInView()
    {
        // Edge tracking runs only in dev builds.
        if (!IsDevBuild) return;
        if (!_state.Connected || ActiveVfoHz is not long hz || hz <= 0)
        {
            _edgeTrackedHz = -1;
            return;
        }
        // The tracker is updated before the checks, so each call compares against the last
        // frequency seen, even when no pan happens.
        long prior = _edgeTrackedHz;
        _edgeTrackedHz = hz;
        if (prior < 0 || hz == prior || KeepTunedFrequencyCentred ||
            ScopeCenterMode(_modeRaw) != 2 ||
            _state.Ptt || DateTime.UtcNow < _bandpassDragUntil)
            return;

        long left0 = _state.ScopeWinLeft, right0 = _state.ScopeWinRight;
        long width = right0 - left0;
        // A jump of at least one window width is not treated as an edge crossing, so the window is
        // left alone.
        if (width <= 0 || Math.Abs(hz - prior) >= width) return;
        long bpc = ActiveBandpassCentreHz() ?? hz;
        long bw = Math.Max(FilterWidthHz, 0L);
        long half = bw / 2;

        // The margin is 2% of the width. Example: window 14,000,000 to 14,100,000, with band-pass
        // centre 14,099,000 and half-width 1500. The right edge 14,100,500 passes 14,098,000, so
        // the new left edge is 14,100,500 + 2000 - 100,000 = 14,002,500.
        long margin = width / 50;
        long left = left0;
        if (bpc - half < left0 + margin) left = bpc - half - margin;
        else if (bpc + half > right0 - margin) left = bpc + half + margin - width;
        if (left == left0) return;

        // The pan keeps the same 30 kHz to 75 MHz bounds as centring.
        _svc.QueueScopePan(Math.Clamp(left, 30_000L, 75_000_000L - width));
    }

    /// <summary>Keeps only the newest unfinished scope centre.</summary>
    private void QueueScopeRecentre(long hz)
    {
        lock (_centreGate)
        {
            // The newest target overwrites any unsent one. If a worker is already running, it will
            // pick this target up.
            _centrePendingHz = hz;
            if (_centreWorker) return;
            _centreWorker = true;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    long next;
                    lock (_centreGate)
                    {
                        // The worker exits and clears its flag inside the same lock, so a target
                        // queued at that moment either is seen or starts a new worker.
                        if (_centrePendingHz is not long pending) { _centreWorker = false; return; }
                        next = pending;
                        _centrePendingHz = null;
                    }
                    // Each recentre is followed by a settle delay, which also limits how often the
                    // radio is recentred.
                    await _svc.RecentreScopeAsync(next).ConfigureAwait(false);
                    await Task.Delay(RadioService.ScopeRecentreSettleMs).ConfigureAwait(false);
                }
            }
            catch
            {
                // On failure the flag is cleared, so the next call starts a fresh worker. Any
                // pending target stays stored until then.
                lock (_centreGate) _centreWorker = false;
            }
        });
    }

    private void CancelPendingScopeRecentre()
    {
        // Only a target not yet taken by the worker is dropped; a recentre already sent still
        // completes.
        lock (_centreGate) _centrePendingHz = null;
    }

    /// <summary>Maps the 12 CAT window-mode codes to the 3 choices:
    /// Center {0,3,4,5}, Fixed {1,6,7,8}, Follow {2,9,10,11}.</summary>
    private static int ScopeCenterMode(int cat) => cat switch
    {
        0 or 3 or 4 or 5 => 0,
        1 or 6 or 7 or 8 => 1,
        2 or 9 or 10 or 11 => 2,
        _ => 0,
    };

    /// <summary>Builds the CAT window-mode code for a mode choice, keeping the
    /// offset of the current code.</summary>
    private static int ScopeMakeCatValue(int cat, int mode)
    {
        // Codes 3 to 5, 6 to 8 and 9 to 11 run in the same order across groups. For example, 4
        // with mode 2 gives 10 and with mode 1 gives 7, and 9 with mode 0 gives 3.
        if (cat <= 2) return mode;
        if (cat <= 5) return mode switch { 2 => cat + 6, 1 => cat + 3, _ => cat };
        if (cat <= 8) return mode switch { 2 => cat + 3, 0 => cat - 3, _ => cat };
        return mode switch { 1 => cat - 3, 0 => cat - 6, _ => cat };
    }
    /// <summary>
    /// ScopeFrame is raised on the UI thread and may skip frames. ScopeCaptured is raised on the
    /// calling thread for every frame.
    /// </summary>
    public event Action<ScopeFrameData>? ScopeFrame;
    public event Action<ScopeFrameData>? ScopeCaptured;
    public event Action<ScopeFrameData>? TransmitScopeFrame;

    private void OnTransmitScopeFrame(ScopeFrameData d)
    {
        // Frames arriving after shutdown are dropped.
        if (_shutdown) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Each transmit frame is marshalled on its own, without coalescing, and shutdown is
            // rechecked on the UI thread.
            _ = dispatcher.BeginInvoke(() =>
            {
                if (!_shutdown) TransmitScopeFrame?.Invoke(d);
            });
            return;
        }
        TransmitScopeFrame?.Invoke(d);
    }

    private void OnScopeFrame(ScopeFrameData d)
    {
        void Apply()
        {
            if (_shutdown) return;
            ScopeFrameData frame;
            // The newest frame is taken and the flag cleared together, so a frame arriving after
            // this schedules a new dispatch.
            lock (_scopeDispatchGate)
            {
                frame = _pendingScopeFrame;
                _scopeDispatchPending = false;
            }
            // The first delivered frame switches the badge to live.
            if (!_scopeLive)
            {
                _scopeLive = true;
                OnChanged(nameof(ScopeBadge));
            }
            ScopeFrame?.Invoke(frame);
        }
        lock (_scopeDiagnosticGate)
        {
            var now = DateTimeOffset.UtcNow;
            _lastGenuineScopeFrame = now;
            _scopeRateWindowFrames++;
            double seconds = (now - _scopeRateWindowStarted).TotalSeconds;
            // The rate is recomputed once at least 2 s have passed. For example, 50 frames in 2.5
            // s gives 20 frames per second.
            if (seconds >= 2.0)
            {
                _scopeApproximateFrameRate = _scopeRateWindowFrames / seconds;
                _scopeRateWindowFrames = 0;
                _scopeRateWindowStarted = now;
            }
        }
        // Capture sees every frame on the producer thread, before coalescing.
        ScopeCaptured?.Invoke(d);

        // Keep only the newest scope frame.
        lock (_scopeDispatchGate)
        {
            _pendingScopeFrame = d;
            // If a dispatch is already queued, returning is enough: that Apply will read this
            // newer frame.
            if (_scopeDispatchPending) return;
            _scopeDispatchPending = true;
        }

        // BeginInvoke (not Invoke), so the caller never waits on the UI thread.
        var dispatcher = Application.Current?.Dispatcher;
        // Apply runs inline when there is no dispatcher or when already on the UI thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
            _ = dispatcher.BeginInvoke(Apply);
        else Apply();
    }

    public string ScopeBadge
    {
        get
        {
            if (_scopeLive)
                return "SCOPE · FT4222 live · 850 pt";
            // Before any live frame: mock mode shows demo text, a connection or a status message
            // shows the scope status (or a starting message), and otherwise the demo text is
            // shown.
            return _state.Mock ? "SCOPE · demo render (mock)"
                : _state.Connected || !string.IsNullOrEmpty(_state.ScopeStatus)
                ? $"SCOPE · {(string.IsNullOrEmpty(_state.ScopeStatus) ? "FT4222 starting…" : _state.ScopeStatus)}"
                : "SCOPE · demo render";
        }
    }

    public async Task<(bool Ok, string Status)> RestartScopeAsync()
    {
        // While disconnected, a failure tuple is returned without calling the service.
        if (!_state.Connected) return (false, "com-only mode – connect the CAT port first");
        var result = await _svc.StartScopeAsync();
        OnChanged(nameof(ScopeBadge));
        return result;
    }

    internal static bool IsCwMonitorPassThrough(string? mode, bool appCwKeying) =>
        mode is "CW" or "CW-L" or "CW-R" && !appCwKeying;

    /// <summary>
    /// Examples: CW with PTT and no app keying stays open, USB with PTT mutes, and PTT preparation
    /// mutes in any mode.
    /// </summary>
    internal static bool ShouldMuteRx(string? mode, bool ptt, bool appCwKeying, bool pttPreparing) =>
        (ptt && !IsCwMonitorPassThrough(mode, appCwKeying)) || pttPreparing;

    /// <summary>
    /// Remote RX has no CW exception; any transmit-related flag mutes it.
    /// </summary>
    internal static bool ShouldMuteRemoteRx(bool ptt, bool pttPreparing, bool transmitPending) =>
        ptt || pttPreparing || transmitPending;

    private void ApplyRxMute(RadioState s)
    {
        bool cwPassThrough = IsCwMonitorPassThrough(s.Mode, KeyboardCw.IsSending);
        bool mute = ShouldMuteRx(s.Mode, s.Ptt, KeyboardCw.IsSending, _pttPreparing);
        _audio.Muted = mute;
        // The remote mute is applied only when a remote media session exists.
        if (_remoteMedia is { } remoteMedia)
            remoteMedia.RxMuted = ShouldMuteRemoteRx(
                s.Ptt, _pttPreparing, _remoteSession?.TransmitPending == true);

        // Record the output actually used for RX. This split makes no-sound
        // reports diagnosable: capture keeps flowing, but playback is muted.
        if (_lastRxMuted != mute)
        {
            _lastRxMuted = mute;
            CwDiagnostics.Log(
                $"RX {(mute ? "MUTED" : "OPEN")} | mode={s.Mode ?? "?"} tx={s.Ptt} " +
                $"appKeying={KeyboardCw.IsSending} cwPassThrough={cwPassThrough} " +
                $"speaker={SelectedSpeaker?.Name ?? "<none>"}");
        }
    }

    private void OnLocalTxMetersChanged()
    {
        // Coalesce the local meter notifications into one pending dispatcher call.
        void Apply()
        {
            // The pending flag is cleared first, so a meter change during Apply schedules another
            // update.
            Interlocked.Exchange(ref _txMeterUiPending, 0);
            // In remote mode, local meter updates are ignored.
            if (IsRemoteMode) return;
            OnChanged(nameof(PoMeterRaw));
            OnChanged(nameof(AlcMeterRaw));
            OnChanged(nameof(SwrMeterRaw));
            OnChanged(nameof(CompMeterRaw));
            OnChanged(nameof(PoFraction));
            OnChanged(nameof(AlcFraction));
            OnChanged(nameof(SwrFraction));
        }
        // Only the caller that changes the flag from 0 to 1 schedules a dispatch; later callers
        // rely on that pending call.
        if (Interlocked.Exchange(ref _txMeterUiPending, 1) != 0) return;
        var dispatcher = (System.Windows.Threading.Dispatcher?)_uiDispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Once dispatcher shutdown has started, nothing is queued and the flag is cleared.
            if (!dispatcher.HasShutdownStarted)
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, (Action)Apply);
            else Interlocked.Exchange(ref _txMeterUiPending, 0);
        }
        else Apply();
    }
}
