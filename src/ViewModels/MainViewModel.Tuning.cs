using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using FT710Remote.Cat;
using FT710Remote.Cluster;
using FT710Remote.Logbook;
using FT710Remote.Radio;
using FT710Remote.Remote;
using FT710Remote.Scope;
using FT710Remote.Audio;

namespace FT710Remote.ViewModels;
/// Property display strings live here rather than in the
/// view so the GUI is a pure rendering layer: bind, don't compute.
public sealed partial class MainViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// Parse a frequency typed by the operator: "14230000", "14.230", "14,230" or
    /// "14.230.000". Without a separator, 7 or more digits are read as Hz, 4-6 digits
    /// as kHz and fewer as MHz; a single separator marks MHz. A value outside the
    /// radio's 30 kHz-75 MHz range is rejected.
    public static bool TryParseVfoFrequency(string text, out long hz)
    {
        hz = 0;
        string compact = text.Trim().Replace("MHz", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (compact.Length == 0 || compact.Any(c => !char.IsDigit(c) && c != '.' && c != ','))
            return false;

        // Separators are counted after "MHz" is removed and the allowed characters checked, so
        // "14.230 MHz" parses the same as "14.230".
        int separators = compact.Count(c => c == ',' || c == '.');
        if (separators == 1)
        {
            // A single separator is the decimal MHz form: "14.3" or "14,3".
            if (!decimal.TryParse(compact.Replace(',', '.'),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out decimal mhz))
                return false;
            // "14.3" gives 14,300,000 Hz and "14,230" gives 14,230,000 Hz. A single comma is
            // always the decimal MHz form, never a thousands group.
            hz = (long)Math.Round(mhz * 1_000_000m);
        }
        else
        {
            if (separators > 1)
            {
                // Grouped form: one or two leading digits followed by 3-digit groups.
                var groups = compact.Replace(',', '.').Split('.');
                // Only "d.ddd" or "dd.ddd.ddd" style groupings pass, so "14.23.000" or
                // "143.230.000" is refused before the separators are stripped.
                if (groups.Length is < 2 or > 3 ||
                    groups[0].Length is < 1 or > 2 ||
                    groups.Skip(1).Any(group => group.Length != 3 || !group.All(char.IsDigit)))
                    return false;
            }

            string digits = new(compact.Where(char.IsDigit).ToArray());
            if (digits.Length == 0 || !long.TryParse(digits, out long value))
                return false;

            // Digit count picks the unit: "14230" (5 digits) gives 14,230,000 Hz, "14" gives
            // 14,000,000 Hz and "14.230.000" (8 digits once the separators are dropped) gives
            // 14,230,000 Hz. Over 19 digits long.TryParse fails, so overflow is rejected rather
            // than wrapped.
            hz = digits.Length >= 7 ? value : digits.Length >= 4 ? value * 1_000 : value * 1_000_000;
        }
        // The range check covers both branches, so "14" (14 MHz) passes while "1" (1 MHz) is
        // refused, as are "29" (29 kHz) and "80" (80 MHz).
        return hz is >= 30_000 and <= 75_000_000;
    }

    /// Tunes VFO-A to the given frequency rounded to 1 kHz.
    public void TuneVfoA(long hz)             // cluster rows: new frequency lands on VFO-A
    {
        // For example, 14,230,499 Hz is tuned as 14,230,000 Hz.
        if (IsConnected)
            _svc.SetFrequency('a', SnapHz(hz, 1000));
    }

    public long? ActiveVfoHz => _state.ActiveVfo == 'b' ? _state.VfoB : _state.VfoA;
    public string ActiveVfoDisplay => FmtFreq(ActiveVfoHz);

    public long ScopeWinLeft => _state.ScopeWinLeft;
    public bool IsMock => _state.Mock;
    public long ScopeWinRight => _state.ScopeWinRight;

    /// Receive passband filtering is valid only in receive SSB and DATA modes.
    public bool ReceivePassbandSupported => IsConnected && CurrentMode is "USB" or "LSB" or "DATA" or "DATA-L";

    // Receive filter depends on the current mode: SSB and DATA use
    // separate width tables (0 = DEFAULT).
    private bool IsDataPassbandMode => CurrentMode is "DATA" or "DATA-L";
    /// <summary>
    /// DATA modes index the CW width table, so the same index gives a different width than it would
    /// in SSB.
    /// </summary>
    private int? PassbandWidthHz(int index) =>
        IsDataPassbandMode ? CatCommands.CwWidthHz(index) : CatCommands.SsbWidthHz(index);
    /// Highest receive width index for the current mode.
    public int ReceiveWidthMax => IsDataPassbandMode ? CatCommands.CwWidthCount : 23;

    /// Unlike the main Filter control, this controls receive passband only.
    public bool NarrowSupported => IsConnected && !IsTx &&
        CurrentMode is "AM" or "AM-N" or "FM" or "FM-N";
    public bool ReceiveNarrow
    {
        get => CurrentMode is "AM-N" or "FM-N";
        set
        {
            if (!NarrowSupported || value == ReceiveNarrow) return;
            CurrentMode = CurrentMode.StartsWith("AM")
                ? (value ? "AM-N" : "AM")
                : (value ? "FM-N" : "FM");
            RefreshReceivePassband();
        }
    }
    public double ReceiveWidthIndex
    {
        // A negative stored index reads as 0 (DEFAULT), which keeps the slider inside its range.
        get => Math.Max(0, _receiveWidthIndex);
        set
        {
            // The value is clamped before the support check, and 0 stays reachable because it
            // means DEFAULT.
            int next = Math.Clamp((int)Math.Round(value), 0, ReceiveWidthMax);
            if (!ReceivePassbandSupported || _receiveWidthIndex == next) return;
            _receiveWidthIndex = next;
            _svc.QueueReceivePassband(next, null);
            RefreshReceivePassband();
        }
    }
    public double ReceiveShiftHz
    {
        get => _receiveShift ?? 0;
        set
        {
            // Snap to 20 Hz steps within +/-1200 Hz.
            int next = Math.Clamp((int)Math.Round(value / 20) * 20, -1200, 1200);
            if (!ReceivePassbandSupported || _receiveShift == next) return;
            _receiveShift = next;
            _svc.QueueReceivePassband(null, next);
            RefreshReceivePassband();
        }
    }

    /// Sets the radio's SH/SL passband directly from waterfall
    /// handles. The radio remains authoritative.
    public void SetReceivePassbandFromDisplay(int widthHz, int shiftHz)
    {
        if (!ReceivePassbandSupported) return;
        // The search starts at index 1, so dragging never selects DEFAULT (0). On equal distance
        // OrderBy keeps the lower index, because the sort is stable.
        int width = Enumerable.Range(1, ReceiveWidthMax)
            .OrderBy(index => Math.Abs((PassbandWidthHz(index) ?? widthHz) - widthHz))
            .First();
        int shift = Math.Clamp((int)Math.Round(shiftHz / 20.0) * 20, -1200, 1200);
        if (_receiveWidthIndex == width && _receiveShift == shift) return;
        _receiveWidthIndex = width;
        _receiveShift = shift;
        _svc.QueueReceivePassband(width, shift);
        RefreshReceivePassband();
    }
    /// <summary>
    /// AM and FM have fixed widths, so the mode's width is shown in place of an index.
    /// </summary>
    public string ReceiveWidthText => IsConnected && CurrentMode is "AM" or "AM-N" or "FM" or "FM-N"
        ? $"{FilterWidthHz / 1000.0:0.#} kHz"
        : ReceivePassbandSupported
            ? (_receiveWidthIndex == 0
                ? "DEFAULT"
                : PassbandWidthHz(_receiveWidthIndex) is { } hz
                    ? (hz < 1000 ? $"{hz} Hz" : $"{hz / 1000.0:0.0##} kHz")
                    : "--")
            : "--";
    public string ReceiveShiftText => ReceivePassbandSupported && _receiveShift is { } shift
        ? $"{shift:+0;-0;0} Hz" : "--";
    public long PassbandShiftHz => ReceivePassbandSupported ? _receiveShift ?? 0 : 0;
    private void RefreshReceivePassband()
    {
        OnChanged(nameof(ReceivePassbandSupported));
        OnChanged(nameof(NarrowSupported));
        OnChanged(nameof(ReceiveNarrow));
        OnChanged(nameof(PassbandCentered));
        OnChanged(nameof(ReceiveWidthIndex));
        OnChanged(nameof(ReceiveWidthMax));
        OnChanged(nameof(ReceiveWidthText));
        OnChanged(nameof(ReceiveShiftHz));
        OnChanged(nameof(ReceiveShiftText));
        OnChanged(nameof(PassbandShiftHz));
        OnChanged(nameof(FilterWidthHz));
        RefreshVfoStatus();
    }

    /// True when _state.Mode matches the displayed mode, so the width
    /// index reading belongs to the current mode.
    private bool FilterIdxMatchesMode => _state.Mode == CurrentMode;
    /// Passband currently occupied (the wings caption).
    public long FilterWidthHz => CurrentMode switch
    {
        "USB" or "LSB" =>
            // SH/SL are shared SSB-width indexes, not filter-number indexes.
            _state.Mode == CurrentMode
                ? (CatCommands.SsbWidthHz(_receiveWidthIndex) ?? _lastKnownSsbWidthHz)
                : _lastKnownSsbWidthHz,
        "AM" or "FM-N" => 9000, "AM-N" => 6000, "FM" => 16000,
        "CW" or "CW-L" or "CW-R" =>
            CatCommands.CwWidthHz(_state.FilterIdx ?? ClarStepHz) ?? 500,
        "DATA" or "DATA-L" =>
            // Data uses separate CW-width indexes, not SSB filters.
            _state.Mode == CurrentMode
                ? (CatCommands.CwWidthHz(_receiveWidthIndex) ?? _lastKnownDataWidthHz)
                : _lastKnownDataWidthHz,
        _ => (Filter switch { "2.1" => 2100, "3.0" => 3000, _ => 2700 })
    };
    /// Centre-zero modes drag the window about the tuned line.
    public bool PassbandCentered => CurrentMode is "AM" or "FM" or "CW"
        or "AM-N" or "FM-N" or "CW-L" or "CW-R";

    /// CW-family filter width setting. SSB SH/SL are separate
    /// receive-passband controls and must not reuse this.
    public double CwFilterIndex
    {
        // [W] readback is the filter number; outside the CW range fall back
        // on the index for the displayed width.
        get => (_state.FilterIdx ?? ClarStepHz) is >= 1 and <= 21 and var idx
            ? idx
            : CatCommands.CwIndexForHz((int)FilterWidthHz);
        set
        {
            if (!IsConnected || !CwModeActive) return;
            int next = Math.Clamp((int)Math.Round(value), 1, CatCommands.CwWidthCount);
            // A width the radio already reports is not rewritten.
            if (_state.FilterIdx == next) return;
            // CW/CW-R/CW-L/DATA/DATA-L share one 21-step [W] filter bank.
            _svc.SetFilterWidth(next);
            // The radio may take two readbacks to accept a mode transition;
            // retain the operator's requested width until its own report lands.
            _lastCwFilterIdx = next;
            OnChanged(nameof(CwFilterIndex));
            OnChanged(nameof(CwWidthText));
            OnChanged(nameof(FilterWidthHz));
        }
    }
    public int CwFilterIndexMax => CatCommands.CwWidthCount;
    public string CwWidthText => CatCommands.CwWidthHz(_state.FilterIdx ?? ClarStepHz) is { } hz
        ? (hz < 1000 ? $"{hz} Hz" : $"{hz / 1000.0:0.0#} kHz")
        : "--";

    /// True for lower-sideband modes.
    public bool IsLowerSideband =>
        CurrentMode is "LSB" or "CW-L" or "RTTY-L" or "DATA-L";

    public event Action? DxSpotTuning;
    public event Action? ScopeViewportChanging;
    public event Action? ScopeViewportReanchoring;

    private void BeginExplicitScopeReanchor()
    {
        ScopeViewportChanging?.Invoke();
        ScopeViewportReanchoring?.Invoke();
    }

    /// DX spot: the rig follows the clicked spot. A same-band spot preserves the
    /// operator's chosen display viewport; a different-band spot re-centres a FIXED
    /// scope on the spot frequency. Mode is set before frequency.
    public void TuneToSpot(DxSpot spot)
    {
        Logbook.PrepareCall(spot.DxCall);
        if (!IsConnected)
            return;
        // The band is judged before tuning, while the scope still shows the old window.
        bool sameBand = SpotOnDisplayedBand(spot.FrequencyHz);
        if (sameBand)
        {
            if (!KeepTunedFrequencyCentred)
                DxSpotTuning?.Invoke();
        }
        else
        {
            ScopeViewportChanging?.Invoke();
        }
        // Mode is set first so the frequency lands in the spot's mode.
        if (_state.Mode != spot.Mode)
            _svc.SetMode(spot.Mode);
        _svc.SetFrequency(_state.ActiveVfo, spot.FrequencyHz);
        // Only a FIXED scope (mode 2) needs an explicit re-centre; the other modes follow the VFO.
        if (!sameBand && ScopeModeSel == 2)
            _svc.SetScopeFixedWindowCentered(spot.FrequencyHz);
    }

    // Same-band means the CURRENTLY DISPLAYED viewport, regardless of which externally
    // chosen FIXED/CENTER mode owns it. Comparing only the cluster centre against the
    // current VFO wrongly reset a starred same-band spot in CENTER mode.
    private bool SpotOnDisplayedBand(long hz)
    {
        // The midpoint of the scope window is used only when the window is valid; otherwise the
        // active VFO stands in.
        long displayed = _state.ScopeWinLeft > 0 && _state.ScopeWinRight > _state.ScopeWinLeft
            ? (_state.ScopeWinLeft + _state.ScopeWinRight) / 2
            : ActiveVfoHz ?? 0;
        // With nothing known about the display, the spot counts as same-band, so the viewport is
        // not disturbed.
        if (displayed <= 0)
            return true;
        string? displayedBand = BandPlan.BandOf(displayed);
        string? spotBand = BandPlan.BandOf(hz);
        // A frequency outside the band plan on either side also counts as same-band, for the same
        // reason.
        return displayedBand is null || spotBand is null ||
            string.Equals(spotBand, displayedBand, StringComparison.Ordinal);
    }

    /// Ordinary VFO entry tunes the radio only. It does not alter mode,
    /// scope span, zoom, pan, or re-centre behaviour.
    public void TuneActive(long hz)
    {
        if (IsConnected)
            _svc.QueueScopeTune(_state.ActiveVfo, hz);
    }

    /// Drag-tunes the VFO that is not active (split transmit), snapped to the tuning step.
    public void TuneSplitTx(long hz, bool final)
    {
        // The target is the opposite VFO: b when a is active, otherwise a.
        if (IsConnected)
            _svc.QueueScopeDragTune((_state.ActiveVfo == 'b' ? 'a' : 'b'), NormalizeFrequency(hz), final);
    }

    public void TuneBandpassDrag(long hz, bool final)
    {
        // While dragging, a 3-second hold window is kept; the final event or an offline state
        // clears it.
        _bandpassDragUntil = !final && IsConnected
            ? DateTime.UtcNow.AddSeconds(3) : DateTime.MinValue;
        if (IsConnected)
            _svc.QueueScopeDragTune(_state.ActiveVfo, NormalizeFrequency(hz), final);
    }

    public void TuneAndPanActive(long hz, long left)
    {
        if (!IsConnected) return;
        _bandpassDragUntil = DateTime.MinValue;
        if (KeepTunedFrequencyCentred)
        {
            _svc.QueueScopeTune(_state.ActiveVfo, hz);
            return; // locked: jump crossings park the window, the plot rides at centre
        }
        if (ScopeModeSel != 2)
        {
            _svc.QueueScopeTune(_state.ActiveVfo, hz);
            return;
        }
        ScopeViewportChanging?.Invoke();
        // The radio owns the atomic tune-and-pan transaction.
        _svc.QueueScopeTuneAndPan(_state.ActiveVfo, hz, left);
    }

    public void PanScope(long left)
    {
        // A pan cancels any pending re-centre even when the scope is not FIXED and nothing is
        // queued.
        CancelPendingScopeRecentre();
        if (ScopeModeSel != 2)
            return;
        ScopeViewportChanging?.Invoke();
        _svc.QueueScopePan(left);
    }

    public void CenterScope()
    {
        if (IsConnected && ActiveVfoHz is { } frequency)
            CenterScopeOn(frequency);
    }

    private void TuneAndCenterScope(char vfo, long frequency)
    {
        _svc.SetFrequency(vfo, frequency);
        if (ScopeModeSel == 2) CenterScopeOn(frequency);
    }

    private void CenterScopeOn(long frequency)
    {
        if (ScopeModeSel == 0) return; // no display selected: nothing to show
        ScopeViewportChanging?.Invoke();
        // Centring forces FIXED mode, because only a fixed window can be placed on a given
        // frequency.
        ScopeModeSel = 2; // FIXED -- display the frequency IS on
        _svc.SetScopeFixedWindowCentered(frequency);
    }

    private void StepFreq(long delta)
    {
        long current = CurrentFreq;
        if (current <= 0)
            return;
        // Channelised CB frequencies move one channel in the sign of the delta, not by the delta
        // itself.
        long target = IsChannelizedCbFrequency(current)
            ? NudgedFrequency(current, Math.Sign(delta))
            : Math.Max(0, current + delta);
        _svc.SetFrequency(SelectedVfo, target);
    }

    // Round the current frequency to the applied tuning step.
    private void RoundFreq()
    {
        long current = CurrentFreq;
        if (current > 0)
            _svc.SetFrequency(SelectedVfo, NormalizeFrequency(current));
    }

    public long NormalizeFrequency(long hz) => ScopeFrequencyTransform.SnapToStep(hz, StepHz);

    /// Direct click on the scope: quantise to the CURRENT set frequency step,
    /// then tune.
    public void TuneScopeClick(long hz)
    {
        if (IsConnected)
            _svc.QueueScopeTune(_state.ActiveVfo, NormalizeFrequency(hz));
    }

    /// <summary>
    /// Rounds half to even and never goes below 0: with a 1000 Hz step, 14,230,500 gives
    /// 14,230,000, while 14,231,500 gives 14,232,000.
    /// </summary>
    private static long SnapHz(long hz, long stepHz) =>
        Math.Max(0, (long)Math.Round(hz / (double)stepHz) * stepHz);

    private static bool IsFmMode(string? mode) => mode is "FM" or "FM-N";

    // Records the console's VFO choice while a dedicated CW console session runs, so
    // the following receive load can be recognised as the console's own.
    private void NoteCwConsoleVfoSelection(char target)
    {
        // Bumping the version makes any earlier answer callback discard itself.
        _cwConsoleVfoVersion++;
        _cwConsoleVfoAnswered = false;
        _cwConsoleVfoSelection = _isDedicatedCwView && IsCwMode(_currentMode) && target != _state.ActiveVfo
            ? target : null;
    }

    // A remote-transport console read revalidates an operator choice only once the
    // radio has actually ANSWERED; a selection that was not carried out is dropped.
    private bool PendingRemoteConsoleVfoSelection(
        out RemoteRadioSession? remote, out Action<bool> answered)
    {
        int version = _cwConsoleVfoVersion;
        // The callback captures the version, so an answer arriving after a newer selection or a
        // cleared one changes nothing.
        answered = carriedOut => ApplyOnUi(() =>
        {
            if (version != _cwConsoleVfoVersion || _cwConsoleVfoSelection is null)
                return;
            if (carriedOut)
                _cwConsoleVfoAnswered = true;
            else
                _cwConsoleVfoSelection = null;
        });
        remote = _svc.Backend as RemoteRadioSession;
        // False also when the backend is not a remote session, because only that transport reports
        // answers.
        return _cwConsoleVfoSelection is not null && remote is not null;
    }

    // Releases the CW request gate only if no newer request has taken over.
    private void EndOwnCwRequest(int version)
    {
        // An older request finishing late must not clear the flag that a newer request set.
        if (version == _cwRequestVersion) _cwRequestInFlight = false;
    }

    // The whole console mode decision as a pure function so its timing edges can be pinned
    // without a live radio. The third state is the one the naive binary table (close iff
    // leaving CW) gets wrong: a console's own VFO read that lands as a non-CW mode while
    // connected keeps the console open and re-applies CW instead of closing it.
    internal static CwConsoleModeAction PlanCwConsole(
        bool consoleOpen, bool wasCw, bool isCw,
        bool userInitiated, bool ownConsoleVfoSelection, bool connected)
    {
        // The console opens only on a user entry into CW from a non-CW mode while it is closed;
        // moving between CW variants opens nothing.
        if (isCw)
            return !wasCw && userInitiated && !consoleOpen
                ? CwConsoleModeAction.Open : CwConsoleModeAction.None;
        if (!consoleOpen)
            return CwConsoleModeAction.None;
        // A non-CW load caused by the console's own VFO read, while connected, keeps the console
        // open; every other non-CW mode closes it.
        return ownConsoleVfoSelection && !userInitiated && connected
            ? CwConsoleModeAction.KeepOpenAndReapplyCw : CwConsoleModeAction.Close;
    }

    /// `ownConsoleVfoSelection` marks a load the CW console itself requested (its VFO
    /// Toggle/A/B buttons read the radio's own VFO) -- neither GUI nor CAT initiated.
    /// FM modes get a modest AF level on entry; the previous level is restored on leave.
    private void ApplyReceiveMode(string mode, bool userInitiated = false, bool ownConsoleVfoSelection = false)
    {
        // Nothing to do when the mode is unchanged.
        if (_currentMode == mode)
            return;
        // The previous mode is captured before it is overwritten, because both the CW plan and the
        // FM level use it.
        var previous = _currentMode;
        bool wasCw = IsCwMode(previous), cw = IsCwMode(mode);
        bool wasFm = IsFmMode(_currentMode), fm = IsFmMode(mode);
        _currentMode = mode;
        switch (PlanCwConsole(IsDedicatedCwView, wasCw, cw, userInitiated,
            ownConsoleVfoSelection, IsConnected))
        {
            case CwConsoleModeAction.Open:
                IsDedicatedCwView = true;
                break;
            case CwConsoleModeAction.Close:
                IsDedicatedCwView = false;
                break;
            case CwConsoleModeAction.KeepOpenAndReapplyCw:
                // The CW variant that was left (CW-L/CW-R) is restored rather than plain CW.
                _svc.SetMode(wasCw ? previous : "CW");
                break;
        }
        if (fm && !wasFm)
        {
            // An AF gain of 0 is not remembered, so leaving FM then keeps the level at 10.
            _afBeforeFm = AfGain.Value > 0 ? AfGain.Value : null;
            AfGain.Value = 10;                 // a modest FM listening level
        }
        else if (wasFm && !fm)
        {
            if (_afBeforeFm is { } restore) AfGain.Value = restore;
            _afBeforeFm = null;
        }
        ApplyAudioVolume();
        OnChanged(nameof(CurrentMode));
        OnChanged(nameof(ModeSelection));
        OnChanged(nameof(IsLowerSideband));
        OnChanged(nameof(CwModeActive));
        NotifyShownLayout(false);
    }
    /// Mode as shown in the mode selector: narrow AM/FM are shown as AM/FM.
    public string ModeSelection
    {
        get => CurrentMode is "AM-N" ? "AM" : CurrentMode is "FM-N" ? "FM" : CurrentMode;
        set => CurrentMode = value;
    }
    private static bool IsCwMode(string? mode) => mode is "CW" or "CW-L" or "CW-R";

    /// True while the dedicated CW console is shown.
    public bool IsDedicatedCwView
    {
        get => _isDedicatedCwView;
        private set
        {
            // These layouts never open the console; only refresh the memory texts.
            if (value && (IsFlexLayout || _tsBlackLayout || _dx101Layout))
            {
                RefreshCwMemoryTexts();
                return;
            }
            if (_isDedicatedCwView == value) return;
            _isDedicatedCwView = value;
            if (value) RefreshCwMemoryTexts(); // the view may have shown before the census was seeded
            if (!value)
            {
                // No CW console remains to revalidate this choice; never let a stale one
                // retarget an unrelated later non-CW receive load.
                _cwConsoleVfoSelection = null;
                _cwConsoleVfoAnswered = false;
            }
            OnChanged(nameof(IsDedicatedCwView));
        }
    }

    public bool IsCwCompact
    {
        get => _isCwCompact;
        set
        {
            if (_isCwCompact == value) return;
            _isCwCompact = value;
            OnChanged(nameof(IsCwCompact));
        }
    }

    /// Re-OPEN the live CW view after it was closed: valid exactly while the radio
    /// is in CW, connected and not transmitting, so closing the console is reversible.
    public void ReopenCwView()
    {
        if (CwModeActive && IsConnected && !IsTx)
            IsDedicatedCwView = true;
    }

    /// Selects a band's CW frequency from the band stack, or its preset when none is stored.
    private void ApplyCwBandPreset(object? parameter)
    {
        if (!IsConnected || !CwModeActive) return;
        var band = parameter?.ToString() ?? "";
        if (!BandPresets.TryGetValue(band, out var preset)) return;
        ScopeViewportChanging?.Invoke();
        SelectedBand = band;

        var entry = _bandStack.RecallCw(band)
            ?? new BandStackEntry(preset.FrequencyHz, "CW", null);
        var target = entry;

        // Capture every bound transport argument up front.
        int targetSpan = SpanFor(band, "CW");
        int scopeMode = ScopeModeSel;
        char vfo = RequestedOperatingVfo;
        // Values are captured before queueing, so later changes to the scope mode, band or VFO do
        // not alter this transition.
        QueueBandTransition((radio, generation) =>
        {
            radio.SetFrequency(vfo, target.FrequencyHz);
            // Each step checks that the session is still current, so a reconnect mid-transition
            // stops the remaining writes.
            if (! TransitionContextCurrent(radio, generation)) return;
            ApplyStackedWidth(radio, target); // DEFAULT means neutral, not inherit
            if (! TransitionContextCurrent(radio, generation)) return;
            radio.SetScopeSpan(targetSpan);
            if (! TransitionContextCurrent(radio, generation)) return;
            if (scopeMode == 2) radio.SetScopeFixedWindowCentered(target.FrequencyHz);
        }, vfo, true);
    }
    public string CurrentMode
    {
        get => _currentMode;
        set
        {
            // Any leave of a CW mode clears the converter and the memory player.
            if (_currentMode == value) return;
            if (value is not ("CW" or "CW-L" or "CW-R"))
            {
                KeyboardCw.Stop("RADIO NOT IN CW");
                StopCwMemory();
            }
            var cwRequest = IsCwMode(value) && IsConnected;
            // Each mode request gets a new version so EndOwnCwRequest from earlier requests is
            // ignored.
            var request = ++_cwRequestVersion;
            _cwRequestInFlight = cwRequest;
            var band = BandFromFrequency(CurrentFreq);
            // This is computed before ApplyReceiveMode overwrites _currentMode, because it needs
            // the mode being left. A jump happens only on entering CW from a non-CW mode outside
            // the band's CW section.
            var cwJump = cwRequest && !IsCwMode(_currentMode)
                && BandStack.HasCwSection(band) && !BandStack.InCwSection(band, CurrentFreq)
                ? _bandStack.RecallCw(band) : null;
            var jumpVfo = SelectedVfo;
            // Apply locally BEFORE the radio reports back, so the view updates at once;
            // the radio's reply later changes nothing.
            ApplyReceiveMode(value, userInitiated: true);
            if (IsConnected)
            {
                // Snapshot the intended session for the queued write.
                var radio = _svc.Backend;
                // Between writes, TransitionContextCurrent compares against this session and
                // generation, so a reconnect stops the remaining steps.
                var generation = Volatile.Read(ref _radioSessionGeneration);
                _bandTransitions.SubmitOrdered(() =>
                {
                    radio.SetMode(value);
                    if (cwRequest)
                    {
                        // Entering CW always resets break-in and its delay to 0 before any
                        // band-stack jump.
                        radio.SetControl("break-in", 0, false);
                        radio.SetControl("break-in-delay", 0);
                        if (TransitionContextCurrent(radio, generation) && cwJump is { } target)
                        {
                            radio.SetFrequency(jumpVfo, target.FrequencyHz);
                            if (target.PowerWatts is { } watts) radio.SetPowerWatts((int)Math.Round(watts), false);
                            ApplyStackedWidth(radio, target);
                        }
                    }
                });
            }
            RefreshReceivePassband();
        }
    }

    public int PreampIndex
    {
        // The FT-710 reports only the two ON states and the radio defaults to OFF.
        // Carry real indices 1 (IPO) / 2 (AMP); optimistic value until the
        // one-second poll confirms the front-end query.
        get => _preampIndex;
        set { if (_preampIndex == value) return; _preampIndex = value; OnChanged(nameof(PreampIndex)); }
    }

    public int AttIndex
    {
        get => _attIndex;
        set { if (_attIndex == value) return; _attIndex = value; OnChanged(nameof(AttIndex)); }
    }

    /// The ONLY senders: user control click. Never from ApplyState -- the
    /// front-end query just reports values that also answer our own writes back.
    public void ApplyPreamp(int index) => ApplyFrontEnd("preamp", index);
    public void ApplyAttenuator(int index) => ApplyFrontEnd("attenuator", index);

    private void ApplyFrontEnd(string name, int index)
    {
        if (!IsConnected) return;
        // Record every front-end write with a timestamp so the log can be
        // correlated against the poll trace around the same instant.
        CatConnectionProbe.Log($"front-end write {name}={index} (user click)");
        _svc.SetControl(name, index, true);
    }

    /// SSB receive filter preset (2.1 / 2.7 / 3.0 kHz). Applies directly to the radio.
    public string Filter
    {
        get => _filter;
        set
        {
            if (_filter == value) return;
            _filter = value;
            OnChanged(nameof(Filter));
            OnChanged(nameof(FilterWidthHz));
            if (IsConnected && CatCommands.SsbFilterIndex.TryGetValue(value, out int idx))
                _svc.SetFilterWidth(idx);
        }
    }

    /// True from queue time until the keyer loop has fully wound down.
    public bool CwPlaybackRequested => _cwPlaybackRequested;

    /// One PTT guard shared by the visible lever, space-key transmit, and tune.
    public bool CanPtt =>
        !_txAudioBusy && !_shutdown && !_cwPlaybackRequested &&
        !_svc.CwMemoryPlaybackActive &&
        (!IsRemoteMode || (RemoteConnected && _state.Powered == true));

    public void PttDown()
    {
        // A running tune or WSPR carrier is stopped instead of keying.
        if (Tune.IsTuning) { Tune.Stop(); return; }
        if (Wspr.IsRunning) { Wspr.Stop(); return; }
        if (!CanPtt) return;
        _pttPreparing = true;
        OnChanged(nameof(CanSwitchRadioPower));
        // Mute receive audio before preparing transmit audio.
        if (_remoteMedia is { } pttMedia) pttMedia.RxMuted = true;
        // Local receive audio stays audible during transmit only in USB audio compatibility mode.
        _audio.Muted = !UsbAudioCompatibilityMode;
        bool keyed = false;
        try
        {
            VoiceKeyer.Stop();
            if (_svc.SupportsLocalAudio)
            {
                _txAudio.ClearQueuedAudio();
                // The return is taken without keying; the finally block still restores transmit
                // state, the mic source and the receive mute.
                if (_txAudioEnabled && UsbAudioCompatibilityMode
                    && !PreparePcMicForTransmit())
                    return;
            }
            // The flag is set before SetPtt, so a throw inside SetPtt still triggers the release
            // below.
            keyed = true;
            _svc.SetPtt(true);
        }
        catch (Exception ex)
        {
            _audio.Note("PTT preparation failed: " + ex.Message);
            // If keying was already attempted, release it so the radio is not left transmitting.
            if (keyed)
                try { _svc.SetPtt(false); }
                catch (Exception ex2) { _audio.Note($"PTT safety release failed: {ex2.Message}"); }
        }
        finally
        {
            _pttPreparing = false;
            OnChanged(nameof(CanSwitchRadioPower));
            if (_svc.SupportsLocalAudio)
            {
                // This uses the radio's reported PTT rather than the local flag, so a failed key
                // leaves transmit audio off.
                _txAudio.SetTransmitState(_svc.State.Ptt, _state.VoxOn);
                if (UsbAudioCompatibilityMode && !_svc.State.Ptt && !_state.VoxOn)
                    RestoreMicSource("PC microphone stop");
            }
            ApplyRxMute(_svc.State);
        }
    }

    public void PttUp()
    {
        // Stop any voice keyer FIRST, unconditionally. Idempotent.
        VoiceKeyer.Stop();
        // Without compatibility mode no mic source was switched, so there is nothing to restore
        // and no try is needed.
        if (!UsbAudioCompatibilityMode)
        {
            if (_svc.SupportsLocalAudio)
                _txAudio.SetTransmitState(false, _state.VoxOn);
            _svc.SetPtt(false);
            ApplyRxMute(_svc.State);
            return;
        }
        try
        {   // The low-level release remains authoritative even if the microphone
            // source cannot be restored.
            _svc.SetPtt(false);
        }
        finally
        {
            if (_svc.SupportsLocalAudio)
            {
                _txAudio.SetTransmitState(false, _state.VoxOn);
                if (UsbAudioCompatibilityMode && !_state.VoxOn)
                    RestoreMicSource("PC microphone stop");
            }

            ApplyRxMute(_svc.State);
        }
    }

    /// Audio visualisation source: the remote media session's RX/TX branch when
    /// remote, otherwise the local receive or transmit audio.
    public AudioVisualSource AudioVisual => _remoteMedia is { } remote
        ? (IsTx ? remote.TxVisual : remote.RxVisual)
        : (IsTx ? _txAudio.Visual : _audio.Visual);

    /// Local monitoring preference, persisted with the audio preferences.
    public bool ListenOnRadio
    {
        get => _audioPreferences.ListenOnRadio;
        set
        {
            if (_audioPreferences.ListenOnRadio == value) return;
            _audioPreferences.ListenOnRadio = value;
            _audioPreferences.Save();
            OnChanged(nameof(ListenOnRadio));
            OnChanged(nameof(AudioStatus));
            UpdateAudioRouting();
        }
    }

    /// <summary>
    /// Receive audio is captured whenever connected with local audio; it plays on the PC only when
    /// the operator is not listening on the radio itself.
    /// </summary>
    internal static (bool CaptureRx, bool PcPlayback) PlanRxAudioRoute(
        bool connected, bool supportsLocalAudio, bool listenOnRadio) => (
        CaptureRx: connected && supportsLocalAudio,
        PcPlayback: connected && supportsLocalAudio && listenOnRadio == false);
}
