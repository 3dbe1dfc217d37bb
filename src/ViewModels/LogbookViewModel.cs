/*
 * Backs a WPF logbook screen. It holds the QSO list, the draft QSO being typed, and an optional
 * contest log, and it persists everything through a LogStore that is replaced whenever the user
 * moves between the general log and a contest log. Frequency and mode are read from the injected
 * radio delegate each time they are needed. Adds, edits, deletes, imports and QRZ upload results
 * are written to the file first, and Entries changes only when that write succeeds. A 900 ms
 * debounce timer drives QRZ lookups for the draft callsign. Per-station caches are built lazily
 * and dropped whenever Entries changes.
 */
using System.Collections.ObjectModel;
using FT710Remote.Logbook;
using FT710Remote.Radio;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FT710Remote.ViewModels;

public sealed class LogbookViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The store for the general log, kept so that SwitchTo(null) can restore it. _store points at
    /// whichever log is open right now.
    /// </summary>
    private readonly LogStore _generalStore;
    private LogStore _store;
    /// <summary>
    /// Returns the radio's frequency in Hz and its mode. It is called fresh on every use, and
    /// either part may be null, which Add and AddCommand treat as not ready to log.
    /// </summary>
    private readonly Func<(long?, string?)> _radio;
    /// <summary>
    /// False after a load failure or a failed draft save. It blocks Add, Edit, Delete, Import and
    /// SaveDraft, so nothing is written over a file that could not be read.
    /// </summary>
    private bool _ready = true;
    public const string GeneralLogName = "General logbook";
    public const string NewContestItem = "New contest log…";
    /// <summary>
    /// Index 0 is always the general log, indexes 1 to Count-2 are the contests in _contests order,
    /// and the last item is the action entry. SelectedLogbookIndex relies on this layout.
    /// </summary>
    public ObservableCollection<string> LogbookNames { get; } = new() { GeneralLogName, NewContestItem };
    public ICommand NewContestCommand { get; private set; } = null!;
    public ICommand DeleteContestCommand { get; private set; } = null!;
    public ICommand ExportCabrilloCommand { get; private set; } = null!;

    private readonly string _contestFolder;
    /// <summary>
    /// Kept in the same order as LogbookNames indexes 1 to Count-2, so a combo index maps to
    /// _contests[index - 1].
    /// </summary>
    private List<ContestLogInfo> _contests = new();
    private ContestLogInfo? _contest;
    /// <summary>
    /// The serial to send with the next contest QSO, kept in the range 1 to 999999 by the
    /// NextSerial setter.
    /// </summary>
    private int _nextSerial = 1;
    private string _exchange = "";
    /// <summary>
    /// The last value AutoFillZone wrote. Comparing _exchange with it shows whether the user has
    /// typed over the zone.
    /// </summary>
    private string _autoExchange = "";
    /// <summary>
    /// Set while ReloadContestList rebuilds LogbookNames, so the selection changes the combo box
    /// raises during the rebuild are ignored.
    /// </summary>
    private bool _switching;

    public ContestLogInfo? Contest => _contest;
    public bool IsContest => _contest != null;
    public string ContestTitle => _contest?.Name ?? "";
    public bool ContestHasSerial => _contest?.HasSerial ?? false;

    public int SelectedLogbookIndex
    {
        // Position in _contests plus one. A contest missing from the list gives FindIndex -1,
        // which Math.Max turns into 0, the general log; the second contest gives 2.
        get => _contest is null ? 0 : Math.Max(0,
            _contests.FindIndex(c => c.Name == _contest.Name) + 1);
        set
        {
            // Out-of-range values, values set during a rebuild, and a reselection of the log that
            // is already open do nothing.
            if (_switching || value < 0 || value >= LogbookNames.Count || value == SelectedLogbookIndex)
                return;
            if (value == LogbookNames.Count - 1)
            {
                // The last item is an action, not a logbook: snap the box back
                // to the open logbook and run NewContestCommand.
                Changed(nameof(SelectedLogbookIndex));
                // BeginInvoke runs after the current selection change has finished, so the box
                // first snaps back and then the dialog opens. The change raised afterwards shows
                // whichever log ended up open. Without an Application nothing is queued.
                if (Application.Current is { } app)
                    app.Dispatcher.BeginInvoke(() =>
                    {
                        Changed(nameof(SelectedLogbookIndex));
                        NewContestCommand.Execute(null);
                        Changed(nameof(SelectedLogbookIndex));
                    });
                return;
            }
            // Index 0 opens the general log; any other index opens _contests[index - 1], so index
            // 3 opens the third contest.
            SwitchTo(value == 0 ? null : _contests[value - 1]);
        }
    }

    public int NextSerial
    {
        get => _nextSerial;
        set
        {
            // Out-of-range input is pulled in rather than rejected: 0 becomes 1 and 1,000,000
            // becomes 999999.
            value = Math.Clamp(value, 1, 999999);
            _nextSerial = value;
            Changed(nameof(NextSerial));
            Changed(nameof(SentExchangePreview));
        }
    }

    public string Exchange
    {
        get => _exchange;
        // Null becomes empty. Upper case keeps the comparison with _autoExchange, and the stored
        // SrxString, consistent.
        set { _exchange = (value ?? "").ToUpperInvariant(); Changed(nameof(Exchange)); }
    }

    // Auto-fill the zone from the callsign, but only while the field still
    // holds what we put there: typing a zone yourself always wins.
    private void AutoFillZone()
    {
        // An empty field can be filled; a field holding text the user typed (different from the
        // last auto value) is left alone.
        if (_contest is null || (_exchange.Length > 0 && _exchange != _autoExchange))
            return;
        var name = _contest.Name.ToUpperInvariant();
        // Only CQ WW names without VHF and names starting with IARU get a zone. CQ WW takes the CQ
        // zone and IARU takes the ITU zone.
        bool cqWw = name.StartsWith("CQ WW") && !name.Contains("VHF"),
             iaruHf = name.StartsWith("IARU");
        if (!cqWw && !iaruHf)
            return;
        var call = Call.Trim();
        // Calls shorter than three characters are not looked up, and both zones stay null.
        var (cq, itu) = call.Length >= 3 ? PrefixLocator.Zones(call) : (null, null);
        // Zones are written as two digits, so zone 5 becomes "05". An unknown zone gives an empty
        // string, which also clears the previous automatic value.
        _autoExchange = (cqWw ? cq : itu)?.ToString("00") ?? "";
        Exchange = _autoExchange;
    }

    public string SentExchangePreview => _contest?.SentExchange(_nextSerial) ?? "";

    // "DUPE 20 CW #0042" once the callsign matches a QSO on the same band and
    // mode group. Recomputed with Call, and after each QSO, like History().
    public string DupeText
    {
        get
        {
            if (_contest is null || Call.Trim().Length < 3)
                return "";
            // A dupe depends on band and mode, so without a frequency and a mode from the radio no
            // dupe is reported.
            var (hz, mode) = _radio();
            if (hz is not { } f || mode is null)
                return "";
            var hit = _contest.Dupe(Entries, Call, f, mode);
            // The hit is labelled with its sent serial when it has one, otherwise with its logged
            // time.
            return hit is null ? ""
                : $"DUPE {BandLabel(hit.FrequencyHz)} {ContestLogInfo.ModeGroup(hit.Mode)} #{hit.Stx?.ToString("000") ?? hit.Time}";
        }
    }

    // The contest's own serial and exchange for the CW keyer; null outside a
    // contest.
    public (string Nr, string Exch)? CwContestTokens => _contest is { } c
        ? (c.HasSerial ? c.Nr(_nextSerial, true) : "", c.SentText.Trim().ToUpperInvariant())
        : null;

    /// <summary>Raised when the open contest log or its progress changes.</summary>
    public event Action? ContestChanged;

    private void InitContests()
    {
        // Disabled only when the open general log failed to load; from an open contest, even one
        // that failed to load, a new contest can still be created.
        NewContestCommand = new RelayCommand(_ => NewContest(), _ => _ready || _contest != null);
        DeleteContestCommand = new RelayCommand(_ => ConfirmDeleteContest(), _ => _contest != null);
        // Cabrillo export needs an open contest with at least one QSO.
        ExportCabrilloCommand = new RelayCommand(_ => ExportCabrillo(),
            _ => _contest != null && Entries.Count > 0);
        // Relies on _contestFolder, so it must run after the constructor has set it.
        ReloadContestList();
        // Reopen the last contest log that was open when the app exited.
        var active = ContestLogInfo.LoadActive(_contestFolder);
        // An empty stored name means the general log. A name no longer in the list is ignored.
        // remember: false avoids rewriting the stored active name with the same value.
        if (active.Length > 0 && _contests.FirstOrDefault(c => c.Name == active) is { } info)
            SwitchTo(info, remember: false);
    }

    private void ReloadContestList()
    {
        // Re-read from disk on every reload, so the list follows files created or deleted by this
        // view model.
        _contests = ContestLogInfo.LoadAll(_contestFolder);
        _switching = true;
        try
        {
            // Removes everything after the general log, including the old action item, before
            // re-adding the contests and putting the action item back last.
            while (LogbookNames.Count > 1)
                LogbookNames.RemoveAt(1);
            foreach (var c in _contests)
                LogbookNames.Add(c.Name);
            LogbookNames.Add(NewContestItem);
        }
        finally
        {
            // In a finally block, so an exception can't leave the selection setter ignoring every
            // change.
            _switching = false;
        }
    }

    /// <summary>Create a fresh contest log from the dialog's settings and move
    /// straight into it. If one with that name already exists, open it instead
    /// of overwriting its QSOs.</summary>
    public void CreateContest(ContestLogInfo info)
    {
        // The trimmed name is what gets saved and later matched by name. CreatedUtc is stamped
        // only when the dialog left it at its default.
        info = info with
        {
            Name = info.Name.Trim(),
            CreatedUtc = info.CreatedUtc == default ? DateTime.UtcNow : info.CreatedUtc,
        };
        // Names are compared through Slug, so two names that map to the same slug count as the
        // same log, and the existing one is opened instead of saved over.
        if (_contests.FirstOrDefault(c => ContestLogInfo.Slug(c.Name) == ContestLogInfo.Slug(info.Name)) is { } existing)
        {
            SwitchTo(existing);
            Status = $"{existing.Name} already exists: opened it";
            return;
        }
        // On a failed save the list and the open log stay as they were.
        try { info.Save(_contestFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Contest log not created: " + ex.Message;
            return;
        }
        ReloadContestList();
        // Found by its trimmed name in the freshly reloaded list, which is why the reload must
        // come first.
        SwitchTo(_contests.First(c => c.Name == info.Name));
        Status = $"New contest log: {info.Name}";
    }

    private void NewContest()
    {
        // Modal. Result is read only when the dialog returned true.
        var dialog = new ContestLogWindow { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() == true && dialog.Result is { } info)
            CreateContest(info);
    }

    private void ConfirmDeleteContest()
    {
        if (_contest is not { } current)
            return;
        // Singular for exactly one QSO, plural for any other count, including zero.
        var qsos = Entries.Count == 1 ? "1 QSO" : $"{Entries.Count} QSOs";
        var answer = MessageBox.Show(Application.Current.MainWindow,
            $"Delete the contest log \"{current.Name}\" ({qsos})?\n\n" +
            "It is removed from the Logbook list. Your general logbook is not " +
            "touched. Export it to ADIF first if you still need it.",
            "Delete Contest Log", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer == MessageBoxResult.Yes)
            DeleteContest(current);
    }

    /// <summary>Delete a contest log and its file. If it was open, the logbook
    /// is back on the general logbook afterwards.</summary>
    public void DeleteContest(ContestLogInfo contest)
    {
        // Leaves the log first, so the open store no longer points at the file about to be
        // deleted. SwitchTo also records the general log as the active one.
        if (_contest?.Name == contest.Name)
            SwitchTo(null);
        // If deletion fails the view has already moved to the general log, and the contest stays
        // in the list.
        try { contest.Delete(_contestFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Contest log not deleted: " + ex.Message;
            return;
        }
        ReloadContestList();
        // Indexes shift after a reload, so the box must re-read its position.
        Changed(nameof(SelectedLogbookIndex));
        Status = $"Deleted contest log: {contest.Name}";
    }

    public void SwitchTo(ContestLogInfo? contest, bool remember = true)
    {
        // Steps run in order: choose the store, load entries and draft, reset the exchange, work
        // out the serial, remember the choice, then announce every changed property.
        _contest = contest;
        _store = contest == null ? _generalStore : new LogStore(contest.LogPath(_contestFolder));
        _ready = true;
        try
        {
            // Newest first, matching Add, which inserts at index 0.
            Entries = new ObservableCollection<LogEntry>(_store.Load().OrderByDescending(q => q.Utc));
            var draft = _store.LoadDraft();
            _call = NormalizeCallsign(draft.Call);
            _notes = draft.Notes;
            // In a contest both reports restart at the contest default for the current mode; the
            // general log keeps the reports from the saved draft.
            _sent = contest == null ? draft.Sent : StartReport();
            _received = contest == null ? draft.Received : StartReport();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // An empty list with _ready false, so no later write can replace the unreadable file.
            Entries = new ObservableCollection<LogEntry>();
            _ready = false;
            Status = "Logbook could not be loaded; existing file preserved. " + ex.Message;
        }
        // Set through the fields, bypassing the setters, so nothing is saved yet. AutoFillZone
        // then fills the zone from the call just loaded.
        _exchange = _autoExchange = "";
        AutoFillZone();
        // The contest works out its next serial from the loaded QSOs; the general log always
        // starts at 1.
        _nextSerial = contest?.NextSerial(Entries) ?? 1;
        Selected = null;
        if (remember)
            ContestLogInfo.SaveActive(_contestFolder, contest?.Name ?? "");
        if (_ready)
            Status = contest is null ? GeneralLogName
                : $"{contest.Name}: {Entries.Count} QSOs, next {SentExchangePreview}";
        // The fields above were set directly, so every dependent binding has to be told here.
        foreach (var p in new[] { nameof(SelectedLogbookIndex), nameof(Contest), nameof(IsContest),
            nameof(ContestTitle), nameof(ContestHasSerial), nameof(NextSerial), nameof(Exchange),
            nameof(SentExchangePreview), nameof(DupeText), nameof(Call), nameof(Sent), nameof(Received), nameof(Notes) })
            Changed(p);
        // Refreshes the station detail and any pending lookup for the call that was just loaded.
        OnDraftCallChanged();
        ContestChanged?.Invoke();
    }

    /// <summary>The report for a fresh draft: the contest's default for the
    /// radio's mode, plain "59" otherwise.</summary>
    private string StartReport()
        => _contest is null ? "59" : ContestLogInfo.DefaultReport(_radio().Item2);

    /// <summary>
    /// Uses the current _nextSerial, so Add must call this before it advances the serial.
    /// </summary>
    private LogEntry WithContest(LogEntry entry, ContestLogInfo contest)
    {
        // The received exchange is stored in upper case. Srx is parsed from it only in contests
        // that use serials.
        var rx = Exchange.Trim().ToUpperInvariant();
        return entry with
        {
            ContestId = contest.Name,
            Stx = contest.HasSerial ? _nextSerial : null,
            StxString = contest.SentExchange(_nextSerial),
            Srx = contest.HasSerial ? ContestLogInfo.ReceivedSerial(rx) : null,
            SrxString = rx,
        };
    }

    /// <summary>Defaults for the Cabrillo export: your callsign, grid and
    /// operator class remembered from the last export.</summary>
    public CabrilloDetails CabrilloStart()
    {
        // Used when no export has been remembered yet: empty station fields with single-op,
        // all-band, mixed-mode, high-power, non-assisted categories.
        var saved = _settings.Cabrillo
            ?? new CabrilloDetails("", "", "", "", "", "", "", "", "SINGLE-OP",
                                   "ALL", "MIXED", "HIGH", "NON-ASSISTED", "");
        // The contest ID is suggested fresh for each log, the callsign and grid fall back to the
        // logbook settings, and the soapbox always starts blank.
        return saved with
        {
            ContestId = _contest is { } c ? Cabrillo.SuggestContestId(c.Name, Entries) : "",
            Callsign = saved.Callsign.Length > 0 ? saved.Callsign : _settings.MyCall,
            Grid = saved.Grid.Length > 0 ? saved.Grid : _settings.MyGrid,
            Soapbox = "",                   // a free note, not a default
        };
    }

    /// <summary>The Cabrillo text for the open contest log, remembering the
    /// permanent station details in the settings for next time. Separated from
    /// the save dialog so it can be tested.</summary>
    public string CabrilloText(CabrilloDetails details)
    {
        // Keeps every field except the per-contest ContestId and Soapbox. Settings shared with the
        // owner are saved by the owner, not here.
        _settings.Cabrillo = details with { ContestId = "", Soapbox = "" };
        if (_persistSettings) _settings.Save();
        return Cabrillo.Build(details, Entries);
    }

    private void ExportCabrillo()
    {
        if (_contest is not { } contest || Entries.Count == 0)
            return;
        var dialog = new CabrilloExportWindow(CabrilloStart(), Entries.Count)
        {
            Owner = Application.Current.MainWindow,
        };
        if (dialog.ShowDialog() != true || dialog.Result is not { } details)
            return;
        // Slashes are replaced for the file name, so "g4abc/p" becomes "G4ABC-P".
        var call = details.Callsign.Trim().ToUpperInvariant().Replace('/', '-');
        var file = new SaveFileDialog
        {
            Filter = "Cabrillo log|*.log;*.cbr|All files|*.*",
            DefaultExt = ".log",
            FileName = $"{call}-{ContestLogInfo.Slug(contest.Name)}.log",
            Title = "Export Cabrillo log",
        };
        if (file.ShowDialog() != true) return;
        try
        {
            // Written as ASCII, where any character outside ASCII is replaced by '?'.
            File.WriteAllText(file.FileName, CabrilloText(details),
                System.Text.Encoding.ASCII);
            Status = "Exported Cabrillo " + Path.GetFileName(file.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Export failed: " + ex.Message;
        }
    }

    public ObservableCollection<LogEntry> Entries
    {
        get => _entries;
        // A new collection invalidates both worked-before caches.
        private set { _entries = value; ForgetWorked(); Changed(nameof(Entries)); }
    }
    private ObservableCollection<LogEntry> _entries = new();

    private void ForgetWorked()
    {
        // Both caches are rebuilt lazily on next use, by HasWorked and History.
        _workedCalls = null;
        _byStation = null;
    }
    public bool ShowDetailColumns => _settings.ShowDetailColumns;
    public bool UploadToQrz => _settings.UploadToQrz;
    public string MyCall => _settings.MyCall;

    public void ClearDraft()
    {
        // Goes through the setters, so each field saves the draft and raises its change. The
        // assignment chain sets Received first, then Sent.
        Call = "";
        Notes = "";
        Exchange = "";
        Sent = Received = StartReport();
    }

    public void PrepareCall(string call) => Call = call;

    /// <summary>
    /// Exact callsign match ignoring case, without StationKey grouping, so G4ABC/P and G4ABC count
    /// as different calls here.
    /// </summary>
    public bool HasWorked(string call)
        => (_workedCalls ??= new HashSet<string>(Entries.Select(e => e.Call), StringComparer.OrdinalIgnoreCase))
            .Contains(call);
    public event Action? Logged;
    public event Action? SettingsSaved;

    private string _call = "";
    public string Call
    {
        get => _call;
        set
        {
            // Normalized before saving. Autofill runs after the change because it reads the new
            // Call.
            _call = NormalizeCallsign(value);
            SaveDraft();
            Changed(nameof(Call));
            Changed(nameof(DupeText));
            AutoFillZone();
            OnDraftCallChanged();
        }
    }

    /// <summary>
    /// Only upper-cases. Surrounding spaces are kept, and callers trim.
    /// </summary>
    internal static string NormalizeCallsign(string? value) =>
        (value ?? "").ToUpperInvariant();

    public IReadOnlyList<LogEntry> HistoryFor(string call) => History(call);

    // QSOs with a station, keyed by the longest slash-separated piece with a
    // letter and a digit, so a portable prefix or suffix doesn't make a new
    // station. Both caches are built on first use and dropped whenever the
    // entries change.
    private HashSet<string>? _workedCalls;
    private Dictionary<string, List<LogEntry>>? _byStation;

    private List<LogEntry> History(string call)
    {
        // Each group is sorted newest first once. Later calls only look up the dictionary.
        _byStation ??= Entries.GroupBy(q => StationKey(q.Call))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(q => q.Utc).ToList());
        // An unknown station returns a new empty list and is not added to the cache.
        return _byStation.TryGetValue(StationKey(call), out var hit) ? hit : [];
    }

    /// <summary>
    /// Splits on '/' and keeps the longest piece that has both a letter and a digit: "DL/G4ABC/P"
    /// gives DL, G4ABC and P, and only G4ABC qualifies. "9A/G4ABC" keeps G4ABC as the longer piece.
    /// With no qualifying piece, the whole trimmed call is the key.
    /// </summary>
    internal static string StationKey(string call)
        => call.Trim().ToUpperInvariant().Split('/', StringSplitOptions.RemoveEmptyEntries)
              .Where(p => p.Any(char.IsAsciiDigit) && p.Any(char.IsAsciiLetter))
              .OrderByDescending(p => p.Length)
              .FirstOrDefault() ?? call.Trim().ToUpperInvariant();

    internal static string BandLabel(long hz)
    {
        var b = LogStore.BandOf(hz);
        // A band name made only of digits gets a " kHz" suffix; any other name is lower-cased.
        return b.All(char.IsAsciiDigit) ? b + " kHz" : b.ToLowerInvariant();
    }

    public string Sent
    {
        get => _sent;
        set { _sent = value; SaveDraft(); Changed(nameof(Sent)); }
    }
    private string _sent = "59";
    public string Received
    {
        get => _received;
        set { _received = value; SaveDraft(); Changed(nameof(Received)); }
    }
    private string _received = "59";
    public string Notes
    {
        get => _notes;
        set { _notes = value; SaveDraft(); Changed(nameof(Notes)); }
    }
    private string _notes = "";

    public string Status
    {
        get => _status;
        private set { _status = value; Changed(nameof(Status)); }
    }
    private string _status = "";

    public LogEntry? Selected
    {
        get => _selected;
        // Choosing a row moves the detail panel from the draft to that row. Setting null leaves
        // the panel showing what it had.
        set { _selected = value; Changed(nameof(Selected)); if (value != null) { _showingDraft = false; ShowEntry(value); } }
    }
    private LogEntry? _selected;

    /// <summary>
    /// Loaded when the object is created. The internal constructor can replace it with a shared
    /// instance.
    /// </summary>
    private LogbookSettings _settings = LogbookSettings.Load();
    /// <summary>
    /// False when the owner shares its settings object, because the owner saves it.
    /// </summary>
    private readonly bool _persistSettings = true;
    /// <summary>
    /// The lookup runs 900 ms after the last trigger; each new trigger stops the timer and starts
    /// it again.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(900) };
    private readonly QrzLookupService _qrz;
    private readonly QrzLogbookUploader _uploader;
    private bool _uploading;
    /// <summary>
    /// Cancelled whenever a newer lookup starts or the draft call changes.
    /// </summary>
    private CancellationTokenSource? _lookupCancel;
    /// <summary>
    /// The QRZ record for the current draft call. Add reuses it only if its callsign still matches.
    /// </summary>
    private QrzRecord? _draftRecord;
    /// <summary>
    /// True while the detail panel describes the draft. TargetCall and LookupAsync use it to choose
    /// between the draft and Selected.
    /// </summary>
    private bool _showingDraft = true;
    private bool _importing;

    public StationDetailViewModel Detail { get; } = new();

    public ICommand AddCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand HistoryCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand LookupCommand { get; }
    public ICommand OpenQrzCommand { get; }
    public ICommand SettingsCommand { get; }
    public ICommand SendToQrzCommand { get; }

    public LogbookViewModel(Func<(long?, string?)> radio, LogStore? store = null)
        : this(radio, store, null, null) { }

    /// <summary>
    /// Injected settings are shared with the owner and never saved here. The message handler is
    /// passed to the QRZ uploader.
    /// </summary>
    internal LogbookViewModel(Func<(long?, string?)> radio, LogStore? store,
        LogbookSettings? settings, HttpMessageHandler? qrzTransport)
    {
        if (settings != null)
        {
            // Shared with the owner: changes there are seen here at once, and
            // the owner saves them.
            _settings = settings;
            _persistSettings = false;
        }
        _radio = radio;
        _generalStore = store ?? new LogStore();
        _store = _generalStore;
        // Contest logs live in a "contest-logs" folder next to the general log file.
        _contestFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_generalStore.FilePath))!, "contest-logs");
        // Both services read the settings through a delegate, so they see the new object
        // OpenSettings assigns.
        _qrz = new QrzLookupService(() => _settings);
        _uploader = new QrzLogbookUploader(() => _settings, qrzTransport);
        try
        {
            // Adds to the existing collection instead of replacing it, so the setter and cache
            // reset are not involved.
            foreach (var q in _store.Load().OrderByDescending(q => q.Utc))
                Entries.Add(q);
            var draft = _store.LoadDraft();
            _call = NormalizeCallsign(draft.Call);
            _sent = draft.Sent;
            _received = draft.Received;
            _notes = draft.Notes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Never start blank-and-savable: a mistyped path or malformed file would silently
            // replace the operator's real log later
            _ready = false;
            Status = "Logbook could not be loaded; existing file preserved. " + ex.Message;
        }

        // Mirrors the guard in Add: frequency from 30 kHz to 75 MHz, a mode, a valid call and
        // reports, and an exchange when a contest is open.
        AddCommand = new RelayCommand(_ => Add(), _ =>
            _ready && ValidCall(Call) && ValidReport(Sent) && ValidReport(Received) &&
            (_contest == null || Exchange.Trim().Length > 0) &&
            _radio() is ({ } frequency, not null) && frequency >= 30_000 && frequency <= 75_000_000);

        DeleteCommand = new RelayCommand(_ => Delete(), _ => _ready && Selected != null);

        ExportCommand = new RelayCommand(_ => Export(), _ => Entries.Count > 0);

        // _importing stops a second import from starting while one is running.
        ImportCommand = new RelayCommand(async _ => await ImportAsync(), _ => _ready && !_importing);

        HistoryCommand = new RelayCommand(_ => ShowHistory(), _ => Selected is not null);

        SearchCommand = new RelayCommand(
            _ => Search(), null);

        // Opens a non-modal worked-before window. The internal setter lets the action be replaced.
        ShowWorkedBefore = call => new QsoHistoryWindow(call, HistoryFor)
        {
            Owner = Application.Current.MainWindow,
        }.Show();

        // Enabled for a valid target call while no lookup is busy.
        LookupCommand = new RelayCommand(async _ => await LookupAsync(manual: true),
            _ => ValidCall(TargetCall) && !Detail.IsBusy);
        OpenQrzCommand = new RelayCommand(_ => OpenQrz(), _ => ValidCall(TargetCall));
        SettingsCommand = new RelayCommand(_ => OpenSettings(), null);
        // Offered for rows not yet Sent or AlreadyThere, when a logbook key is set and no upload
        // batch is running.
        SendToQrzCommand = new RelayCommand(async _ =>
        {
            if (Selected is { } entry) await UploadAsync([entry], manual: true);
        }, _ => _ready && Selected is { Qrz: not (QrzSync.Sent or QrzSync.AlreadyThere) } && _settings.QrzLogbookKey.Length > 0 && !_uploading);

        // Stopped first, so one pause in typing gives exactly one lookup.
        _debounce.Tick += async (_, _) =>
        {
            _debounce.Stop();
            await LookupAsync(manual: false);
        };

        // The home location must be set before OnDraftCallChanged, so the first distance shown
        // uses it.
        Detail.SetHome(_settings.MyLocation, _settings.MyCall);
        OnDraftCallChanged();

        // Catch up anything from a session that ended mid-queue
        if (_settings.UploadToQrz)
            _ = UploadAsync(Entries.Where(q => q.Qrz is QrzSync.Pending).ToList(), manual: false);

        // Runs after the general log has loaded. It may switch to the remembered contest, which
        // replaces the entries and draft just read.
        InitContests();
        InitEdit();
    }

    /// <summary>The station the user means right now: the Details row being viewed, otherwise what's
    /// being typed.</summary>
    private string TargetCall => !_showingDraft && Selected is { } entry
        ? entry.Call
        : Call.Trim().ToUpperInvariant();

    /// <summary>
    /// Does nothing while not ready. A failed save sets _ready false, which disables further saves
    /// and logging.
    /// </summary>
    private void SaveDraft()
    {
        if (!_ready)
            return;
        try { _store.SaveDraft(new LogDraft(_call, _sent, _received, _notes)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _ready = false;
            Status = "Log draft not saved: " + ex.Message;
        }
    }

    private static bool ValidCall(string value)
    {
        var text = value.Trim();
        // 3 to 20 characters of letters, digits or '/', with at least one letter and one digit:
        // "G4ABC/P" passes, "ABC" fails.
        return text.Length is >= 3 and <= 20 && text.All(c => char.IsAsciiLetterOrDigit(c) || c == '/') &&
               text.Any(char.IsAsciiLetter) && text.Any(char.IsAsciiDigit);
    }

    private static bool ValidReport(string value)
    {
        var text = value.Trim();
        // 1 to 5 characters of digits, '+' or '-': "599" and "-10" pass, "5NN" fails.
        return text.Length is >= 1 and <= 5 && text.All(c => char.IsAsciiDigit(c) || c is '+' or '-');
    }

    public void Add()
    {
        var (hz, mode) = _radio();
        // The command's guard is repeated here because Add is public and can be called directly.
        if (!_ready || hz is not { } frequency || frequency < 30_000 || frequency > 75_000_000 || mode is null || !ValidCall(Call) || !ValidReport(Sent) || !ValidReport(Received))
            return;
        if (_contest != null && Exchange.Trim().Length == 0)
        {
            Status = "Enter the exchange they sent";
            return;
        }

        var call = Call.Trim().ToUpperInvariant();
        var entry = new LogEntry(DateTime.UtcNow, call, frequency, mode,
            Sent.Trim(), Received.Trim(), Notes.Trim());

        // Station detail: what's already in hand, including a lookup that just
        // finished for exactly this callsign. A miss never blocks the save.
        var cached = _draftRecord is { } held && held.Call.Equals(call, StringComparison.OrdinalIgnoreCase)
            ? held : _qrz.Cached(call);
        entry = WithStation(entry, cached);
        if (_contest is { } open)
            entry = WithContest(entry, open);

        // Queue for QRZ: the uploader (restarted at launch too) sends it without blocking the log
        var sync = _contest == null && _settings.UploadToQrz && _settings.QrzLogbookKey.Length > 0;
        if (sync) entry = entry with { Qrz = QrzSync.Pending };

        // The whole list with the new QSO on top is written first. On failure the draft stays for
        // another try.
        if (!Write(new[] { entry }.Concat(Entries)))
            return;                          // nothing changed, so nothing is cleared
        Entries.Insert(0, entry);
        // Insert bypasses the Entries setter, so the caches are dropped here.
        ForgetWorked();
        // The next report defaults to the contest exchange again, and in a
        // contest the serial advances.
        Call = "";
        Notes = "";
        Sent = Received = StartReport();
        if (_contest != null)
        {
            // Advanced only after WithContest has stored the current serial.
            NextSerial++;
            Exchange = "";
            ContestChanged?.Invoke();
        }
        Status = $"Saved {entry.Call} · {entry.Time} UTC";
        Logged?.Invoke();
        // Started after the save, so a failed upload leaves the entry marked Pending on disk.
        if (sync) _ = UploadAsync([entry], false);
    }

    /// <summary>Finish editing a logged QSO, and in a contest the recorded
    /// exchange too. Location details are re-derived from the grid or the
    /// callsign prefix when either changed. Returns an error message
    /// (nothing saved) or null on success.</summary>
    public string? SaveEdit(LogEntry original, QsoEdit edit)
    {
        if (!_ready) return "The logbook could not be loaded, so nothing can be changed.";
        // The row is looked up again, because the list may have changed since the edit window
        // opened.
        var index = Entries.IndexOf(original);
        if (index < 0) return "That QSO is no longer in this logbook.";
        var updated = ApplyEdit(original, edit, _contest, _settings.MyLocation,
                                _settings.MyCall, out var problem);
        if (updated is null) return problem;

        var ours = Entries.ToList();
        ours.RemoveAt(index);
        // A changed time only moves the row; otherwise write in place
        var at = updated.Utc == original.Utc ? index
            : ours.FindIndex(q => q.Utc < updated.Utc) is var i && i >= 0 ? i : ours.Count;
        ours.Insert(at, updated);
        // Taken before the edit. If the serial still equals it (the user hadn't changed it), it is
        // recomputed after the save.
        var serial = _contest?.NextSerial(Entries) ?? 0;
        if (!Write(ours))
            return Status;
        // Replacing, then moving, gives Entries the same order as the list that was written.
        Entries[index] = updated;
        if (at != index)
            Entries.Move(index, at);
        ForgetWorked();
        if (_contest is { } open && _nextSerial == serial)
            NextSerial = open.NextSerial(Entries);   // the top serial may have changed
        Selected = updated;
        Changed(nameof(DupeText));
        ContestChanged?.Invoke();
        Status = $"Updated {updated.Call} · {updated.Date} {updated.Time} UTC";
        Logged?.Invoke();
        return null;
    }

    internal static LogEntry? ApplyEdit(
        LogEntry original, QsoEdit edit, ContestLogInfo? contest,
        (double Lat, double Lon)? home, string? homeCall, out string? problem)
    {
        var (updated, why) = Edit(original, edit, contest, home, homeCall);
        problem = why;
        return updated;
    }

    private static (LogEntry? Entry, string Problem) Edit(
        LogEntry original, QsoEdit edit, ContestLogInfo? contest,
        (double Lat, double Lon)? home, string? homeCall)
    {
        // Fields are checked in order, and the first failure returns its message without changing
        // anything.
        var call = NormalizeCallsign(edit.Call).Trim();
        if (!ValidCall(call))
            return Fail("The callsign needs letters and a digit, e.g. G4ABC.");
        // The date is taken as UTC and kept in UTC.
        if (!DateTime.TryParseExact(edit.Date.Trim(), DateFormats,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal
                | DateTimeStyles.AdjustToUniversal, out var date))
            return Fail("Type the date as year-month-day, e.g. 2026-10-21.");
        // NoCurrentDateDefault parses the time onto a fixed date, so only TimeOfDay is used.
        if (!DateTime.TryParseExact(edit.Time.Trim(), TimeFormats,
                CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out var time))
            return Fail("Type the UTC time as hours:minutes, e.g. 14:32 or 14:32:05.");
        // For example, 2026-10-21 with 14:32 gives 14:32:00 UTC on that day.
        var utc = DateTime.SpecifyKind(date.Date + time.TimeOfDay, DateTimeKind.Utc);
        // An unchanged time keeps the exact stored instant: the text only
        // carries whole seconds, and rebuilding from it would move the QSO.
        if (utc == original.Utc.AddTicks(-(original.Utc.Ticks % TimeSpan.TicksPerSecond)))
            utc = original.Utc;
        // Allows up to one day ahead of now.
        if (utc > DateTime.UtcNow.AddDays(1))
            return Fail("That date and time is in the future.");
        // A comma is accepted as the decimal point: "14,074" gives 14.074 MHz, which rounds to
        // 14,074,000 Hz. Values must be above 0 and at most 500 MHz.
        if (!decimal.TryParse(edit.FrequencyMhz.Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz)
            || mhz <= 0 || mhz > 500)
            return Fail("Type the frequency in MHz, e.g. 14.074.");
        var hz = checked((long)Math.Round(mhz * 1_000_000m));
        var mode = edit.Mode.Trim().ToUpperInvariant();
        // The mode must be 1 to 12 characters after trimming.
        if (mode.Length is > 12 or 0)
            return Fail("Enter the mode, e.g. USB, CW or FT8.");
        var sent = edit.Sent.Trim();
        var received = edit.Received.Trim();
        // Unlike Add, an edit may leave either report empty.
        if ((sent.Length > 0 && !ValidReport(sent)) || (received.Length > 0 && !ValidReport(received)))
            return Fail("Reports are numbers such as 59, 599 or -10.");
        var grid = edit.Grid.Trim().ToUpperInvariant();
        if (grid.Length > 0 && !MaidenheadLocator.IsValid(grid))
            return Fail("The grid should be a locator such as IO83 or IO83QM.");

        var updated = original with
        {
            Call = call, Utc = utc, FrequencyHz = hz, Mode = mode,
            Sent = sent, Received = received, Notes = edit.Notes.Trim(),
            Name = OrNull(edit.Name), Qth = OrNull(edit.Qth),
            Grid = grid.Length > 0 ? grid : null,
        };
        // Exchanges are re-read only for a contest QSO edited while a contest is open.
        if (contest is not null && original.ContestId is not null)
        {
            var sentEx = edit.SentExchange.Trim().ToUpperInvariant();
            var receivedEx = edit.ReceivedExchange.Trim().ToUpperInvariant();
            if (receivedEx.Length == 0)
                return Fail("Enter the exchange they sent.");
            updated = updated with
            {
                StxString = sentEx,
                SrxString = receivedEx,
                Stx = contest.HasSerial ? ContestLogInfo.ReceivedSerial(sentEx) : null,
                Srx = contest.HasSerial ? ContestLogInfo.ReceivedSerial(receivedEx) : null,
            };
        }

        // A corrected callsign can belong to a different country, and a changed grid means different coordinates:
        // drop the old country, set grid coordinates now and fall back to the prefix for the rest
        var recall = !call.Equals(original.Call, StringComparison.OrdinalIgnoreCase);
        // Grids compare ignoring case, and null differs from any grid.
        var regrid = !string.Equals(updated.Grid, original.Grid, StringComparison.OrdinalIgnoreCase);
        if (recall || regrid)
        {
            // Coordinates come from the new grid when there is one. Located then adds a prefix
            // estimate and the distance where it can.
            var located = MaidenheadLocator.ToCoordinates(updated.Grid);
            updated = updated with
            {
                Country = recall ? null : original.Country,
                Lat = located?.Lat, Lon = located?.Lon,
                DistanceKm = null, DistanceMi = null, Bearing = null, LocationApprox = null,
            };
            updated = Located(updated, home, homeCall);
        }
        return (updated, "");
    }

    public (double Lat, double Lon)? MyLocation => _settings.MyLocation;
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "yyyyMMdd", "yyyy/MM/dd"];
    private static readonly string[] TimeFormats = ["HH:mm:ss", "HH:mm", "HHmmss", "HHmm"];

    internal static (LogEntry? Entry, string Problem) Fail(string why) => (null, why);

    internal static string? OrNull(string value)
    {
        var text = value.Trim();
        return text.Length > 0 ? text : null;
    }

    private async Task UploadAsync(IReadOnlyList<LogEntry> batch, bool manual)
    {
        // Skips empty batches, overlapping runs, and runs without a logbook key.
        if (batch.Count == 0 || _uploading || _settings.QrzLogbookKey.Length == 0)
            return;

        _uploading = true;
        // Lets SendToQrzCommand notice that an upload is running.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            foreach (var entry in batch)
            {
                var result = await _uploader.InsertAsync(entry);
                // Offline keeps the entry Pending so it is retried at the next launch. Outcomes
                // not listed become Failed.
                var sync = result.Outcome switch
                {
                    QrzUploadOutcome.Sent => QrzSync.Sent,
                    QrzUploadOutcome.AlreadyThere => QrzSync.AlreadyThere,
                    QrzUploadOutcome.Offline => QrzSync.Pending,      // retry next launch
                    _ => QrzSync.Failed,
                };
                // Each result is written to the file as it arrives, keeping any log ID already
                // stored when the response has none.
                Replace(entry, entry with
                {
                    Qrz = sync,
                    QrzLogId = result.LogId ?? entry.QrzLogId,
                });

                if (result.Outcome == QrzUploadOutcome.NeedsSubscription)
                {
                    // Without a subscription an automatic retry would fail forever; turn it off and say why
                    _settings.UploadToQrz = false;
                    if (_persistSettings) _settings.Save();
                    Changed(nameof(UploadToQrz));
                    Status = result.Message;
                    break;
                }
                // Each result replaces the status, so the last one processed is what stays on
                // screen.
                Status = $"{entry.Call}: {result.Message}";
                if (result.Outcome == QrzUploadOutcome.Offline)
                    break;                    // no network: each remaining one would only fail the same way
            }
        }
        finally
        {
            _uploading = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Swap one entry for an updated copy: same position, same Selected identity. The file is
    /// rewritten - bookkeeping is rare enough that the simplest correct thing wins - and a failed write
    /// leaves the original untouched.</summary>
    private void Replace(LogEntry old, LogEntry updated)
    {
        // An entry already gone from the list, such as one deleted during an upload, is skipped.
        var index = Entries.IndexOf(old);
        if (index < 0)
            return;

        var next = Entries.ToList();
        next[index] = updated;
        if (!Write(next))
            return;

        // Checked by reference before the swap, because the selection still holds the old object.
        var selected = ReferenceEquals(_selected, old);
        Entries[index] = updated;
        // The per-station lists hold the old object. The worked-call set keeps only callsigns,
        // which these updates leave unchanged.
        _byStation = null;
        if (selected)
        {
            // The field is set directly, so the Selected setter doesn't re-run ShowEntry or reset
            // _showingDraft.
            _selected = updated;
            Changed(nameof(Selected));
        }
    }

    private LogEntry WithStation(LogEntry entry, QrzRecord? record)
    {
        // A missing record starts from a bare record, and Enrich adds a prefix estimate. With
        // nothing known at all, the entry is returned unchanged.
        var info = Enrich(record is null ? Bare(entry.Call) : StationInfo.From(record));
        if (record is null && info.Location is null)
            return entry;
        GreatCircle? circle = null;
        // Distance needs a home location and a station location. It is skipped when CountryOnlyFor
        // reports true for the home call.
        if (!info.CountryOnlyFor(_settings.MyCall)
            && _settings.MyLocation is var (myLat, myLon) && info.Location is var (lat, lon))
            circle = DistanceBearing.Between(myLat, myLon, lat, lon);

        return entry with
        {
            Name = record?.Name,
            Qth = record?.Qth,
            Country = info.Country,
            Grid = record?.Grid,
            Lat = info.Location?.Lat,
            Lon = info.Location?.Lon,
            // Kept whole: the detail row rounds to 0.1, so these must not carry that rounding
            DistanceKm = circle?.Kilometres,
            DistanceMi = circle?.Miles,
            Bearing = circle?.Bearing,
            LocationApprox = info.Approximate ? true : null,
        };
    }

    /// <summary>An empty station record for a callsign nothing is known about; <see cref="Enrich"/>
    /// adds the prefix's country as a marked estimate.</summary>
    private static StationInfo Bare(string call) =>
        new(call, null, null, null, null, null, null, null, null, null, null, false, null);

    /// <summary>
    /// A known location is kept. Otherwise the prefix location is marked approximate, and a country
    /// already present wins over the prefix's.
    /// </summary>
    private static StationInfo Enrich(StationInfo info)
    {
        if (info.Location is not null)
            return info;
        var place = PrefixLocator.Locate(info.Call);
        if (place is null)
            return info;
        return info with
        {
            Country = string.IsNullOrWhiteSpace(info.Country) ? place.Country : info.Country,
            Lat = place.Lat,
            Lon = place.Lon,
            Approximate = true,
            ApproxFrom = "country",
        };
    }

    /// <summary>
    /// Always writes the complete list. Failure leaves Entries untouched and shows why.
    /// </summary>
    private bool Write(IEnumerable<LogEntry> entries)
    {
        try
        {
            _store.Save(entries);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Log not saved: " + ex.Message;
            return false;
        }
    }

    private void Delete()
    {
        var entry = Selected;
        // The question is a modal box, and anything but Yes cancels.
        if (entry is null || MessageBox.Show($"Delete log entry for {entry.Call}?", "Logbook", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Matched by reference, so only the selected object is removed, even if another row has
        // equal contents.
        if (Write(Entries.Where(q => !ReferenceEquals(q, entry))))
        {
            Entries.Remove(entry);
            ForgetWorked();
            Selected = null;
            Status = "Entry deleted";
        }
    }

    private void Export()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "ADIF logbook|*.adi",
            FileName = $"FT710-log-{DateTime.UtcNow:yyyyMMdd}.adi"
        };
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            // ADIF is written as UTF-8 with a byte order mark.
            File.WriteAllText(dialog.FileName, LogStore.Adif(Entries), new UTF8Encoding(true));
            Status = "Exported " + Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Export failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Merge another logbook's ADIF into this one. Additive: duplicates are skipped, imported
    /// entries are never queued for QRZ, and nothing already in the log is touched. Parsing runs off the UI
    /// thread because a full logbook is a few megabytes of text.
    /// </summary>
    private async Task ImportAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "ADIF logbook|*.adi;*.adif|All files|*.*",
            Title = "Import ADIF logbook",
        };
        if (dialog.ShowDialog() != true)
            return;

        _importing = true;
        CommandManager.InvalidateRequerySuggested();
        Status = $"Reading {Path.GetFileName(dialog.FileName)}…";
        try
        {
            // Snapshots are taken on the UI thread, so the background work never touches the
            // collection or the settings.
            var existing = Entries.ToList();
            var store = _store;
            var home = _settings.MyLocation;
            var homeCall = _settings.MyCall;
            var (entries, skipped, unreadable) = await Task.Run(() =>
            {
                var parsed = LogStore.ParseAdif(ReadAdifText(dialog.FileName));
                // Duplicates are dropped against the log and also within the file itself, because
                // seen.Add returns false for a key already added.
                var seen = new HashSet<string>(existing.Select(LogStore.DuplicateKey));
                var fresh = new List<LogEntry>();
                foreach (var entry in parsed.Entries)
                    if (seen.Add(LogStore.DuplicateKey(entry)))
                        fresh.Add(Located(entry, home, homeCall));
                // Skipped counts parsed entries that were duplicates; unreadable comes from the
                // parser.
                return (fresh, parsed.Entries.Count - fresh.Count, parsed.Unreadable);
            });

            var notes = (skipped > 0 ? $" · {skipped:N0} already in the log" : "")
                      + (unreadable > 0 ? $" · {unreadable:N0} unreadable" : "");
            if (entries.Count == 0)
            {
                Status = "Nothing new to import" + notes;
                return;
            }
            var confirm = MessageBox.Show(
                $"Add {entries.Count:N0} QSOs from {Path.GetFileName(dialog.FileName)} to the logbook?" +
                (notes.Length > 0 ? Environment.NewLine + Environment.NewLine + "Skipped" +
                                    notes.Replace(" · ", Environment.NewLine + "• ") : "") +
                Environment.NewLine + Environment.NewLine + "Imported QSOs are not sent to QRZ.",
                "Import ADIF", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                Status = "Import cancelled";
                return;
            }

            // Aborts if the user switched logs or the log stopped being writable while the file
            // was read.
            if (!ReferenceEquals(store, _store) || !_ready)
            {
                Status = "Import cancelled: the logbook changed while reading";
                return;
            }
            // Checked again against the current list, because QSOs can be logged while the
            // background read and the confirmation are running.
            var current = new HashSet<string>(Entries.Select(LogStore.DuplicateKey));
            var combined = Entries.Concat(entries.Where(q => !current.Contains(LogStore.DuplicateKey(q))))
                .OrderByDescending(q => q.Utc).ToList();
            if (!Write(combined))
                return;
            Selected = null;
            // Set through the setter, so both caches are dropped.
            Entries = new ObservableCollection<LogEntry>(combined);
            Status = $"Imported {entries.Count:N0} QSOs" + notes;
            Logged?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Import failed: " + ex.Message;
        }
        finally
        {
            _importing = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The text of a logbook file, strictly UTF-8 first and Latin-1 only as the fallback.
    /// </summary>
    internal static string ReadAdifText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            // A strict decoder throws on the first invalid sequence instead of inserting
            // replacement characters. A leading byte order mark is removed.
            return new UTF8Encoding(false, throwOnInvalidBytes: true)
                .GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Some loggers export in a legacy 8-bit code page
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>File coordinates when present, otherwise the prefix's as an
    /// estimate, plus distance and bearing from home when both ends are known.</summary>
    private static LogEntry Located(LogEntry q, (double Lat, double Lon)? home, string? homeCall)
    {
        // Missing coordinates are filled from the prefix and marked approximate, keeping any
        // country already stored.
        if (q.Lat is null)
            if (PrefixLocator.Locate(q.Call) is var place && place is not null)
                q = q with { Country = q.Country ?? place.Country, Lat = place.Lat, Lon = place.Lon, LocationApprox = true };
        // For an approximate location that CountryOnlyFor flags, no distance is added.
        if (q.LocationApprox == true && StationInfo.From(q).CountryOnlyFor(homeCall))
            return q;                        // no distance between stations in one country
        if (home is var (myLat, myLon) && q.Lat is { } lat && q.Lon is { } lon)
        {
            var circle = DistanceBearing.Between(myLat, myLon, lat, lon);
            // Stored distances are kept. The bearing is always recomputed from home.
            q = q with { DistanceKm = q.DistanceKm ?? circle.Kilometres, DistanceMi = q.DistanceMi ?? circle.Miles, Bearing = circle.Bearing };
        }
        return q;
    }

    /// <summary>
    /// The draft callsign changed: show what is known about it and schedule a QRZ lookup when
    /// one is needed. Always recomputed, since a settings change lands here too.
    /// </summary>
    private void OnDraftCallChanged()
    {
        // Any pending or running lookup is abandoned, because it belongs to the old call.
        _debounce.Stop();
        _lookupCancel?.Cancel();

        var call = Call.Trim().ToUpperInvariant();
        _showingDraft = true;               // "the draft's station" means the box itself
        if (!ValidCall(call))
        {
            _draftRecord = null;
            // A call cleared while a row is selected shows that row instead of an empty panel.
            if (call.Length == 0 && Selected != null)
            {
                _showingDraft = false;
                ShowEntry(Selected);        // cleared without a selection switch: re-derive from it
            }
            else
                Detail.Show(null, call.Length == 0 ? "" : "Type a full callsign to look it up.");
            return;
        }

        // A cache hit is shown at once, without waiting for the debounce.
        if (_qrz.Cached(call) is { } record)
        {
            _draftRecord = record;
            Detail.Show(Enrich(StationInfo.From(record)), "From the local cache.");
            // A cached hit that predates coordinate storage still needs one real lookup
            if (record.Location is null && !record.Approximate)
                _debounce.Start();
            return;
        }

        _draftRecord = null;
        // With no cached record only the prefix estimate is shown. A lookup is scheduled only with
        // auto lookup on and an account set.
        Detail.Show(Enrich(Bare(call)), _settings.HasQrzAccount ? ""
            : "Distance estimated from the callsign prefix. Add a QRZ account in Logbook settings for exact details, or open QRZ.com.");
        if (_settings.AutoLookup && _settings.HasQrzAccount)
            _debounce.Start();
    }

    /// <summary>Details for a stored row: its own stored data when there is any (grid, coordinates), otherwise the
    /// local cache; otherwise just the prefix guess - which we don't store, it's cheap to say again.</summary>
    private void ShowEntry(LogEntry entry)
    {
        // Data stored on the row takes priority over the cache.
        if (entry.HasStationDetails)
        {
            Detail.Show(Enrich(StationInfo.From(entry)), "");
            return;
        }
        if (_qrz.Cached(entry.Call) is { } record)
            Detail.Show(Enrich(StationInfo.From(record)), "From the local cache.");
        else
            Detail.Show(Enrich(Bare(entry.Call)), "Distance estimated from the callsign prefix. Use Lookup QRZ to add exact details.");
    }

    private async Task LookupAsync(bool manual)
    {
        var call = TargetCall;
        if (!ValidCall(call))
            return;
        // Decided at the start, so a result is applied to the same target even if the selection
        // changes later.
        var forDraft = _showingDraft || Selected is null;
        var entry = forDraft ? null : Selected;

        _lookupCancel?.Cancel();
        // Cancels any earlier lookup. This token becomes the current one.
        var cancel = _lookupCancel = new CancellationTokenSource();

        Detail.IsBusy = true;
        Detail.Status = "Looking up " + call + " on QRZ…";
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var result = await _qrz.LookupAsync(call, useCache: true, cancel.Token);
            // Dropped if cancelled, or if the target call changed during the wait.
            if (cancel.IsCancellationRequested || TargetCall != call)
                return;                      // the user moved on while this was in flight

            if (result.Record is { } record)
            {
                if (forDraft)
                    _draftRecord = record;
                else if (entry is not null)
                    StoreOnEntry(entry, record);
                Detail.Show(Enrich(StationInfo.From(record)), result.Message);
            }
            else
                Detail.Status = result.Message;
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Only the newest lookup clears the busy flag, so an older one finishing late doesn't
            // hide a running one.
            if (ReferenceEquals(_lookupCancel, cancel))
                Detail.IsBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Keep what a lookup learned with the row, so coordinates and distance survive restarts.</summary>
    private void StoreOnEntry(LogEntry entry, QrzRecord record) => Replace(entry, WithStation(entry, record));

    private void OpenQrz()
    {
        var call = TargetCall;
        if (!ValidCall(call))
            return;
        try
        {
            // The call is escaped for the URL, so '/' becomes %2F. UseShellExecute opens it in the
            // default browser.
            Process.Start(new ProcessStartInfo("https://www.qrz.com/db/" + Uri.EscapeDataString(call))
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Detail.Status = "Couldn't open the browser: " + ex.Message;
        }
    }

    private void ShowHistory()
    {
        if (Selected is not { } entry)
            return;
        // Whole stations, the same grouping HistoryFor uses
        new QsoHistoryWindow(StationKey(entry.Call), HistoryFor) { Owner = Application.Current.MainWindow }.Show();
    }

    /// <summary>
    /// An empty call and an implausible call get different messages; a plausible call gets null.
    /// </summary>
    internal static string? SearchProblem(string call) => call.Length == 0
        ? "Type a callsign to search the logbook."
        : QrzLookupService.IsPlausibleCall(call) ? null
        : $"\"{call}\" isn't a callsign - it needs letters and a digit, e.g. G4ABC.";

    private void Search()
    {
        var call = Call.Trim();
        if (SearchProblem(call) is { } problem)
        {
            Status = problem;
            return;
        }
        // Searches the draft call as typed after trimming.
        ShowWorkedBefore(call);
    }

    /// <summary>Opens the worked-before list for a callsign.</summary>
    internal Action<string> ShowWorkedBefore { get; set; }

    private void OpenSettings()
    {
        if (new LogbookSettingsWindow(_settings) { Owner = Application.Current.MainWindow }.ShowDialog() != true)
            return;

        // Reloaded from disk after the dialog is accepted. The QRZ services see the new object
        // through their delegates.
        _settings = LogbookSettings.Load();
        Detail.SetHome(_settings.MyLocation, _settings.MyCall);
        Changed(nameof(ShowDetailColumns));
        Changed(nameof(UploadToQrz));
        SettingsSaved?.Invoke();

        // Refreshed only while the draft is shown, because the lookup target depends on it.
        if (_showingDraft)
            OnDraftCallChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Changed([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // Every property change also re-queries the commands' CanExecute.
        CommandManager.InvalidateRequerySuggested();
    }

    public ICommand EditCommand { get; private set; } = null!;

    /// <summary>
    /// Enabled for a selected row while the log is writable.
    /// </summary>
    private void InitEdit()
        => EditCommand = new RelayCommand(_ => EditSelected(), _ => _ready && Selected is not null);

    private void EditSelected()
    {
        var entry = Selected;
        if (entry is null) return;
        // The callback returns an error to show in the window, or null once the edit is saved.
        new QsoEditWindow(entry, IsContest, edit => SaveEdit(entry, edit))
        {
            Owner = Application.Current.MainWindow,
        }.ShowDialog();
    }
}
