using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;
using FT710Remote.Audio;
using FT710Remote.Cat;
using FT710Remote.Cw;
using FT710Remote.Infrastructure;
using FT710Remote.Radio;

// Main window state: connection status and header indicators, VFO displays and meters, the
// external-logger coupling, the PC CW memories and the radio memory buttons.

namespace FT710Remote.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private void OnStateChanged(RadioState s)
    {
        var d = _uiDispatcher;
        // With no dispatcher, or when already on the UI thread, the state is applied directly.
        // Otherwise Invoke blocks the caller until the UI has applied it.
        if (d is null || d.CheckAccess()) ApplyState(s);
        else if (!d.HasShutdownStarted) d.Invoke(() => ApplyState(s));
        // else: the dispatcher is shutting down; the state is discarded.
    }

    public bool IsConnected => _state.Connected;
    /// <summary>
    /// While a connect or remote operation is busy, the label shows "Please wait" regardless of the
    /// connection state.
    /// </summary>
    public string ConnectLabel => !_connectionBusy && !_remoteBusy ? (_state.Connected ? "Disconnect" : "Connect") : "Please wait";
    public bool IsTx => _state.Ptt;
    // The press gate belongs to the paddle UI: with a remote session it follows the PTT lease that
    // the controller claims before the radio flips; without one it follows the radio's TX state.
    public bool PttPressBlocked => _remoteSession is { } remote ? remote.PttLeasePending : IsTx;

    /// <summary>Header LED color state.</summary>
    public string StatusState => _state.Connected ? "on" : (!string.IsNullOrEmpty(_state.LastError) ? "err" : "");
    public string StatusText => !_connectionBusy && !_remoteBusy ? (!_state.Connected ? (IsRemoteMode ? "Remote disconnected" : "Disconnected") : (IsRemoteMode ? "Remote connected" : "Connected")) : "Connecting";

    /// <summary>Header detail line. Local: model · port · baud. Remote: model and the link type, or
    /// the last error (error wins). Disconnected: the last error.</summary>
    public string ConnectionDetails => IsConnected
        ? IsRemoteMode
            ? string.Join("   ", new[] { _state.Model, string.IsNullOrEmpty(_state.LastError) ? (UseDirectRemote ? "Local network" : "Secure relay") : _state.LastError }.Where(v => !string.IsNullOrWhiteSpace(v)))
            : string.Join("   ", new[] { _state.Model, _state.Port, _state.Baud?.ToString() }.Where(v => !string.IsNullOrWhiteSpace(v)))
        : (_state.LastError ?? "");

    public string VfoADisplay => FmtFreq(_state.VfoA);
    public string VfoBDisplay => FmtFreq(_state.VfoB);
    public string ModeBadge => _state.Mode ?? "--";

    /// <summary>S-meter reading for the caption, as a percentage of the raw 0-255 value.</summary>
    public double SMeterPercent => Math.Clamp((_state.SMeter ?? 0) / 255.0 * 100.0, 0, 100);
    /// <summary>
    /// Raw meter values are 0–255; they are scaled and clamped to 0–1, so out-of-range readings
    /// stay at the ends of the bar.
    /// </summary>
    public double SMeterFraction => Math.Clamp((_state.SMeter ?? 0) / 255.0, 0, 1);
    public double PoFraction => Math.Clamp((PoMeterRaw ?? 0) / 255.0, 0, 1);
    public double AlcFraction => Math.Clamp((AlcMeterRaw ?? 0) / 255.0, 0, 1);
    public double SwrFraction => Math.Clamp((SwrMeterRaw ?? 0) / 255.0, 0, 1);
    /// <summary>
    /// Hidden while transmitting or disconnected, so a stale receive reading isn't shown.
    /// </summary>
    public int? SMeterRaw => IsConnected && !IsTx ? _state.SMeter : null;

    /// <summary>
    /// TX meters come from the remote state in remote mode and from the local service otherwise.
    /// </summary>
    private RadioState TxMeterState => IsRemoteMode ? _state : _localSvc.State;

    // TX meters only: read from the remote state in remote mode, otherwise from the local radio service.
    public int? PoMeterRaw { get { var s = TxMeterState; return s is { Connected: true, Ptt: true } ? s.PoMeter : null; } }
    public int? SwrMeterRaw { get { var s = TxMeterState; return s is { Connected: true, Ptt: true } ? s.SwrMeter : null; } }
    public int? AlcMeterRaw { get { var s = TxMeterState; return s is { Connected: true, Ptt: true } ? s.AlcMeter : null; } }
    public int? CompMeterRaw { get { var s = TxMeterState; return s is { Connected: true, Ptt: true } ? s.CompMeter : null; } }
    public bool ReadCompressionMeter { set => _localSvc.ReadCompressionMeter = value; }

    /// <summary>VFO A frequency in Hz.</summary>
    public long? ScopeCenter => _state.VfoA;

    [System.Diagnostics.Conditional("DEBUG")]
    private static void ScopeLog(string m) { try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ft710_event_chain.log"), $"{DateTime.Now:HH:mm:ss.fff} {m}\n"); } catch { } }

    // Hz → "MHz.kHz.Hz" groups of the zero-padded nine-digit value, e.g. "14.074.000".
    public static string FormatVfoFrequency(long hz) => FmtFreq(hz);

    /// <summary>
    /// Pads to nine digits and splits into three groups; the leading group is parsed as int to drop
    /// padding zeros. Example: 7074000 → "007074000" → "7.074.000"; 14074000 → "14.074.000". Values
    /// above 999,999,999 Hz keep every extra digit in the first group.
    /// </summary>
    private static string FmtFreq(long? hz) => hz is { } f
        ? $"{int.Parse(f.ToString("D9")[..^6])}.{f.ToString("D9")[^6..^3]}.{f.ToString("D9")[^3..]}"
        : "--.---.---";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>The external-logger settings, bound by the Settings window. Replacing them persists
    /// the settings and pushes the current callsign to Log4OM when that is enabled.</summary>
    public ExternalLoggerSettings? ExternalLogger
    {
        get => _externalLogger;
        set
        {
            if (_externalLogger == value) return;
            _externalLogger = value;
            value.Save(ExternalLoggerSettings.DefaultPath);
            OnChanged();
            // Clearing the last-sent callsign forces the next push even if the call is unchanged.
            _log4omSentCall = "";                          // a new port has a fresh command line
            if (value.SendCallsignToLog4om) SendCallsignToLog4om();
        }
    }

    public bool FunctionKeysSendCwMemories => _externalLogger.FunctionKeysSendCwMemories;

    // Log4OM callsign coupling (when configured): push the Logbook callsign field to the
    // host so it pre-fills its new-QSO dialog instead of the operator typing the same call twice
    // (Log4omRemoteControl). A blank log (cleared after a logged QSO) is pushed too - it clears
    // the host's callsign field between contacts.
    private void InitExternalLogger()
    {
        // The 600 ms debounce restarts on every Call change, so only the value after a typing
        // pause is sent.
        _log4omCallDebounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _log4omCallDebounce.Tick += (_, _) =>
        {
            _log4omCallDebounce.Stop();
            SendCallsignToLog4om();
        };
        Logbook.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(LogbookViewModel.Call) || !_externalLogger.SendCallsignToLog4om) return;
            _log4omCallDebounce.Stop();                    // one push per typing pause, not per keystroke
            _log4omCallDebounce.Start();
        };
    }

    private void SendCallsignToLog4om()
    {
        var call = Logbook.Call.Trim();
        // Duplicate pushes are suppressed. An empty call clears the host's UI instead of sending a
        // blank callsign.
        if (!_externalLogger.SendCallsignToLog4om || call == _log4omSentCall) return;
        _log4omSentCall = call;
        if (call.Length == 0) Log4omRemoteControl.ClearUi(_externalLogger.Log4omPort);
        else Log4omRemoteControl.SetCallsign(_externalLogger.Log4omPort, call);
    }

    public bool UsePcContestMemories
    {
        get => _pcCwMemories.ContestSet;
        set
        {
            // When the value is unchanged, both properties are still re-raised so that two-way
            // bound radio buttons resync to the stored set.
            if (_pcCwMemories.ContestSet == value) { OnChanged(); OnChanged(nameof(UsePcDxMemories)); return; }
            _pcCwMemories = _pcCwMemories with { ContestSet = value };
            _pcCwMemories.Save(PcCwMemorySettings.DefaultPath);
            RebuildPcCwMemoryRows();
            OnChanged(); OnChanged(nameof(UsePcDxMemories));
        }
    }
    public bool UsePcDxMemories { get => !UsePcContestMemories; set => UsePcContestMemories = !value; }

    public bool UseRadioCwMemories
    {
        get => _useRadioCwMemories is { } value ? value : CwMemorySourceSetting.UseRadioMemories;
        set
        {
            if (UseRadioCwMemories == value) return;
            _useRadioCwMemories = value;
            if (PersistCwMemorySource) CwMemorySourceSetting.UseRadioMemories = value;
            OnChanged(nameof(UseRadioCwMemories));
            OnChanged(nameof(UsePcCwMemories));
            OnChanged(nameof(CwMemoryEditTip));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool UsePcCwMemories { get => !UseRadioCwMemories; set => UseRadioCwMemories = !value; }
    public string CwMemoryEditTip => UseRadioCwMemories
        ? "Edit the radio's CW text memories (M1–M5); only on the PC connected to the radio"
        : "Edit the PC CW memories";
    public ICommand PlayPcCwMemoryCommand { get; private set; } = null!;
    public ICommand ClearWorkingCallCommand { get; private set; } = null!;
    public string WorkingCall { get => _workingCall; private set { _workingCall = value; OnChanged(); OnChanged(nameof(HasWorkingCall)); } }
    public bool HasWorkingCall => _workingCall.Length > 0;
    public string WorkingCallHistory { get => _workingCallHistory; private set { _workingCallHistory = value; OnChanged(); } }

    private void InitPcCwMemories()
    {
        Logbook.ContestChanged += RefreshPcCwMemoryPreviews;
        _logWasContest = Logbook.IsContest;
        // The CW-memory set follows the logbook's Contest flag: entering a contest shows the
        // contest memories, leaving it restores the DX set.
        Logbook.ContestChanged += () =>
        {
            // Reacts only to real transitions of the Contest flag, so ContestChanged events
            // without a flip don't override a manual set choice.
            if (Logbook.IsContest == _logWasContest) return;
            _logWasContest = Logbook.IsContest;
            UsePcContestMemories = Logbook.IsContest;
        };
        // The command parameter must be a boxed int index; any other parameter is neither
        // executable nor run.
        PlayPcCwMemoryCommand = new RelayCommand(async p => { if (p is int i) await PlayPcCwMemoryAsync(i); }, p => p is int i && CanPlayPcCwMemory(i));
        ClearWorkingCallCommand = new RelayCommand(_ => ClearWorkingCall());
        RebuildPcCwMemoryRows();
    }

    private void RebuildPcCwMemoryRows()
    {
        PcCwMemoryRows = [.. _pcCwMemories.ActiveItems.Select((m, i) => new PcCwMemoryRowViewModel(i, m))];
        OnChanged(nameof(PcCwMemoryRows)); RefreshPcCwMemoryPreviews();
    }

    private void RefreshPcCwMemoryPreviews()
    {
        foreach (var row in PcCwMemoryRows)
            row.Preview = _pcCwMemories.Expand(row.Memory.Template, WorkingCall, Logbook.MyCall, tokens: Logbook.CwContestTokens)
                ?? _pcCwMemories.Expand(row.Memory.Template, "(CALL)", Logbook.MyCall, "(SET QTH IN EDIT)", Logbook.CwContestTokens);
        CommandManager.InvalidateRequerySuggested();
    }

    private bool CanPlayPcCwMemory(int index) =>
        !UseRadioCwMemories && !Paddle.IsKeying && index >= 0 && index < PcCwMemoryRows.Count && IsConnected && CwModeActive
        && !IsTx && !_pttPreparing && !KeyboardCw.IsSending && !_cwPlaybackRequested
        && !_svc.CwMemoryPlaybackActive
        && _state.Tuner != 3
        && _pcCwMemories.Expand(PcCwMemoryRows[index].Memory.Template, WorkingCall, Logbook.MyCall, tokens: Logbook.CwContestTokens) is not null;

    public void PlayPcCwMemoryKey(int index)
    {
        // Radio memories are numbered from 1 (M1–M5), while the PC rows are 0-based, hence index +
        // 1.
        if (UseRadioCwMemories) { if (PlayCwMemoryCommand.CanExecute(index + 1)) PlayCwMemoryCommand.Execute(index + 1); }
        else if (CanPlayPcCwMemory(index)) _ = PlayPcCwMemoryAsync(index);
    }

    private async System.Threading.Tasks.Task PlayPcCwMemoryAsync(int index)
    {
        if (!CanPlayPcCwMemory(index)) return;   // re-check: the state can have changed since CanExecute
        var memory = PcCwMemoryRows[index].Memory;
        var text = _pcCwMemories.Expand(memory.Template, WorkingCall, Logbook.MyCall, tokens: Logbook.CwContestTokens)!;
        CwDiagnostics.Log($"PC CW memory {index + 1} '{memory.Label}' sending '{text}'");
        // A memory that sends {RST} records the sent report in the log draft while a call is worked.
        if (HasWorkingCall && memory.Template.Contains("{RST}", StringComparison.OrdinalIgnoreCase)) Logbook.Sent = _pcCwMemories.RstForLog;
        // Logging happens only if sending completed, the memory asks for it and a call is still
        // being worked. The call can be cleared during the await.
        if (!await KeyboardCw.SendTextAsync(text) || !memory.LogAfterSend || !HasWorkingCall) return;
        // The draft is added only when the logbook's own add command allows it. The working call
        // is cleared only after a successful add.
        if (Logbook.AddCommand.CanExecute(null)) { Logbook.Add(); ClearWorkingCall(); }
    }
    public void SelectWorkingCall(string call)
    {
        call = call.Trim().ToUpperInvariant();
        if (call.Length == 0) return;
        WorkingCall = call;
        Logbook.PrepareCall(call);
        // A new working call starts with both reports set to the configured RST.
        Logbook.Sent = Logbook.Received = _pcCwMemories.RstForLog;
        var history = Logbook.HistoryFor(call);
        // history[0] is taken as the contact to show as "last". Example: "WORKED ×3 · last 20m 05
        // Mar".
        WorkingCallHistory = history.Count == 0 ? "NEW" : $"WORKED ×{history.Count} · last {LogbookViewModel.BandLabel(history[0].FrequencyHz)} {history[0].Utc:dd MMM}";
        RefreshPcCwMemoryPreviews();
    }
    public void ClearWorkingCall()
    {
        WorkingCall = "";
        WorkingCallHistory = "";
        Logbook.ClearDraft();
        Logbook.Sent = Logbook.Received = _pcCwMemories.RstForLog;
        // Keyboard CW text is left alone while sending so that text in progress isn't wiped.
        if (!KeyboardCw.IsSending) KeyboardCw.Text = "";
        RefreshPcCwMemoryPreviews();
    }

    private void EditPcCwMemories()
    {
        var dialog = new PcCwMemoryEditWindow(_pcCwMemories, Logbook.MyCall) { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        _pcCwMemories = dialog.Result;
        _pcCwMemories.Save(PcCwMemorySettings.DefaultPath);
        RebuildPcCwMemoryRows();
    }

    public ICommand ReadRadioMemoriesCommand { get; private set; } = null!;
    public ICommand PreviousRadioMemoryPageCommand { get; private set; } = null!;
    public ICommand NextRadioMemoryPageCommand { get; private set; } = null!;
    public bool UseRadioMemories
    {
        get => _useRadioMemories is { } value ? value : MemorySourceSetting.UseRadioMemories;
        set
        {
            if (UseRadioMemories == value) return;
            _useRadioMemories = value;
            if (PersistMemorySource) MemorySourceSetting.UseRadioMemories = value;
            OnChanged(nameof(UseRadioMemories));
            OnChanged(nameof(UsePcMemories));
            if (value)
            {
                // Switching to radio memories reads them only when none are loaded yet.
                if (RadioMemories.Count == 0) RefreshRadioMemories();
            }
            else if (!_memoriesTabOpened) ClearRadioMemories("");
            RebuildMemoryButtons();
        }
    }
    public bool UsePcMemories { get => !UseRadioMemories; set => UseRadioMemories = !value; }
    private bool RadioMemoriesWanted => UseRadioMemories || _memoriesTabOpened;
    /// <summary>Filter for the radio-memory list on the Memories tab: matches the memory channel
    /// number or any substring of name/description, case-insensitive. An empty filter shows
    /// everything.</summary>
    public string RadioMemoryFilter
    {
        get => _radioMemoryFilter;
        set
        {
            value ??= "";
            if (_radioMemoryFilter == value) return;
            _radioMemoryFilter = value;
            OnChanged(nameof(RadioMemoryFilter));
            RebuildRadioMemoryList();
        }
    }
    public string RadioMemoryCountText => RadioMemories.Count == 0 ? ""
        : RadioMemoryList.Count != RadioMemories.Count ? $"{RadioMemoryList.Count} of {RadioMemories.Count} channels"
        : $"{RadioMemories.Count} channel{(RadioMemories.Count == 1 ? "" : "s")}";

    private void RebuildRadioMemoryList()
    {
        RadioMemoryList.Clear();
        foreach (var slot in RadioMemories)
            if (MatchesMemoryFilter(slot, _radioMemoryFilter)) RadioMemoryList.Add(slot);
        OnChanged(nameof(RadioMemoryCountText));
    }

    /// <summary>Memory-list filter match: the memory channel number, or any substring of
    /// name/description; an empty filter matches everything (trimmed, so stray spaces from
    /// pasted input are harmless).</summary>
    internal static bool MatchesMemoryFilter(MemorySlotViewModel slot, string filter)
    {
        // Trimmed, so a filter of only spaces matches everything.
        filter = filter.Trim();
        if (filter.Length == 0) return true;
        // A numeric filter matches the channel number exactly; "1" does not match channel 10 by
        // number, though it may still match by name or description.
        if (slot.RadioChannel is { } number && int.TryParse(filter, out var n) && n == number) return true;
        return slot.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || slot.Description.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Ceiling division with a floor of one page, so an empty list still has page 0. Example: 13
    /// channels → (13+5)/6 = 3 pages.
    /// </summary>
    private int RadioMemoryPageCount => Math.Max(1, (RadioMemories.Count + 6 - 1) / 6);
    public bool ShowRadioMemoryPager => UseRadioMemories && RadioMemories.Count > 6;
    /// <summary>
    /// Shows the 1-based range of the current page. Example: page 1 of 13 channels → "7–12 of 13";
    /// page 2 → "13–13 of 13".
    /// </summary>
    public string RadioMemoryPageText => RadioMemories.Count == 0 ? ""
        : $"{_radioMemoryPage * 6 + 1}–{Math.Min(RadioMemories.Count, (_radioMemoryPage + 1) * 6)} of {RadioMemories.Count}";
    public string RadioMemoryStatus
    {
        get => _radioMemoryStatus;
        private set
        {
            if (_radioMemoryStatus == value) return;
            _radioMemoryStatus = value;
            OnChanged(nameof(RadioMemoryStatus));
            OnChanged(nameof(ShowRadioMemoryStatus));
            OnChanged(nameof(HasRadioMemoryStatus));
        }
    }
    public bool ShowRadioMemoryStatus => UseRadioMemories && RadioMemoryStatus.Length > 0;
    public bool HasRadioMemoryStatus => RadioMemoryStatus.Length > 0;

    private void InitRadioMemories()
    {
        RadioMemories.CollectionChanged += (_, _) => RebuildRadioMemoryList();
        ReadRadioMemoriesCommand = new RelayCommand(_ => RefreshRadioMemories(),
            _ => RadioMemoriesWanted && !_radioMemoryReadBusy && IsConnected);
        PreviousRadioMemoryPageCommand = new RelayCommand(_ => ShowRadioMemoryPage(_radioMemoryPage - 1), _ => _radioMemoryPage > 0);
        NextRadioMemoryPageCommand = new RelayCommand(_ => ShowRadioMemoryPage(_radioMemoryPage + 1), _ => _radioMemoryPage < RadioMemoryPageCount - 1);
        RebuildMemoryButtons();
    }

    private void OnMemoriesTabOpened()
    {
        bool first = !_memoriesTabOpened;
        _memoriesTabOpened = true;
        // Only the first opening triggers an automatic read, and only if nothing is loaded and no
        // read is running.
        if (first && RadioMemories.Count == 0 && !_radioMemoryReadBusy) RefreshRadioMemories();
        CommandManager.InvalidateRequerySuggested();
    }

    private bool IsMemorySlot(MemorySlotViewModel slot) => Memories.Contains(slot) || RadioMemories.Contains(slot);
    private string NotConnectedMemoryStatus => IsRemoteMode
        ? "Radio memories are read when the station is connected."
        : "Radio memories are read when the FT-710 connects.";

    private void RefreshRadioMemories()
    {
        if (!RadioMemoriesWanted) return;
        // Each read takes a new version number; the UI callback applies its result only if the
        // version is still current. ClearRadioMemories bumps the same counter, so a clear also
        // invalidates a read in flight.
        var version = ++_radioMemoryReadVersion;
        // Cancels any earlier read before starting this one, so at most one token source is live
        // and a superseded read ends with OperationCanceledException.
        _radioMemoryRead?.Cancel();
        // When disconnected, pending reads are cancelled and the list is emptied with an
        // explanatory status instead of a read.
        if (!IsConnected) { ClearRadioMemories(NotConnectedMemoryStatus); return; }
        var cancel = new CancellationTokenSource();
        _radioMemoryRead = cancel;
        _radioMemoryReadBusy = true;
        RadioMemoryStatus = "Reading radio memories…";
        CommandManager.InvalidateRequerySuggested();
        // Captures the service and the remote flag now, so the background read and its error text
        // use the session that was active when the read started, even if the mode changes
        // meanwhile.
        var session = _svc;
        bool remote = IsRemoteMode;
        _ = Task.Run(async () =>
        {
            IReadOnlyList<RadioMemoryChannel> channels = [];
            string? failure = null;
            try { channels = await session.ReadRadioMemoriesAsync(cancel.Token); }
            catch (OperationCanceledException) { return; }   // superseded or disconnected
            catch (Exception ex)
            {
                CatConnectionProbe.Log($"Radio memory read failed: {ex.Message}");
                // In remote mode the exception message is shown as it stands. Locally a fixed hint
                // is shown and the detail goes to the probe log.
                failure = remote ? ex.Message : "The radio memories could not be read. Try Memory > Read radio memories again.";
            }
            ApplyOnUi(() =>
            {
                // A newer read or a clear supersedes this one; a stale result must not repopulate
                // the list.
                if (version != _radioMemoryReadVersion) return;
                // Busy is cleared only for the current version. A stale callback returns early and
                // leaves the state owned by the newer read or clear.
                _radioMemoryReadBusy = false;
                RadioMemories.Clear();
                foreach (var channel in channels) RadioMemories.Add(new MemorySlotViewModel(channel));
                // A new list resets paging to the first page, so the page index can't point past
                // the end of a shorter list.
                _radioMemoryPage = 0;
                // Success clears an earlier failure note; an empty radio gets its own note.
                RadioMemoryStatus = failure ?? (channels.Count == 0 ? "No memory channels are stored in the radio." : "");
                RebuildMemoryButtons();
                RefreshMemorySelection();
                CommandManager.InvalidateRequerySuggested();
            });
        });
    }

    private void ClearRadioMemories(string status)
    {
        // A radio-channel preferred memory is dropped with the list it belonged to.
        _radioMemoryReadVersion++;   // a read still in flight must not repopulate the cleared list
        _radioMemoryRead?.Cancel();
        _radioMemoryReadBusy = false;
        RadioMemories.Clear();
        _radioMemoryPage = 0;
        RadioMemoryStatus = status;
        if (_preferredMemory?.IsRadioChannel == true) _preferredMemory = null;
        RebuildMemoryButtons();
        CommandManager.InvalidateRequerySuggested();
    }

    private void ShowRadioMemoryPage(int page)
    {
        // Clamped so the pager commands and a list that shrinks can never select a page outside
        // 0..PageCount-1.
        _radioMemoryPage = Math.Clamp(page, 0, RadioMemoryPageCount - 1);
        RebuildMemoryButtons();
        CommandManager.InvalidateRequerySuggested();
    }

    private void RebuildMemoryButtons()
    {
        var slots = UseRadioMemories
            ? RadioMemories.Skip(_radioMemoryPage * 6).Take(6)
            : Memories;
        MemoryButtons.Clear();
        foreach (var slot in slots) MemoryButtons.Add(slot);
        OnChanged(nameof(ShowRadioMemoryPager));
        OnChanged(nameof(RadioMemoryPageText));
        OnChanged(nameof(ShowRadioMemoryStatus));
    }

    // Only a memory whose mode has a CAT mode code can have its mode set.
    private static bool CanSetMemoryMode(MemoryChannel channel) => FT710Remote.Cat.CatCommands.ModeToCode.ContainsKey(channel.Mode);
    private static readonly string OperatingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "operating.json");
    private static readonly TimeSpan BandStackSettle = TimeSpan.FromSeconds(1.5);

    // Band/mode presets: a default frequency and sideband per band button (LSB below 10 MHz, USB
    // above; GEN is the general-coverage entry).
    private static readonly Dictionary<string, BandPreset> BandPresets = new()
    {
        ["160"] = new(1950000, "LSB"),  ["80"] = new(3750000, "LSB"),   ["40"]  = new(7150000, "LSB"),
        ["30"]  = new(10125000, "USB"), ["20"] = new(14250000, "USB"),  ["17"]  = new(18140000, "USB"),
        ["15"]  = new(21300000, "USB"), ["12"] = new(24950000, "USB"),  ["10"]  = new(28500000, "USB"),
        ["6"]   = new(50150000, "USB"), ["4"]  = new(70200000, "USB"),  ["GEN"] = new(15000000, "USB"),
    };
    private static readonly string[] RadioMicModeGroups = ["USB", "AM", "FM"];
    /// <summary>HPF 75 Hz + mud −6 dB at 300 Hz + presence +8 dB at 2700/3100 Hz = "brighter".</summary>
    public static FT710Remote.Audio.TxVoiceParams BrighterVoiceParams { get; } =
        new FT710Remote.Audio.TxVoiceParams { HighPassHz = 75, LowDb = 0, MudHz = 300, MudDb = -6, MudQ = 0.8, PresenceDb = 8, PresenceWideHz = 3100, PresenceWideQ = 1, PresenceStdHz = 2700, PresenceStdQ = 1 }.Clamped();
    // Scope span widths in Hz, narrowest first.
    private static readonly long[] ScopeSpanWidthHz =
        [1_000, 2_000, 5_000, 10_000, 20_000, 50_000, 100_000, 200_000, 500_000, 1_000_000];
    /// <summary>
    /// Accepts an int or a numeric string, for example from XAML CommandParameter; anything else
    /// gives null.
    /// </summary>
    internal static int? ParseIntParameter(object? p)
        => p is int i ? i : p is string s && int.TryParse(s, out var n) ? n : null;
    // A radio CW memory slot (1-5) from a command parameter.
    private static int? ParseCwMemorySlot(object? p) => ParseIntParameter(p) is int slot and >= 1 and <= 5 ? slot : null;
    private void SetFieldsIfChanged(ref IReadOnlyList<VfoField>? current, IReadOnlyList<VfoField> next, string name)
    {
        // A null current value always takes the new list and notifies. After that, a
        // sequence-equal list raises no change.
        if (current is not null && current.SequenceEqual(next)) return;      // unchanged: no notification
        current = next;
        OnChanged(name);
    }
    /// <summary>
    /// A missing TX EQ key reads as 0.
    /// </summary>
    internal static int TxEqValue(RadioState st, string k) => st.TxEq.TryGetValue(k, out var v) ? v : 0;
}
