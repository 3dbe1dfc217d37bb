/*
 * Builds the main view model: field initializers load saved settings and create the local radio
 * service, the audio bridges and the option lists, and the constructor then wires everything
 * together. The constructor first settles stores and paths, then wraps the local service in the
 * switchable session `_svc` that most controls and commands talk to. Next it creates the child
 * view models, with each one built before any later one that borrows its members. After that it
 * binds commands and loads the six memory buttons. Last, it subscribes to radio state and scope
 * events and starts the two UI refresh timers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FT710Remote.Audio;
using FT710Remote.Cat;
using FT710Remote.Cluster;
using FT710Remote.Contrib;
using FT710Remote.Cw;
using FT710Remote.Infrastructure;
using FT710Remote.Radio;
using FT710Remote.Remote;
using FT710Remote.Scope;
using FT710Remote.Wspr;

namespace FT710Remote.ViewModels
{
    /// <summary>
    /// The whole UI: radio controls plus the RX-audio bridge. Raises
    /// PropertyChanged manually so it works on every .NET we target.
    /// </summary>
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The concrete radio link. The CAT sharing servers, station remote, SWR sweep, tune
        /// carrier, WSPR, keyboard CW, paddle, amplifier and tuner views bind to it directly, while
        /// the controls and most commands go through the wrapping session `_svc`.
        /// </summary>
        private readonly RadioService _localSvc = new RadioService();
        /// <summary>The relay pairings this computer remembers.</summary>
        private readonly RelayRemoteSettings _relaySettings = RelayRemoteSettings.Load();
        /// <summary>
        /// Loaded once at construction; the constructor copies its Baud into `_selectedBaud` as the
        /// starting serial speed.
        /// </summary>
        private readonly CatConnectionSettings _catPreferences = CatConnectionSettings.Load();    // CAT link preferences
        /// <summary>
        /// The constructor reads Enabled and starts CAT sharing right away when it is set.
        /// </summary>
        private readonly CatShareSettings _catShareSettings = CatShareSettings.Load();
        /// <summary>Latest complete CAT exchanges (question ~~~answer) for the diagnostics box.</summary>
        public CatTrafficBuffer CatTraffic { get; } = new CatTrafficBuffer(500);
        /// <summary>
        /// Fed from two sources: every completed CAT exchange on the local service and every rigctl
        /// trace line, so both kinds of traffic land on one timeline.
        /// </summary>
        private readonly CatShareTimingRecorder _catShareTiming = new CatShareTimingRecorder();
        private readonly CwKeyingPortPreferences _cwKeyingPortPreferences = CwKeyingPortPreferences.Load();
        private readonly MicrophoneLevelMonitor _microphoneMonitor = new MicrophoneLevelMonitor();
        private readonly MicrophoneLevelMonitor _radioRxMonitor = new MicrophoneLevelMonitor();
        // the constructor can replace this with a dispatcher passed in by the caller
        private readonly System.Windows.Threading.Dispatcher _uiDispatcher =
            (System.Windows.Threading.Dispatcher?)System.Windows.Application.Current?.Dispatcher;
        private readonly object _radioTransitionGate = new();
        /// <summary>
        /// Band transitions and mode refreshes get separate workers, so a queued band change and a
        /// queued mode refresh do not share one pending slot. A failure in either is only logged
        /// with its own prefix and is not rethrown into the UI.
        /// </summary>
        private readonly LatestPendingTransitionWorker _bandTransitions = new(ex =>
            CatConnectionProbe.Log($"Radio transition failed: {ex.Message}"));
        private readonly LatestPendingTransitionWorker _modeRefreshes = new(ex =>
            CatConnectionProbe.Log($"Mode refresh failed: {ex.Message}"));
        /// <summary>
        /// Ticks every 60 ms, about 16 times a second, to re-raise the meter properties. A
        /// DispatcherTimer runs its Tick on the dispatcher thread it was created on.
        /// </summary>
        private readonly DispatcherTimer _microphoneMeterTimer = new() { Interval = TimeSpan.FromMilliseconds(60) };
        /// <summary>
        /// Once a second it re-raises the pairing code and pairing status, so the UI re-reads them
        /// even when nothing else reports a change.
        /// </summary>
        private readonly DispatcherTimer _directPairingTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Starts with no device and the Unavailable kind. The voice keyer reads this field through
        /// a lambda, so it sees any later replacement without being rebuilt.
        /// </summary>
        private PcMicrophoneResolution _pcMicrophoneResolution =
            new(null, PcMicrophoneResolutionKind.Unavailable, "No PC microphone is available.");

        /// <summary>COM/serial ports offered in the dropdown (refreshed with the adapters).</summary>
        public ObservableCollection<ComPortInfo> Ports { get; } = new();
        /// <summary>COM ports offered for the CW key line — like <see cref="Ports"/>, filtered
        /// to those free right now, but with no "CAT control" label (key-line ports have no CAT).</summary>
        public ObservableCollection<ComPortInfo> CwKeyingPorts { get; } = new();
        public ObservableCollection<AudioEndpointInfo> Microphones { get; } = new();
        public ObservableCollection<AudioEndpointInfo> Speakers { get; } = new();
        /// <summary>FT-710 playback devices: the mod route drives one for TX.</summary>
        public ObservableCollection<AudioEndpointInfo> RadioAudioInputs { get; } = new();
        /// <summary>FT-710 capture devices: the RX-chain test reads one.</summary>
        public ObservableCollection<AudioEndpointInfo> RadioAudioOutputs { get; } = new();
        /// <summary>User microphones for WSPR TX. This list deliberately excludes the radio's Line
        /// Out endpoint so a normal/stale selection cannot route WSPR tones into USB AUDIO.</summary>
        public ObservableCollection<AudioEndpointInfo> UserMicrophones { get; } = new();
        /// <summary>Speakers the listening feed can be sent to; empty = follow the main PC speaker.</summary>
        public ObservableCollection<AudioEndpointInfo> ListeningDevices { get; } = new();

        private string _autoSetupStatus =
            "The FT-710 USB audio is detected and set up automatically.";
        /// <summary>
        /// "choose" is also the step RemoteSetupGoCommand falls back to when its parameter is not a
        /// string.
        /// </summary>
        private string _remoteSetupStep = "choose";

        /// <summary>Computers already paired on this network, that reconnect by themselves.</summary>
        public ObservableCollection<DirectPairedClient> RememberedComputers { get; } = new();

        /// <summary>The six memory buttons, filled from the memory store at start-up.</summary>
        public ObservableCollection<MemorySlotViewModel> Memories { get; } = new(
            Enumerable.Range(1, 6).Select(n => new MemorySlotViewModel(n)));

        /// <summary>
        /// The six app memories are read from this store near the end of the constructor.
        /// </summary>
        private MemoryStore _memoryStore = new();
        /// <summary>
        /// Set to false when the memory file fails to load. The save and clear commands test it, so
        /// after a bad load they stay disabled and the file on disk is not rewritten.
        /// </summary>
        private bool _memoryStoreReady = true;
        /// <summary>
        /// Shared with the station, the relay station, and the relay host: the host-side
        /// timezone command must produce the same clock as the main view, and a station that
        /// hosts without my locale adopting my clock would defeat the setting.
        /// </summary>
        public StationClock Clock { get; } = new();
        internal bool PersistMemoryButtons { get; set; } = true;

        internal bool PersistTabPanel { get; set; } = true;
        // Each shell writes its own style into the shared store on close; with this
        // set, a desktop window can no longer drift the phone's style across restarts.
        internal bool PersistLayoutStyle { get; set; } = true;

        // ─── PC‑to‑PC sharing (direct network session) ───
        private string _remoteCodeInput = "";
        private string _directPairingCodeInput = "";
        private string _remoteClientStatus = "";
        public ObservableCollection<DirectRemoteDiscoveredHost> DiscoveredDirectHosts { get; } = new();
        private string _directScanStatus = "";
        private string _firewallActionMessage = "";
        /// <summary>
        /// Filled from the station store in the constructor. Its CollectionChanged raises
        /// HasSavedStations, so anything bound to that flag updates when stations are added or
        /// removed.
        /// </summary>
        public ObservableCollection<DirectSavedStation> SavedDirectStations { get; } = new();
        public ObservableCollection<DirectPairedClient> DirectPairedClients { get; } = new();
        /// <summary>
        /// Loaded from the default path here. When the constructor gets an explicit operatingPath,
        /// it reloads from that path and replaces this value.
        /// </summary>
        private OperatingPreferences _operating = LoadOperating();

        // ─── controls (tune / bands / steps / memory) ───
        // Where operating.json lives; instance so tests can use a fake.
        private readonly string _operatingPath = OperatingPath;

        /// <summary>
        /// Forty entries numbered 1 to 40, built once and never changed.
        /// </summary>
        private readonly IReadOnlyList<CbChannelItem> _cbChannels =
            Enumerable.Range(1, 40).Select(n => new CbChannelItem(n)).ToList();

        // ─── band selector / step sizes / synced controls ───
        private string _selectedBand = "20";
        /// <summary>
        /// StepUp and StepDown move the frequency by StepHz; 1000 gives 1 kHz steps until changed.
        /// </summary>
        private long _stepHz = 1000;
        // receive-width power lattice (NIL,1..11); -1 = unknown (not read yet).
        private int _receiveWidthIndex = -1;
        // last nonzero supported 9- and 11-step widths, so entering width-zero CW restores them
        private int _lastKnownSsbWidthHz = 2700;
        private int _lastKnownDataWidthHz = 3000;
        // CW sideband 50/100/200/300/500/1500 Hz (0-5); -1 = unknown (CW mode only).
        private int _lastCwFilterIdx = -1;

        // ─── meters ───
        private string _currentMode = "USB";
        private string _filter = "2.7";
        /// <summary>
        /// The RX audio bridge. Its AudioCaptured event feeds both the RX recorder and the CW
        /// contribution view, and its Note method collects log lines from the TX bridge and the
        /// voice keyer.
        /// </summary>
        private readonly AudioBridge _audio = new();
        /// <summary>
        /// One TX bridge is shared by WSPR and the voice keyer.
        /// </summary>
        private readonly TxAudioBridge _txAudio = new();

        // ─── External Shaping (headline voice feature) ───
        // Off / Broadcast / Radio-only.
        public IReadOnlyList<string> EssbPresetOptions { get; } =
            new[] { "Off", "Broadcast (PC DSP)", "Radio-only 4K" };
        private string _essbStatus = "";
        /// <summary>
        /// Volatile so a write from one thread is seen by reads on another without a lock. It
        /// starts true only in dev builds.
        /// </summary>
        private volatile bool _essbStartupBroadcastPending = BuildFlavor.IsDev;
        public string TxVoiceChainStatus { get; private set; } = "";
        private string _fmProfileStatus = "FM profile applies automatically in FM / FM-N.";
        /// <summary>
        /// The constructor overwrites this default with the normalized profile saved in the audio
        /// preferences.
        /// </summary>
        private string _selectedSsbProfile = "DX";
        private string _ssbVoiceProfileStatus = "";

        // TX band-pass index; -1 = unknown.
        private int _txBpfIndex = -1;
        // AMC release (FAST/MID/SLOW).
        public IReadOnlyList<string> AmcReleaseOptions { get; } = new[] { "FAST", "MID", "SLOW" };
        public IReadOnlyList<string> RfSqlVrOptions { get; } = new[] { "RF", "SQL", "SQL (FM)" };
        // AGC code: -1 = unknown.
        private int _agc = -1;

        private string _activeTab = "display";

        // ─── user experience / new feature controls ───
        public string[] CwMemoryTypes { get; } = { "Text memories", "Message memories" };
        /// <summary>
        /// Fifty-seven values starting at 4, so 4 to 60 WPM, the same range CwSpeedStepCommand
        /// clamps to.
        /// </summary>
        public int[] CwSpeedOptions { get; } = Enumerable.Range(4, 57).ToArray();
        /// <summary>
        /// Seventy-six values of 300 + 10·i, so 300 Hz up to 1050 Hz (i = 75) in 10 Hz steps.
        /// </summary>
        public int[] CwPitchOptions { get; } =
            Enumerable.Range(0, 76).Select(i => 300 + (i * 10)).ToArray();
        /// <summary>
        /// Codes 0 to 33 each mapped through CwDelayFromCode, so an entry's position in the list
        /// equals its delay code.
        /// </summary>
        public int[] CwDelayOptions { get; } =
            Enumerable.Range(0, 34).Select(RadioService.CwDelayFromCode).ToArray();
        /// <summary>
        /// Each key is the keyer type code (0 to 5) and each value the label shown for it.
        /// </summary>
        public IReadOnlyList<KeyValuePair<int, string>> CwKeyerTypes { get; } = new[]
        {
            new KeyValuePair<int, string>(0, "Straight (OFF)"),
            new KeyValuePair<int, string>(1, "Bug"),
            new KeyValuePair<int, string>(2, "Iambic A (ELEKEY-A)"),
            new KeyValuePair<int, string>(3, "Iambic B (ELEKEY-B)"),
            new KeyValuePair<int, string>(4, "ELEKEY-Y"),
            new KeyValuePair<int, string>(5, "ACS"),
        };
        /// <summary>
        /// Five rows for slots 1 to 5.
        /// </summary>
        public IReadOnlyList<CwMemoryRowViewModel> CwMemoryRows { get; } =
            Enumerable.Range(1, 5).Select(slot => new CwMemoryRowViewModel(slot)).ToArray();
        private bool _showAudioDisplays = FT710Remote.Scope.AudioDisplayVisibilitySetting.Load();

        // Scope option lists
        public System.Collections.Generic.List<string> VoxDelayOptions { get; } = BuildVoxDelays();
        public IReadOnlyList<string> VoxSelectOptions { get; } = new[] { "MIC", "USB", "REAR" };
        public List<string> SpanOptions { get; } = new()
            { "1 kHz", "2 kHz", "5 kHz", "10 kHz", "20 kHz", "50 kHz", "100 kHz", "200 kHz", "500 kHz", "1 MHz" };
        public List<string> SpeedOptions { get; } = new() { "SLOW-1", "SLOW-2", "FAST-1", "FAST-2", "FAST-3" };
        public List<string> ColorOptions { get; } = new() { "Color 1", "Color 2", "Color 3", "Color 4", "Color 5", "Color 6", "Color 7", "Color 8", "Color 9", "Color 10", "Color 11" };
        public List<string> ModeOptions { get; } = new() { "CENTER", "CURSOR", "FIX" };
        public List<string> PeakOptions { get; } = new() { "OFF", "1", "2", "3", "4" };

        /// <summary>
        /// Index into SpanOptions; 7 selects "200 kHz".
        /// </summary>
        private int _spanIdx = 7;
        private int _levelIdx = 60;

        internal bool PersistScopeTuning { get; set; } = true;
        private long _centreTrackedHz = -1;     // turns a click on the scope into a jump + re-centre
        private int _centreTrackedSpan = -1;
        // A dragged marker already carries the frequency the user wants. Do not
        // let centre/span snapshots made while that drag is in flight pull the
        // marker backwards (and likewise after its echo disagrees).
        private DateTime _bandpassDragUntil = DateTime.MinValue;
        private readonly object _centreGate = new();            // read and written from the radio runtime threads as well
        private long _edgeTrackedHz = -1;       // last point we followed outward (hysteresis)
        private readonly object _scopeDiagnosticGate = new();
        private DateTimeOffset _scopeRateWindowStarted = DateTimeOffset.UtcNow;
        private readonly object _scopeDispatchGate = new();

        // last full state snapshot, for smart re-animation
        private RadioState _state = new();
        // ─── live QSO logging: mirror everything you log to a free,
        // third-party logger that already holds your whole awards history ───
        private ExternalLoggerSettings _externalLogger = ExternalLoggerSettings.Load(ExternalLoggerSettings.DefaultPath);
        private string _log4omSentCall = "";

        // Pure PC-side CW memories (not the radio's own CW Memory slots) — see
        // PcCwMemorySettings.
        private PcCwMemorySettings _pcCwMemories = PcCwMemorySettings.Load(PcCwMemorySettings.DefaultPath);
        private string _workingCall = "";
        private string _workingCallHistory = "";
        /// <summary>
        /// Starts empty; the private setter means only this class replaces the list.
        /// </summary>
        public IReadOnlyList<PcCwMemoryRowViewModel> PcCwMemoryRows { get; private set; } =
            Array.Empty<PcCwMemoryRowViewModel>();

        internal bool PersistCwMemorySource { get; set; } = true;

        // ─── FT-710 memory channels (radio-stored, separate from the app's six Memories above) ───

        public ObservableCollection<MemorySlotViewModel> MemoryButtons { get; } = new();
        public ObservableCollection<MemorySlotViewModel> RadioMemories { get; } = new();
        public ObservableCollection<MemorySlotViewModel> RadioMemoryList { get; } = new();
        internal bool PersistMemorySource { get; set; } = true;
        private string _radioMemoryFilter = "";
        private string _radioMemoryStatus = "";

        /// <summary>
        /// Every argument after the first two is optional; a null one falls back to a default
        /// store, path or dispatcher. directSettings and directStationStore are used directly, so
        /// they must be supplied.
        /// </summary>
        internal MainViewModel(DirectRemoteSettings directSettings, DirectSavedStationStore directStationStore,
            AudioDevicePreferences audioPreferences = null, System.Windows.Threading.Dispatcher uiDispatcher = null,
            string operatingPath = null, string cwDecodeFolder = null, string bandStackPath = null, string cwViewPath = null)
        {
            // The band stack store is built from its path first, because the band stack is loaded
            // from it three lines below.
            _bandStackStore = new BandStackStore(bandStackPath);
            _cwViewPath = cwViewPath;
            _cwView = CwViewSettings.Load(cwViewPath);
            _bandStack = _bandStackStore.Load();
            // A null argument keeps the field's value, taken from Application.Current, which is
            // itself null when no WPF application is running.
            _uiDispatcher = uiDispatcher ?? _uiDispatcher;
            // An explicit operating path replaces both the path and the preferences loaded by the
            // field initializer.
            if (operatingPath != null)
            {
                _operatingPath = operatingPath;
                _operating = LoadOperating(operatingPath);
            }
            // Must be set before settingsFolder is derived from its PathName and before the USB
            // route lambdas read its gains.
            _audioPreferences = audioPreferences ?? AudioDevicePreferences.Load(null);
            _directSettings = directSettings;
            _directStationStore = directStationStore;
            // The host is created from the same settings whose Enabled flag seeds
            // `_directHostingEnabled` a few lines below.
            _directHost = new DirectRemoteHost(_directSettings, null, null);
            // The store must be loaded before its Stations are copied into the bound collection.
            _directStationStore.Load();
            foreach (DirectSavedStation station in _directStationStore.Stations)
                SavedDirectStations.Add(station);
            // Picks the first saved station, or null when there are none.
            SelectedDirectStation = SavedDirectStations.FirstOrDefault();
            _directHostingEnabled = _directSettings.Enabled;
            _selectedBaud = _catPreferences.Baud;

            // All three sharing endpoints wrap `_localSvc`, not `_svc`, so they answer from the
            // local radio connection.
            _catTcpServer = new CatTcpServer(_localSvc);
            _catSerialShare = new CatSerialShare(_localSvc);
            _rigctlServer = new RigctlTcpServer(_localSvc);
            // Each completed CAT exchange goes to both the diagnostics buffer and the timing
            // recorder, and rigctl traces are split the same way.
            _localSvc.CatTransactionCompleted += CatTraffic.Record;
            _localSvc.CatTransactionCompleted += _catShareTiming.RecordCat;
            _rigctlServer.Trace += CatTraffic.RecordRigctl;
            _rigctlServer.Trace += _catShareTiming.RecordRigctl;
            // One handler serves the status changes of all three sharing endpoints.
            _catTcpServer.StatusChanged += CatShareStatusChanged;
            _catSerialShare.StatusChanged += CatShareStatusChanged;
            _rigctlServer.StatusChanged += CatShareStatusChanged;
            // Each time the local service identifies the radio, KnownRadioPorts.Remember receives
            // the identification.
            _localSvc.RadioIdentified += KnownRadioPorts.Remember;

            // Created after the local service's events are wired and before every object below
            // that takes `_svc`.
            _svc = new SwitchableRadioSession(_localSvc);
            // Falls back to the application's base folder when the preferences path has no
            // directory part. The mod-source, FM-profile and ESSB originals files are all written
            // next to it.
            string settingsFolder = Path.GetDirectoryName(_audioPreferences.PathName) ?? AppContext.BaseDirectory;
            _modSourceSession = new ModSourceSession(_svc, message => CatConnectionProbe.Log(message),
                Path.Combine(settingsFolder, "mod-source-originals.json"));
            // A static slot that exposes this session under the name ForCrashRestore.
            ModSourceSession.ForCrashRestore = _modSourceSession;
            // The gain and FM-profile values are passed as lambdas, so the route reads the current
            // preference each time instead of a copy taken here.
            _usbRoute = new UsbModulationRoute(_svc, _modSourceSession,
                () => _audioPreferences.UsbModGain,
                () => _audioPreferences.FmUsbModGain,
                () => FmAudioProfileEnabled,
                message => CatConnectionProbe.Log(message));
            _fmMicProfile = new FmMicProfileSession(_svc, Path.Combine(settingsFolder, "fm-profile-originals.json"),
                message => CatConnectionProbe.Log(message), null);
            _essbProfile = new EssbProfileSession(_svc, Path.Combine(settingsFolder, "essb-originals.json"),
                message => CatConnectionProbe.Log(message), null);

            // Saved voice parameters are applied first. A dev build then overrides them with
            // profile 2, whatever was saved.
            TxVoiceParams savedVoiceParams = _audioPreferences.TxVoiceParams;
            if (savedVoiceParams != null)
                TxVoiceChainSettings.Shared.Params = savedVoiceParams;
            if (BuildFlavor.IsDev)
                TxVoiceChainSettings.Shared.Params = TxVoiceProfile(2);
            _txAudio.DeferOutputUntilTx = _audioPreferences.UsbAudioCompatibilityMode;
            // TX bridge messages are logged through the RX bridge's Note, so both sides share one
            // log.
            _txAudio.Log = message => _audio.Note(message);

            // These services check RemoteOperatorPaired through a lambda, so each check sees the
            // current pairing state. For WSPR, the device id prefers the resolved radio input and
            // falls back to the configured one.
            _stationRemote = new StationRemoteService(_localSvc, _audio, null);
            SwrSweep = new SwrSweepViewModel(_localSvc, () => RemoteOperatorPaired);
            Tune = new TuneCarrierViewModel(_localSvc, () => RemoteOperatorPaired, null);
            this.Wspr = new WsprViewModel(_localSvc, _txAudio, () => RemoteOperatorPaired,
                () => (_audio.ResolvedRadioInputDeviceId ?? _audio.RadioInputDeviceId, _audio.RadioHardwareContainerId));
            // The remembered relay settings are attached before the Changed handler and the first
            // refresh, so the list starts out filled.
            _stationRemote.Remembered = _relaySettings;
            _stationRemote.Changed += RemoteAccessChanged;
            RefreshRememberedComputers();
            // The list is refreshed only when Revoke reports that it removed the client; an
            // unknown id leaves it as it is.
            ForgetRememberedComputerCommand = new RelayCommand(p =>
            {
                if (p is DirectPairedClient client && _relaySettings.Revoke(client.ClientId))
                    RefreshRememberedComputers();
            }, null);
            // Both profile commands are enabled only while SsbVoiceProfileEnabled is true.
            ApplyRagchewProfileCommand = new RelayCommand(_ => QueueSsbVoiceProfile(SsbVoiceProfile.Ragchew),
                _ => SsbVoiceProfileEnabled);
            ApplyDxProfileCommand = new RelayCommand(_ => QueueSsbVoiceProfile(SsbVoiceProfile.Dx),
                _ => SsbVoiceProfileEnabled);
            _selectedSsbProfile = NormalizeSsbProfile(_audioPreferences.LastSsbVoiceProfile);

            // The voice keyer must exist before the RX recorder, which takes its TransmitFile and
            // CanTransmitFile.
            VoiceKeyer = new VoiceKeyerViewModel(_svc, _txAudio, () => _pcMicrophoneResolution,
                () => SelectedSpeaker?.Id, null);
            VoiceKeyer.Log = message => _audio.Note(message);
            KeyboardCw = new CwKeyboardViewModel(_localSvc, () => SelectedSpeaker?.Id,
                CwSidetoneSettings.DefaultPath, CwKeyboardTextSettings.DefaultPath, _cwKeyingPortPreferences);
            // The sidetone player, pitch and sidetone settings are read live through lambdas. The
            // sidetone on/off and volume come from the keyboard CW view, so it must already exist.
            Paddle = new PaddleViewModel(_localSvc, PaddleMayKey,
                new CwSidetonePlayer(() => SelectedSpeaker?.Id),
                () => CwPitchHz,
                () => (KeyboardCw.SidetoneEnabled, KeyboardCw.SidetoneVolume),
                PaddleSettings.DefaultPath);
            Amplifier = new AmplifierOutputViewModel(_localSvc, AmplifierOutputSettings.AmplifierPath);
            Tuner = new AmplifierOutputViewModel(_localSvc, AmplifierOutputSettings.TunerPath);
            // The decoder reads the remote media's RX visual while a remote session is active and
            // the local bridge's visual otherwise. The frequency reads 0 when not connected. A
            // settings path is passed only when a decode folder was given.
            CwDecoder = new CwDecoderViewModel(
                () => _remoteMedia is { } media ? media.RxVisual : _audio.Visual,
                () => CwPitchHz,
                () => _state.CwSpeedWpm,
                () => IsTx,
                cwDecodeFolder,
                true,
                () => IsConnected ? ActiveVfoHz.GetValueOrDefault() : 0L,
                cwDecodeFolder == null ? null : CwDecoderSettings.DefaultPath);
            // The recorder reports a null frequency while disconnected. It must be built before
            // the CW contribution view, which takes its Folder and AddContribution.
            RxRecorder = new RxRecordingViewModel(() => IsConnected ? ActiveVfoHz : null,
                VoiceKeyer.TransmitFile, VoiceKeyer.CanTransmitFile, null, EnsureRxCapture);
            // Captured RX audio goes to both the recorder and, below, the CW contribution view.
            _audio.AudioCaptured += RxRecorder.AcceptAudio;
            // The logbook is built before the cluster, which reads its call and worked-before
            // lookup. Logging a contact refreshes the cluster's in-log marks, and saving logbook
            // settings makes the cluster reconnect if needed.
            this.Logbook = new LogbookViewModel(
                () => (IsConnected ? ActiveVfoHz : null, IsConnected ? _state.Mode : null), null);
            this.Cluster = new DxClusterViewModel(() => this.Logbook.MyCall, this.Logbook.HasWorked, TuneToSpot);
            this.Logbook.Logged += this.Cluster.RefreshInLog;
            Usage = new UsageReporter(() => (IsConnected, IsTx, RemoteConnected || RemoteOperatorPaired));
            this.Logbook.SettingsSaved += this.Cluster.EnsureConnected;
            CwContribution = new CwContributionViewModel(CwContributionSnapshot,
                () => this.Cluster.Spots,
                () => (CwDecoder.DecoderOptions.ElementAtOrDefault(CwDecoder.DecoderIndex) ?? "", CwDecoder.Text),
                () => IsTx,
                RxRecorder.Folder,
                EnsureRxCapture,
                RxRecorder.AddContribution,
                null, null);
            _audio.AudioCaptured += CwContribution.AcceptAudio;
            // The sharing start is not awaited, so construction carries on while it runs.
            if (_catShareSettings.Enabled)
                ApplyCatShareSettingAsync();

            // Each control is bound to `_svc` under a key and a short label. AllControls holds
            // eleven of them; Monitor is created but not listed there.
            AfGain = new ControlViewModel(_svc, "af_gain", "AF");
            Sql = new ControlViewModel(_svc, "squelch", "SQL");
            TxPower = new ControlViewModel(_svc, "tx_power", "TX");
            RfGain = new ControlViewModel(_svc, "rf_gain", "RF");
            DnrLevel = new ControlViewModel(_svc, "dnr_level", "DNR");
            NoiseBlanker = new ControlViewModel(_svc, "nb_level", "NB");
            MicGain = new ControlViewModel(_svc, "mic_gain", "MIC");
            ProcLevel = new ControlViewModel(_svc, "proc_level", "PROC");
            Amc = new ControlViewModel(_svc, "amc_level", "AMC");
            Monitor = new ControlViewModel(_svc, "monitor_level", "MON");
            NotchFrequency = new ControlViewModel(_svc, "notch_frequency", "NOTCH");
            ContourFrequency = new ControlViewModel(_svc, "contour_frequency", "CONTOUR");
            AllControls = new[] { AfGain, Sql, TxPower, RfGain, DnrLevel, NoiseBlanker, MicGain, ProcLevel, Amc, NotchFrequency, ContourFrequency };
            // Indices 0 to 5: three MIC EQ bands, then three PROC EQ bands that repeat the same
            // trailing arguments in the same order.
            Eq1 = new EqBandViewModel(_svc, 0, "MIC EQ 1", 7, 0);
            Eq2 = new EqBandViewModel(_svc, 1, "MIC EQ 2", 9, 600);
            Eq3 = new EqBandViewModel(_svc, 2, "MIC EQ 3", 18, 1400);
            Eq4 = new EqBandViewModel(_svc, 3, "PROC EQ 1", 7, 0);
            Eq5 = new EqBandViewModel(_svc, 4, "PROC EQ 2", 9, 600);
            Eq6 = new EqBandViewModel(_svc, 5, "PROC EQ 3", 18, 1400);

            // Connect or disconnect is blocked while a connection change or a TX audio change is
            // still in progress.
            ConnectCommand = new RelayCommand(_ => ToggleConnect(), _ => !_connectionBusy && !_txAudioBusy);
            BandCommand = new RelayCommand(ApplyBandPreset, null);
            CwBandCommand = new RelayCommand(ApplyCwBandPreset, null);
            // The parameter is a width in Hz as text; non-numeric input is ignored. For example,
            // "500" sets the filter index that CwIndexForHz returns for 500.
            CwWidthPresetCommand = new RelayCommand(p =>
            {
                if (int.TryParse(p as string, out int hz))
                    CwFilterIndex = CatCommands.CwIndexForHz(hz);
            }, _ => CwControlsEditable);
            // The step is added and the result clamped to 4–60. For example, 58 with "5" gives 63,
            // which is clamped to 60.
            CwSpeedStepCommand = new RelayCommand(p =>
            {
                if (int.TryParse(p as string, out int step))
                    CwSpeedWpm = Math.Clamp(CwSpeedWpm + step, 4, 60);
            }, _ => CwControlsEditable);
            CwZeroCommand = new RelayCommand(_ => _svc.CwZeroIn(),
                _ => CwControlsSupported && CwModeActive && !IsTx);
            InitCb();
            StepUpCommand = new RelayCommand(_ => StepFreq(StepHz), null);
            StepDownCommand = new RelayCommand(_ => StepFreq(-StepHz), null);
            RoundCommand = new RelayCommand(_ => RoundFreq(), null);
            // Tune is refused during TX, while a tuner change is running, while CW memory playback
            // is active, when the tuner state reads 3, or when the radio reports power off. An
            // unknown power state (null) does not block it.
            TuneCommand = new RelayCommand(_ => RunRadioAction(_svc.Tune),
                _ => IsConnected && !IsTx && !_tunerBusy && _state.Tuner.GetValueOrDefault() != 3
                     && !_svc.CwMemoryPlaybackActive && _state.Powered != false);
            // `_tunerBusy` is set before the await and cleared in finally, so a throwing SetTuner
            // still re-enables the command. Requery is forced on both sides so the button state
            // follows. Only "on" turns the tuner on; any other parameter turns it off. Turning it
            // on is blocked during TX, but turning it off is not.
            TunerCommand = new RelayCommand(async p =>
            {
                if (_tunerBusy)
                    return;
                _tunerBusy = true;
                CommandManager.InvalidateRequerySuggested();
                try
                {
                    await Task.Run(() => _svc.SetTuner(p as string == "on"));
                }
                finally
                {
                    _tunerBusy = false;
                    CommandManager.InvalidateRequerySuggested();
                }
            }, p => IsConnected && !_tunerBusy && (p as string != "on" || !IsTx));
            // Stop is allowed during TX; start, up and down are not.
            AtasStartCommand = new RelayCommand(_ => _svc.AtasStart(), _ => IsConnected && !IsTx);
            AtasStopCommand = new RelayCommand(_ => _svc.AtasStop(), _ => IsConnected);
            AtasUpCommand = new RelayCommand(_ => _svc.AtasUp(), _ => IsConnected && !IsTx);
            AtasDownCommand = new RelayCommand(_ => _svc.AtasDown(), _ => IsConnected && !IsTx);
            SwapCommand = new RelayCommand(_ => SwapVfos(), null);
            CopyVfoCommand = new RelayCommand(_ => CopyVfoAToB(), null);
            // The slot must be one of the six app memories and the store must have loaded. The
            // radio must be connected, receiving, not busy changing passband, on 30 kHz–75 MHz,
            // and in a mode with a CAT code. For example, 14 074 000 Hz in USB passes, while 20
            // 000 Hz fails the range.
            SaveMemoryCommand = new RelayCommand(SaveMemory, p =>
                p is MemorySlotViewModel slot && Memories.Contains(slot) && _memoryStoreReady
                && IsConnected && !IsTx && !_svc.ReceivePassbandBusy
                && ActiveVfoHz is long hz && hz >= 30_000 && hz <= 75_000_000
                && _state.Mode is string mode && CatCommands.ModeToCode.ContainsKey(mode));
            // Clearing needs no radio connection, only a loaded store and a slot that holds a
            // channel.
            ClearMemoryCommand = new RelayCommand(p => WriteMemory((MemorySlotViewModel)p, null), p =>
                p is MemorySlotViewModel slot && Memories.Contains(slot) && _memoryStoreReady && slot.HasChannel);
            // Recall does not check `_memoryStoreReady`; it needs a memory slot with a channel and
            // an idle, connected radio.
            RecallMemoryCommand = new RelayCommand(p => RecallMemory((MemorySlotViewModel)p), p =>
                p is MemorySlotViewModel slot && IsMemorySlot(slot) && slot.HasChannel
                && IsConnected && !IsTx && !_svc.ReceivePassbandBusy);

            // A share code can be made only while hosting is enabled and the local radio is
            // connected.
            GenerateRemoteCodeCommand = new RelayCommand(async _ => await GenerateRemoteCodeAsync(),
                _ => _remoteHostingEnabled && _localSvc.State.Connected && !_remoteBusy);
            CopyRemoteCodeCommand = new RelayCommand(_ =>
            {
                // The message box appears only when the clipboard write fails; an empty code is
                // never copied.
                if (RemoteShareCode.Length > 0 && !SafeClipboard.TrySetText(RemoteShareCode))
                    MessageBox.Show("The clipboard is in use by another program. Try again, or type the code shown.",
                        "Copy share code", MessageBoxButton.OK, MessageBoxImage.Information);
            }, _ => RemoteShareCode.Length > 0);
            // Connecting is refused while the local radio is connected, so one view model never
            // drives a local and a remote radio at once.
            ConnectRemoteCommand = new RelayCommand(async _ => await ConnectRemoteAsync(),
                _ => IsRemoteMode && !_remoteBusy && !_localSvc.State.Connected && !RemoteConnected
                     && ConnectionInputReady(UseDirectRemote, SelectedDirectStation != null, DirectPairingCodeInput, RemoteCodeInput));
            DisconnectRemoteCommand = new RelayCommand(async _ => await DisconnectRemoteAsync(),
                _ => IsRemoteMode && (RemoteConnected || _remoteBusy));
            // Only available while the direct host is listening. The changed notification makes
            // the new code show at once, without waiting for the one-second timer.
            GenerateDirectPairingCodeCommand = new RelayCommand(_ =>
            {
                _directHost.GeneratePairingCode();
                DirectRemoteChanged();
            }, _ => _directHost.IsListening);
            RevokeDirectClientCommand = new RelayCommand(p =>
            {
                if (p is DirectPairedClient client && _directHost.Revoke(client.ClientId))
                    RefreshDirectClients();
            }, null);
            ForgetDirectStationCommand = new RelayCommand(p => ForgetDirectStation(p as DirectSavedStation),
                p => p is DirectSavedStation);
            // Clearing the selection and the code puts the form in a blank state for pairing a new
            // station.
            NewDirectStationCommand = new RelayCommand(_ =>
            {
                SelectedDirectStation = null;
                DirectPairingCodeInput = "";
            }, null);
            RefreshAudioDevicesCommand = new RelayCommand(_ => RefreshAudioDevices(), null);
            TestMicrophoneCommand = new RelayCommand(_ => ToggleMicrophoneTest(),
                _ => MicrophoneOk && !_txAudioBusy && !IsTx);
            AutoSetupAudioCommand = new RelayCommand(_ => AutoSetupAudio(), _ => AudioDeviceSelectionEnabled);
            OpenAudioSetupCommand = new RelayCommand(_ => OpenAudioSetup(), null);
            CloseAudioSetupCommand = new RelayCommand(_ =>
            {
                CompleteFirstRunSetup();
                IsAudioSetupView = false;
            }, null);
            // Any old message is cleared first. The setup view opens only when the automatic fix
            // fails.
            FixAudioSetupCommand = new RelayCommand(_ =>
            {
                AudioActionMessage = null;
                if (!TryAutoFixRadioAudio(true))
                    OpenAudioSetup();
            }, null);
            OpenRemoteSetupCommand = new RelayCommand(p => OpenRemoteSetup(p as string), null);
            CloseRemoteSetupCommand = new RelayCommand(_ => IsRemoteSetupView = false, null);
            RemoteSetupGoCommand = new RelayCommand(p => NavigateRemoteSetup(p as string ?? "choose"), null);
            StartEasyRemoteCommand = new RelayCommand(async _ => await StartEasyRemoteAsync(),
                _ => !_remoteBusy && !RemoteConnected);
            StopEasyRemoteCommand = new RelayCommand(_ => RemoteHostingEnabled = false, _ => RemoteHostingEnabled);
            StartDirectHostCommand = new RelayCommand(_ => DirectHostingEnabled = true, _ => !DirectHostingEnabled);
            StopDirectHostCommand = new RelayCommand(_ => DirectHostingEnabled = false, _ => DirectHostingEnabled);
            // The trimmed code must be at least nine characters long.
            ClientConnectEasyCommand = new RelayCommand(async _ => await ConnectEasyClientAsync(),
                _ => !_remoteBusy && !_localSvc.State.Connected && !RemoteConnected && RemoteCodeInput.Trim().Length >= 9);
            ConnectSavedStationCommand = new RelayCommand(async p => await ConnectDirectClientAsync(p as DirectSavedStation),
                p => p is DirectSavedStation && !_remoteBusy && !_localSvc.State.Connected && !RemoteConnected);
            // Digits are counted anywhere in the input, so "123 456" and "123-456" both count as
            // six.
            PairDirectStationCommand = new RelayCommand(async _ => await ConnectDirectClientAsync(null),
                _ => !_remoteBusy && !_localSvc.State.Connected && !RemoteConnected
                     && !string.IsNullOrWhiteSpace(DirectHost) && DirectPairingCodeInput.Count(char.IsDigit) == 6);
            ScanDirectHostsCommand = new RelayCommand(async _ => await ScanDirectHostsAsync(), _ => !_directScanBusy);
            ConfigureFirewallCommand = new RelayCommand(async _ => await ConfigureFirewallAsync(), _ => !_firewallBusy);
            SavedDirectStations.CollectionChanged += (_, _) => OnChanged("HasSavedStations");
            TestRadioRxCommand = new RelayCommand(_ => ToggleRadioRxTest(), _ => SelectedRadioInput != null && !IsTx);

            // Indices 0–2 are CQ1–CQ3. The router picks a voice recording or a radio CW memory
            // (slot index + 1) for the current mode; any other path is only logged. CanExecute
            // below runs the same parsing and routing, so the button is enabled exactly when the
            // action would run.
            QuickCqCommand = new RelayCommand(p =>
            {
                if (!int.TryParse(p?.ToString(), out int index) || index < 0 || index > 2)
                    return;
                CqMessagePath path = CqMessageRouter.Choose(CurrentMode, CwMemoryPlaybackSupported);
                if (path == CqMessagePath.VoiceRecording)
                {
                    if (VoiceKeyer.QuickTransmitCommand.CanExecute(p))
                        VoiceKeyer.QuickTransmitCommand.Execute(p);
                    return;
                }
                if (path == CqMessagePath.CwRadioMemory)
                {
                    StartCwMemory(index + 1, "quick CQ button");
                    return;
                }
                CwDiagnostics.Log($"CQ{index + 1} rejected: {QuickCqHint}");
            }, p =>
            {
                if (!int.TryParse(p?.ToString(), out int index) || index < 0 || index > 2)
                    return false;
                CqMessagePath path = CqMessageRouter.Choose(CurrentMode, CwMemoryPlaybackSupported);
                if (path == CqMessagePath.CwRadioMemory)
                    return CanStartCwMemory(index + 1);
                return path == CqMessagePath.VoiceRecording && VoiceKeyer.QuickTransmitCommand.CanExecute(p);
            });
            // ParseCwMemorySlot must yield a slot both to enable the command and to run it.
            PlayCwMemoryCommand = new RelayCommand(p =>
            {
                if (ParseCwMemorySlot(p) is int slot)
                    StartCwMemory(slot, "CW controls");
            }, p => ParseCwMemorySlot(p) is int slot && CanStartCwMemory(slot));
            StopCwMemoryCommand = new RelayCommand(_ => StopCwMemory(),
                _ => _cwPlaybackRequested && CwMemoryPlaybackSupported);
            // Stops the keyboard sender, the paddle and memory playback together, whichever of
            // them is active.
            StopAllCwCommand = new RelayCommand(_ =>
            {
                KeyboardCw.Stop("STOPPED");
                Paddle.Stop();
                StopCwMemory();
            }, _ => KeyboardCw.IsSending || _cwPlaybackRequested || Paddle.IsKeying);
            // Radio memories are editable only when CwSpotEditable is true; PC memories are always
            // editable.
            EditCwMemoriesCommand = new RelayCommand(_ =>
            {
                if (UseRadioCwMemories)
                    EditCwMemories();
                else
                    EditPcCwMemories();
            }, _ => !UseRadioCwMemories || CwSpotEditable);
            EditPcCwMemoriesCommand = new RelayCommand(_ => EditPcCwMemories(), null);
            // Run after the commands above exist, since these set up the PC CW memories, the
            // external logger and the radio memory lists.
            InitPcCwMemories();
            InitExternalLogger();
            InitRadioMemories();
            // The menu gets `_svc` through a lambda, so it always reaches the current session
            // object.
            RadioMenu = new RadioMenuViewModel(() => _svc, () => IsConnected, () => IsTx, ApplyOnUi);
            SetCwModeCommand = new RelayCommand(_ => CurrentMode = "CW",
                _ => CwControlsSupported && !IsTx && !CwModeActive);
            BackToNormalViewCommand = new RelayCommand(_ => IsDedicatedCwView = false, null);

            // Channel i fills memory button i for i = 0 to 5. Only I/O, access and JSON errors are
            // caught; any other exception leaves the constructor.
            try
            {
                MemoryChannel[] channels = _memoryStore.Load();
                for (int i = 0; i < 6; i++)
                    Memories[i].Apply(channels[i]);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                _memoryStoreReady = false;
                MessageBox.Show("Memories could not be loaded. The existing file has been left unchanged.\n\n" + ex.Message,
                    "FT-710 Memories", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Each press moves the clarifier by ClarStepHz from the last known offset. Presses are
            // ignored while disconnected.
            ClarUpCommand = new RelayCommand(_ =>
            {
                if (IsConnected)
                    _svc.SetClarOffset(_clarOffset + ClarStepHz);
            }, null);
            ClarDownCommand = new RelayCommand(_ =>
            {
                if (IsConnected)
                    _svc.SetClarOffset(_clarOffset - ClarStepHz);
            }, null);
            ClarClearCommand = new RelayCommand(_ =>
            {
                if (IsConnected)
                    _svc.ClarClear();
            }, null);

            // Subscribed only after every child view model exists, so the first state or scope
            // event finds them all built. State and RX scope come from `_svc`; TX meters and TX
            // scope come from the local service.
            _svc.StateChanged += OnStateChanged;
            _localSvc.TxMetersChanged += OnLocalTxMetersChanged;
            _svc.ScopeFrame += OnScopeFrame;
            _localSvc.TransmitScopeFrame += OnTransmitScopeFrame;
            // Filled at start-up so the port and audio lists are ready before the first bind.
            RefreshPorts();
            RefreshAudioDevices();

            // Besides re-raising the four test meters, it refreshes the voice keyer's microphone
            // list at most every two seconds, and only on the "rec" tab while the keyer is idle.
            // Interlocked reads and writes the 64-bit tick count as one step.
            _microphoneMeterTimer.Tick += (_, _) =>
            {
                OnChanged("MicrophoneTestLevel");
                OnChanged("MicrophoneTestStatus");
                OnChanged("RadioRxTestLevel");
                OnChanged("RadioRxTestStatus");
                if (ActiveTab == "rec" && VoiceKeyer.IsIdle
                    && DateTime.UtcNow.Ticks >= Interlocked.Read(ref _nextVoiceKeyerMicRefreshTicks))
                {
                    Interlocked.Exchange(ref _nextVoiceKeyerMicRefreshTicks, DateTime.UtcNow.AddSeconds(2).Ticks);
                    RefreshVoiceKeyerMicrophoneDevices();
                }
            };
            _microphoneMeterTimer.Start();
            _directPairingTimer.Tick += (_, _) =>
            {
                OnChanged("DirectPairingCode");
                OnChanged("DirectPairingStatus");
            };
            _directPairingTimer.Start();

            // Volume is reapplied only when local audio is running or remote media is attached;
            // otherwise the new value just waits for later use.
            AfGain.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Value" && (_audioRunning || _remoteMedia != null))
                    ApplyAudioVolume();
            };
            // In software-only mode the level is rounded and saved only when it changes; for
            // example, 37.6 becomes 38, and no save happens if 38 was already stored. The drive is
            // then reapplied if TX audio or remote media is active.
            MicGain.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != "Value")
                    return;
                if (MicGain.SoftwareOnly)
                {
                    int level = (int)Math.Round(MicGain.Value);
                    if (_audioPreferences.PcMicLevel != level)
                    {
                        _audioPreferences.PcMicLevel = level;
                        _audioPreferences.Save();
                    }
                }
                if (_txAudioEnabled || _remoteMedia != null)
                    ApplyMicDrive();
            };
        }
    }
}
