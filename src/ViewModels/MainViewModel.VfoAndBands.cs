using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;
using FT710Remote.Audio;
using FT710Remote.Cw;
using FT710Remote.Cat;
using FT710Remote.Radio;
using FT710Remote.Remote;

namespace FT710Remote.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    public string VfoAStatus
    {
        get
        {
            // Push-pull: the foreground VFO runs the receive + transmit chain,
            // so it reads "RX / TX"; in split the other VFO is what you
            // transmit on.
            if (IsVfoAActive) return _state.Split ? "RX" : "RX / TX";
            return _state.Split ? "TX" : "";
        }
    }
    public string VfoBStatus
    {
        get
        {
            if (IsVfoBActive) return _state.Split ? "RX" : "RX / TX";
            return _state.Split ? "TX" : "";
        }
    }

    // Digital readout of the inactive VFO, shown on the main VFO frame next
    // to the active readout.
    public string InactiveVfoDisplay => FmtFreq(_state.ActiveVfo == 'b' ? _state.VfoA : _state.VfoB);

    // The inactive VFO's frequency (== InactiveVfoDisplay's value), and a label naming
    // it — for the touch keypad dialog opened by tapping OTHER VFO's readout.
    public long? InactiveVfoHz => _state.ActiveVfo == 'b' ? _state.VfoA : _state.VfoB;
    public string InactiveVfoLabel => _state.ActiveVfo == 'b' ? "VFO-A" : "VFO-B";

    public string ActiveVfoStatus => _state.Split ? "RX" : "RX / TX";

    // Explicitly point the radio at a VFO (TV ▲ ▼ on the sub-readout).
    public void SetActiveVfo(char v)
    {
        if (!IsConnected) return;
        BeginExplicitScopeReanchor();
        NoteCwConsoleVfoSelection(char.ToLowerInvariant(v) == 'b' ? 'b' : 'a');
        // When a remote console is handling the VFO selection, the request goes to it and the
        // pending CW console selection is kept. It is cleared only after the local service has
        // been told.
        if (PendingRemoteConsoleVfoSelection(out var remote, out var remoteResult))
        {
            remote.SetActiveVfo(v, remoteResult);
            return;
        }
        _svc.SetActiveVfo(v);
        _cwConsoleVfoSelection = null;
    }

    // Exchange VFO A and VFO B (CAT SV).
    public void SwapVfos()
    {
        if (!IsConnected) return;
        BeginExplicitScopeReanchor();
        // The swap is recorded as a selection of the opposite VFO, because after SV the other
        // VFO's frequency is in the foreground.
        NoteCwConsoleVfoSelection(_state.ActiveVfo == 'b' ? 'a' : 'b');
        if (PendingRemoteConsoleVfoSelection(out var remote, out var remoteResult))
        {
            remote.SwapVfo(remoteResult);
            return;
        }
        _svc.SwapVfo();
        _cwConsoleVfoSelection = null;
    }

    // Copy VFO A's frequency onto VFO B (this radio's AB / A=B). Unlike SV, the
    // radio leaves the foreground VFO selected, so the RX/TX assignment does not
    // change silently.
    void CopyVfoAToB()
    {
        if (!IsConnected) return;
        BeginExplicitScopeReanchor();
        _svc.CopyVfoAToB();
    }

    static OperatingPreferences LoadOperating(string? path = null)
    {
        try
        {
            // A missing, unreadable or null-deserialised file falls back to ham mode, UK region,
            // notice not shown and channelized tuning.
            return JsonSerializer.Deserialize<OperatingPreferences>(File.ReadAllText(path ?? OperatingPath)) ??
                   new OperatingPreferences(false, CbRegion.UK, false, CbTuningMode.Channelized);
        }
        catch { return new OperatingPreferences(false, CbRegion.UK, false, CbTuningMode.Channelized); }
    }
    void SaveOperating()
    {
        // Save failures from IO or access errors are ignored, so a read-only settings folder never
        // breaks tuning. Other exception types still propagate.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_operatingPath)!); File.WriteAllText(_operatingPath, JsonSerializer.Serialize(_operating)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // CB MODE is LIVE: toggling it immediately retunes the radio (entering
    // tunes 27.555 USB on VFO B / 27.385 LSB on VFO A; leaving tunes the 40 m
    // preset on VFO B and the 20 m preset on VFO A), with no separate Tune
    // button to miss.
    public bool IsCbMode
    {
        get => _operating.Cb;
        set
        {
            if (_operating.Cb == value) return;
            // The viewport-change notice fires before any state changes, so listeners see the old
            // layout.
            ScopeViewportChanging?.Invoke();
            _operating = _operating with { Cb = value };
            SaveOperating();
            OnChanged(nameof(IsCbMode)); OnChanged(nameof(IsHamMode)); OnChanged(nameof(IsClassicMode)); OnChanged(nameof(IsSpectrumMode));
            NotifyShownLayout(false);
            // Bindings refresh before the retune is queued. EnterCb and LeaveCb return without
            // tuning when disconnected, but the saved mode still changes.
            RefreshCb();
            if (value) EnterCb();
            else LeaveCb();
        }
    }
    public bool IsHamMode
    {
        get => !IsCbMode;
        set => IsCbMode = !value;
    }
    public bool CbNoticeShown
    {
        get => _operating.CbNoticeShown;
        // The notice flag is saved without raising a change notification and without retuning.
        set { _operating = _operating with { CbNoticeShown = value }; SaveOperating(); } // mark only — no retune
    }
    public CbRegion CbRegion
    {
        get => _operating.Region;
        set
        {
            if (_operating.Region == value) return;
            _operating = _operating with { Region = value };
            SaveOperating();
            OnChanged(nameof(CbRegion));
            RefreshCb();
        }
    }
    public CbTuningMode CbTuning => _operating.TuningMode;
    public bool IsCbFreeTune => IsCbMode && CbTuning == CbTuningMode.FreeTune;

    public string CbRegionLabel => CbBand.Label(CbRegion);
    public ICommand CbRegionCommand { get; private set; } = null!;

    public ICommand CbChannelCommand { get; private set; } = null!;

    public IReadOnlyList<CbChannelItem> CbChannels
    {
        get
        {
            // The numbers/highlight always reflect the radio's CURRENT CB
            // channel so the grid follows rollover automatically; the bank
            // toggle only switches which bank is *shown* (high = ch+40).
            var current = CbChannelOf(CurrentFreq);
            if (current != _cbLastActive)
            {
                _cbLastActive = current;
                // The bank follows the radio only when the active channel changes. A manual bank
                // toggle therefore sticks until the radio moves to another channel. Channel 41 or
                // above selects the upper bank.
                if (current is int ch && HasCbUpperBank && _cbUpperBank != (ch > 40))
                { _cbUpperBank = ch > 40; OnChanged(nameof(CbUpperBank)); OnChanged(nameof(CbLowerBank)); }
            }
            // Grid numbers are rebuilt on every read. In the upper bank the item at index 0 is
            // channel 41, index 1 is channel 42, and so on.
            int bank = CbUpperBank ? 41 : 1;
            for (int k = 0; k < _cbChannels.Count; k++)
            {
                _cbChannels[k].Number = bank + k;
                _cbChannels[k].IsActive = _cbChannels[k].Number == current;
            }
            return _cbChannels;
        }
    }

    // Regions with more than 40 channels have a lower (1-40) and upper (41+)
    // bank; the bank toggle switches between them. Single-bank regions hide
    // the toggle.
    public bool HasCbUpperBank => CbBand.ChannelCount(CbRegion) > 40;
    public bool CbUpperBank => HasCbUpperBank && _cbUpperBank;
    public bool CbLowerBank => !CbUpperBank;
    public ICommand CbBankCommand { get; private set; } = null!;

    void SetCbUpperBank(bool upper)
    {
        if (_cbUpperBank == upper) return;
        _cbUpperBank = upper;
        OnChanged(nameof(CbUpperBank));
        OnChanged(nameof(CbLowerBank));
        OnChanged(nameof(CbChannels));
    }

    // VFO-B stays visible in CB MODE, but it must speak the same language:
    // a CB frequency is "CH 23" on both readouts. Empty outside channelized
    // CB MODE or off-plan.
    public string VfoAChannel => IsCbChannelized && _state.VfoA is { } ofa && CbBand.Channel(CbRegion, ofa) is { } ca ? $"CH {ca}" : "";
    public string VfoBChannel => IsCbChannelized && _state.VfoB is { } ofb && CbBand.Channel(CbRegion, ofb) is { } cb ? $"CH {cb}" : "";
    public bool HasVfoAChannel => VfoAChannel.Length > 0;
    public bool HasVfoBChannel => VfoBChannel.Length > 0;
    bool IsCbChannelized => IsCbMode && CbTuning == CbTuningMode.Channelized;
    int? CbChannelOf(long hz) => IsCbChannelized ? CbBand.Channel(CbRegion, hz) : null;

    void EnterCb()
    {
        if (!IsConnected) return;
        // Both VFOs are set up on the 11 m plan, then the radio returns to the
        // VFO that was in use.
        char back = RequestedOperatingVfo;
        // Every radio step is followed by a generation check. A newer transition then aborts this
        // one midway instead of interleaving VFO, mode and frequency commands.
        QueueBandTransition((radio, generation) =>
        {
            // 27.555 USB on VFO B, 27.385 LSB on VFO A.
            radio.SetActiveVfo('b');
            SetTransitionMode(radio, generation, "USB", null);
            if (!TransitionContextCurrent(radio, generation)) return;
            radio.SetFrequency('b', 27555000);
            if (!TransitionContextCurrent(radio, generation)) return;
            radio.SetActiveVfo('a');
            SetTransitionMode(radio, generation, "LSB", null);
            if (!TransitionContextCurrent(radio, generation)) return;
            radio.SetFrequency('a', 27385000);
            if (!TransitionContextCurrent(radio, generation)) return;
            // Returning to VFO B happens only when B was the operator's VFO. Otherwise the
            // sequence already ends on VFO A.
            if (back == 'b')
                radio.SetActiveVfo('b');
        }, back, false);
    }

    void LeaveCb()
    {
        if (!IsConnected) return;
        var twenty = BandPresets["20"]; // exit CB → VFO A on the 20 m preset, VFO B on the 40 m preset
        var forty = BandPresets["40"];
        // The band highlight moves to 20 before the queued commands run, because the transition
        // ends with VFO A on the 20 m preset.
        SelectedBand = "20";
        QueueBandTransition((radio, generation) =>
        {
            radio.SetActiveVfo('b');
            SetTransitionMode(radio, generation, forty.Mode, null);
            if (!TransitionContextCurrent(radio, generation)) return;
            radio.SetFrequency('b', forty.FrequencyHz);
            if (!TransitionContextCurrent(radio, generation)) return;
            radio.SetActiveVfo('a');
            SetTransitionMode(radio, generation, twenty.Mode, null);
            if (TransitionContextCurrent(radio, generation))
                radio.SetFrequency('a', twenty.FrequencyHz);
        }, 'a', false);
    }

    void RefreshCb()
    {
        foreach (var p in new[] { nameof(CbRegionLabel), nameof(CbTuning), nameof(IsCbFreeTune), nameof(HasCbUpperBank), nameof(CbUpperBank), nameof(CbLowerBank), nameof(CbChannels), nameof(VfoAChannel), nameof(VfoBChannel), nameof(HasVfoAChannel), nameof(HasVfoBChannel) }) OnChanged(p);
        RefreshVfoStatus(); // keep the CB row under VFO B in step with its radio
    }

    void SetCbTuningMode(CbTuningMode mode)
    {
        if (_operating.TuningMode == mode) return;
        _operating = _operating with { TuningMode = mode };
        SaveOperating();
        RefreshCb();
    }

    void InitCb()
    {
        CbRegionCommand = new RelayCommand(p =>
        {
            if (!Enum.TryParse<CbRegion>(p?.ToString(), out var region)) return;
            // The plan selection is computed against the old region and the current frequency
            // before CbRegion changes. Setting the region first would lose the frequency's meaning
            // in the previous plan.
            var (_, hz, mode) = CbBand.PlanSelection(CbRegion, region, CurrentFreq);
            SetCbTuningMode(CbTuningMode.Channelized);
            CbRegion = region;
            QueueCbTune(hz, mode);
        }, _ => IsConnected);
        CbChannelCommand = new RelayCommand(p => TuneCb(p?.ToString()), _ => IsConnected);
        CbBankCommand = new RelayCommand(p => SetCbUpperBank((p?.ToString()) == "upper"), null);
    }

    void TuneCb(string? which)
    {
        if (!IsConnected || which is null) return;
        long hz;
        string mode;
        // DX is the only non-numeric choice and switches to free tune. Any other text that does
        // not parse as an integer is ignored.
        if (which == "DX") { SetCbTuningMode(CbTuningMode.FreeTune); hz = 27555000; mode = "USB"; }
        else if (int.TryParse(which, out var n))
        {
            SetCbTuningMode(CbTuningMode.Channelized);
            var def = CbBand.Definition(CbRegion, n);
            hz = def.FrequencyHz;
            mode = def.PreferredMode;
        }
        else return;
        QueueCbTune(hz, mode);
    }

    void QueueCbTune(long hz, string mode)
    {
        ScopeViewportChanging?.Invoke();
        // Tune on the VFO the operator is working on.
        char vfo = RequestedOperatingVfo;
        // Scope mode 2 is read as fixed mode here. It is captured before queuing, so the
        // transition acts on the mode selected when the tune was asked for.
        bool fixedScope = ScopeModeSel == 2;
        QueueBandTransition((radio, generation) =>
        {
            // Only switch the VFO/mode when they're actually wrong: while
            // rolling over CB channels this (runs every tune) would otherwise
            // send redundant commands per channel.
            if (radio.State.ActiveVfo != vfo) radio.SetActiveVfo(vfo);
            if (radio.State.Mode != mode) SetTransitionMode(radio, generation, mode, null);
            if (!TransitionContextCurrent(radio, generation)) return;
            radio.SetFrequency(vfo, hz);
            // Fixed scope: recentre the window on the new tune when it falls outside it.
            // A tune that STAYS inside the current window leaves it alone.
            if (fixedScope && TransitionContextCurrent(radio, generation)
                && !InsideScopeWindow(radio.State, hz))
                radio.SetScopeFixedWindowCentered(hz);
        }, vfo, true);
    }

    // Whether hz lies inside the scope's current window, clear of a margin at each edge.
    static bool InsideScopeWindow(RadioState state, long hz)
    {
        long left = state.ScopeWinLeft, right = state.ScopeWinRight;
        // A zero, negative or inverted window means the scope edges are not known yet. Reporting
        // false then makes a fixed-scope tune recentre instead of trusting stale edges.
        if (left <= 0 || right <= left) return false;
        // The margin is one twentieth of the window width on each side. For a window from
        // 14,000,000 to 14,200,000 Hz the margin is 10,000 Hz, so only 14,010,000 to 14,190,000
        // counts as inside.
        long in10 = (right - left) / 20; // 5 % margin
        return hz >= left + in10 && hz <= right - in10;
    }

    public string SelectedBand
    { get => _selectedBand; set { if (_selectedBand == value) return; _selectedBand = value; OnChanged(nameof(SelectedBand)); } }

    FT710Remote.Radio.BandTuning? TuningFor(string band, string mode)
    {
        var tuning = _bandStack.RecallTuning(BandStack.TuningKey(band, mode));
        if (tuning is null)
        {
            // A non-CW band with no memory inherits the last non-CW tuning, which may still be
            // null. A CW band with no memory falls back to the shared CW view.
            if (!BandStack.IsCwMode(mode)) return _lastNonCwTuning;
            tuning = new BandTuning(_cwView.StepHz, _cwView.SpanIndex); // natural-CW default: the remembered CW view
        }
        return tuning;
    }

    int SpanFor(string band, string mode) => TuningFor(band, mode)?.SpanIndex ?? _spanIdx;

    void ApplyBandTuning(string band, string mode)
    {
        var key = BandStack.TuningKey(band, mode);
        // Returning on an unchanged key keeps repeated calls on the same band and mode from
        // reapplying step and span over the user's live edits.
        if (key == _tuningKey) return;
        _tuningKey = key;
        var tuning = TuningFor(band, mode);
        // With no memory and a non-CW mode, the current step and span are kept and captured as the
        // fallback for later non-CW bands.
        if (tuning is null) { _lastNonCwTuning = new BandTuning(_stepHz, _spanIdx); return; }
        // While this flag is set, the StepHz setter's RememberTuning call returns early. Without
        // it, restoring a band's memory would write that same memory back and overwrite the CW
        // view.
        _applyingTuning = true; // restoring memory — don't re-record it
        try
        {
            StepHz = tuning.StepHz;
            // The span is pushed to the radio only while connected and not paired to a remote
            // operator, and only when it differs from the current one.
            if (IsConnected && !RemoteOperatorPaired && SpanSel != tuning.SpanIndex) SpanSel = tuning.SpanIndex;
        }
        finally { _applyingTuning = false; }
        // Only non-CW tunings become the fallback, so a CW band's narrow step never leaks into SSB
        // bands that have no memory yet.
        if (!BandStack.IsCwMode(mode)) _lastNonCwTuning = tuning;
    }

    // Remember the current step + span against the current band/mode key (any
    // change of either lands here).
    void RememberTuning()
    {
        if (_applyingTuning || _tuningKey is null) return;
        var now = new BandTuning(_stepHz, _spanIdx);
        if (_bandStack.RememberTuning(_tuningKey, now)) _bandStackStore.Save(_bandStack);
        // CW keys also mirror into the shared CW view and its file, so any CW band without its own
        // memory opens with the latest CW step and span.
        if (_tuningKey.EndsWith("|CW", StringComparison.Ordinal)) { _cwView.StepHz = now.StepHz; _cwView.SpanIndex = now.SpanIndex; _cwView.Save(_cwViewPath); } // remembered CW view
        else _lastNonCwTuning = now;
    }

    // Remember the current frequency/mode against the matching amateur band. It
    // waits briefly so frequency followers do not store transients.
    void RememberBandPosition(string band)
    {
        // Nothing is recorded while transmitting, while a VFO switch is still pending, before the
        // mode is known, or with no valid frequency. Storing then would file a transient position
        // under this band.
        if (!IsConnected || IsTx || _requestedOperatingVfo is not null || _state.Mode is null || CurrentFreq <= 0) return;
        // The filter width is kept only for the SSB, CW and DATA modes. Other modes store null, so
        // recalling them leaves the radio's filter untouched.
        var entry = new BandStackEntry(CurrentFreq, _state.Mode, _state.Mode is "USB" or "LSB" or "CW" or "CW-L" or "CW-R" or "DATA" or "DATA-L" ? _state.FilterIdx : null);
        var now = DateTime.UtcNow;
        // Any change of band or of frequency, mode or filter restarts the settle timer. A value is
        // stored only when the same band and entry are seen again at least BandStackSettle after
        // first appearing. This relies on the method being called repeatedly.
        if (_stackCandidateBand != band || _stackCandidate != entry)
        {
            // A fresh (or changed) candidate may arrive right after a band
            // change; recording it instantly would store transients under the
            // new band. Remember only once the candidate has held for
            // BandStackSettle without changing.
            _stackCandidate = entry;
            _stackCandidateBand = band;
            _stackCandidateSince = now;
            return;
        }
        if (now - _stackCandidateSince < BandStackSettle) return; // still settling
        // The store is written only when Remember reports a change, so a repeated identical
        // position causes no disk write.
        if (_bandStack.Remember(band, entry)) _bandStackStore.Save(_bandStack);
    }

    static void ApplyStackedWidth(IRadioSession radio, BandStackEntry entry)
    {
        if (entry.WidthIndex is int width) radio.SetFilterWidth(width);
    }

    void ApplyBandPreset(object? parameter)
    {
        if (!IsConnected) return;
        var band = parameter?.ToString() ?? "";
        if (!BandPresets.TryGetValue(band, out var preset)) return;
        ScopeViewportChanging?.Invoke();
        SelectedBand = band;
        // The stack's core call: a band button recalls the CHANNEL you left —
        // frequency + mode + filter width — falling back to the preset's own
        // frequency+mode only before that band has ever been visited.
        var target = _bandStack.Recall(band) ?? new BandStackEntry(preset.FrequencyHz, preset.Mode, null);
        // Restore the span you were using on that band (sticky default until one is set).
        int targetSpan = SpanFor(band, target.Mode);
        int scopeMode = ScopeModeSel;
        // Tune the VFO the operator is working on.
        char vfo = RequestedOperatingVfo;
        QueueBandTransition((radio, generation) =>
        {
            // The VFO is switched only if needed. The mode is set unconditionally so the recalled
            // channel's mode always applies.
            if (radio.State.ActiveVfo != vfo) radio.SetActiveVfo(vfo);
            SetTransitionMode(radio, generation, target.Mode, null);
            if (!TransitionContextCurrent(radio, generation)) return;
            radio.SetFrequency(vfo, target.FrequencyHz);
            if (!TransitionContextCurrent(radio, generation)) return;
            ApplyStackedWidth(radio, target);
            if (!TransitionContextCurrent(radio, generation)) return;
            radio.SetScopeSpan(targetSpan);
            // Fixed scope: the window also follows a band change.
            if (!TransitionContextCurrent(radio, generation)) return;
            if (scopeMode == 2) radio.SetScopeFixedWindowCentered(target.FrequencyHz);
        }, vfo, true);
    }

    public long StepHz
    {
        get => _stepHz;
        set { if (_stepHz == value) return; _stepHz = value; OnChanged(nameof(StepHz)); RefreshVfoStatus(); RememberTuning(); }
    }

    // Focused-VFO readout fields.
    // Above the readout: band label (11 m), mode, RX BW and TX BW.
    // Below the readout: AGC and STEP (or CH SPACING on channelized 11 m).
    public IReadOnlyList<VfoField> VfoAFieldsTop => _vfoAFieldsTop ??= VfoFieldsTop(_state.VfoA ?? 0);
    public IReadOnlyList<VfoField> VfoBFieldsTop => _vfoBFieldsTop ??= VfoFieldsTop(_state.VfoB ?? 0);
    public IReadOnlyList<VfoField> VfoAFieldsBottom => _vfoAFieldsBottom ??= VfoFieldsBottom(_state.VfoA ?? 0);
    public IReadOnlyList<VfoField> VfoBFieldsBottom => _vfoBFieldsBottom ??= VfoFieldsBottom(_state.VfoB ?? 0);
    IReadOnlyList<VfoField> VfoFieldsTop(long vfoHz)
    {
        var f = new List<VfoField>();
        if (!IsConnected) return f;
        // Name the band in the mode row so an 11 m VFO stays identifiable on
        // its own live meter even when the tuning has moved off the plan.
        if (IsElevenMetreFrequency(vfoHz)) f.Add(new VfoField("", IsCbFreeTune ? "11m DX" : CbRegionLabel));
        if (_state.Mode is not null) f.Add(new VfoField("", _state.Mode));
        if (_state.Mode is "AM" or "AM-N" or "FM" or "FM-N") f.Add(new VfoField("RX BW", ReceiveWidthText));
        // While a passband change is in flight, the requested width index is shown instead of the
        // radio's stale one.
        if (_state.Mode is "LSB" or "USB" && _state.FilterIdx is int fi) { var fw = CatCommands.FilterLabelForIndex(_svc.ReceivePassbandBusy ? _receiveWidthIndex : fi); if (fw.Length > 0) f.Add(new VfoField("RX BW", fw + " kHz")); }
        // With no filter index, ClarStepHz stands in as the width index.
        if (_state.Mode is "CW" or "CW-L" or "CW-R") { var w = CatCommands.CwWidthHz(_state.FilterIdx ?? ClarStepHz); if (w is not null) f.Add(new VfoField("RX BW", w >= 1000 ? $"{w.Value / 1000.0:0.0#} kHz" : $"{w.Value} Hz")); }
        if (_state.Mode is "DATA" or "DATA-L") { var w = CatCommands.CwWidthHz((_svc.ReceivePassbandBusy ? _receiveWidthIndex : _state.FilterIdx) ?? 18); if (w is not null) f.Add(new VfoField("RX BW", w >= 1000 ? $"{w.Value / 1000.0:0.0#} kHz" : $"{w.Value} Hz")); }
        if (TxBpfSupported && _txBpfIndex >= 0 && _txBpfIndex < TxBpfOptions.Count)
        {
            // The option reads "low–high Hz"; show the passband width.
            var parts = TxBpfOptions[_txBpfIndex].Replace("Hz", "").Split('–');
            // A label that does not split into exactly two integer parts adds no TX BW field. For
            // "300–2700 Hz" the field reads 2.4 kHz.
            if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out var txLo) && int.TryParse(parts[1].Trim(), out var txHi))
                f.Add(new VfoField("TX BW", $"{(txHi - txLo) / 1000.0:0.0} kHz"));
        }
        return f;
    }
    IReadOnlyList<VfoField> VfoFieldsBottom(long vfoHz)
    {
        var f = new List<VfoField>();
        // AGC + STEP live on EVERY VFO row. On an 11 m VFO the row also
        // carries "11M".
        if (IsConnected && _state.Agc >= 0) f.Add(new VfoField("AGC", _state.Agc == 0 ? "OFF" : AgcSel));
        if (IsElevenMetreFrequency(vfoHz))
        {
            f.Add(new VfoField("", "11M"));
            // Channelized moves are interval-exact (10 kHz grid), so the
            // channel spacing replaces the STEP capsule.
            if (IsCbChannelized)
                f.Add(new VfoField("CH SPACING", "10 kHz"));
            else
                f.Add(StepField());
        }
        else f.Add(StepField());
        return f;
    }

    VfoField StepField() => new("STEP", StepHz >= 1000 ? $"{StepHz / 1000.0:0.###} kHz" : $"{StepHz} Hz");

    void RefreshVfoStatus()
    {
        // Rebuild the VFO field rows only when one of their inputs changed, so
        // an unrelated update doesn't replace the collections.
        var ctx = new VfoFieldsContext(IsConnected, _state.Mode, CurrentMode, _state.VfoA, _state.VfoB,
            _state.FilterIdx, _receiveWidthIndex, _state.Agc, _agc, _txBpfIndex, StepHz, IsCbMode, CbRegion, CbTuning, _svc.ReceivePassbandBusy);
        // The context is a value comparison, so an update that changes none of these inputs raises
        // no notification.
        if (_vfoFieldsContext == ctx) return;
        _vfoFieldsContext = ctx;
        SetFieldsIfChanged(ref _vfoAFieldsTop, VfoFieldsTop(_state.VfoA ?? 0), nameof(VfoAFieldsTop));
        SetFieldsIfChanged(ref _vfoBFieldsTop, VfoFieldsTop(_state.VfoB ?? 0), nameof(VfoBFieldsTop));
        SetFieldsIfChanged(ref _vfoAFieldsBottom, VfoFieldsBottom(_state.VfoA ?? 0), nameof(VfoAFieldsBottom));
        SetFieldsIfChanged(ref _vfoBFieldsBottom, VfoFieldsBottom(_state.VfoB ?? 0), nameof(VfoBFieldsBottom));
    }

    // Frequency of the selected VFO.
    long CurrentFreq => (SelectedVfo == 'a' ? _state.VfoA : _state.VfoB) ?? 0;
    // Amateur band for a frequency; anything outside the listed bands reads GEN.
    static string BandFromFrequency(long hz) => hz switch
    {
        >= 1800000  and < 2000000  => "160",
        >= 3500000  and < 4000000  => "80",
        >= 7000000  and < 7300000  => "40",
        >= 10100000 and < 10150000 => "30",
        >= 14000000 and < 14350000 => "20",
        >= 18068000 and < 18168000 => "17",
        >= 21000000 and < 21450000 => "15",
        >= 24890000 and < 24990000 => "12",
        >= 28000000 and < 29700000 => "10",
        >= 50000000 and < 54000000 => "6",
        >= 70000000 and < 70500000 => "4",
        _ => "GEN",
    };

    // VFO nudging.
    public void NudgeVfoA(int dir) { if (_state.VfoA is long f) _svc.SetFrequency('a', NudgedFrequency(f, dir)); }
    public void NudgeVfoB(int dir) { if (_state.VfoB is long f) _svc.SetFrequency('b', NudgedFrequency(f, dir)); }
    /// <summary>
    /// 11 m handling applies only in CB mode, over 26.5 to 28.0 MHz inclusive. The 28.0 MHz bound
    /// overlaps the start of the 10 m range in BandFromFrequency.
    /// </summary>
    bool IsElevenMetreFrequency(long hz) => IsCbMode && hz is >= 26500000 and <= 28000000;
    bool IsChannelizedCbFrequency(long hz) => IsCbChannelized && IsElevenMetreFrequency(hz);
    /// <summary>
    /// Outside the channelized 11 m span, nudging uses free-tune stepping by StepHz, even in
    /// channelized CB mode.
    /// </summary>
    long NudgedFrequency(long hz, int dir) =>
        CbBand.NudgeFrequency(CbRegion,
            IsChannelizedCbFrequency(hz) ? CbTuningMode.Channelized : CbTuningMode.FreeTune,
            hz, dir, StepHz);

    // Step one digit of a VFO readout up or down; returns the new frequency,
    // or null when nothing was sent.
    public long? NudgeVfoDigit(char vfo, long placeHz, int direction)
    {
        var requested = char.ToLowerInvariant(vfo) == 'b' ? _state.VfoB : _state.VfoA;
        if (!IsConnected || requested is not { } current) return null;
        // Any positive direction moves up and any negative one moves down by exactly one place. A
        // place of zero or less still moves 1 Hz. The result is clamped to the range shown, so an
        // edge press can return the same frequency.
        long next = Math.Clamp(current + Math.Sign(direction) * Math.Max(1, placeHz), 30000, 75000000);
        _svc.SetFrequency(vfo, next);
        return next;
    }

    // Type-anywhere frequency entry: digits the user types straight onto a
    // readout (keypad dialog or hardware keyboard, digit capsules). Applies
    // only when the text parses to a frequency.
    public bool SetVfoText(char vfo, string text)
    {
        // Unparseable text sends nothing and returns false. This path does not check the
        // connection.
        if (!TryParseVfoFrequency(text, out var hz)) return false;
        _svc.SetFrequency(vfo, hz);
        return true;
    }
}
