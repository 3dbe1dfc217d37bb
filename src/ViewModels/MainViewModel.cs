/*
 * Holds the main console's state fields and implements serialized radio transitions, CAT Share and
 * Omni-Rig settings, audio endpoint selection, and the setup and status texts the views bind to. A
 * band change goes through QueueBandTransition, which captures the current backend, session
 * generation and a request number. The queued work then runs under _radioTransitionGate only while
 * TransitionContextCurrent still holds, and afterwards ApplyOnUi clears the staged VFO if no newer
 * request has come in. Settings setters follow one pattern: return early when nothing changed,
 * store, save, raise change notices, then restart or re-apply the affected server. The status
 * texts are recomputed on each read from detection helpers, endpoint status and server client
 * counts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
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
using FT710Remote.Cw;
using FT710Remote.Infrastructure;
using FT710Remote.OmniRig;
using FT710Remote.Radio;
using FT710Remote.Remote;
using FT710Remote.Scope;

namespace FT710Remote.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared switchable session. TransitionContextCurrent compares its Backend with the
        /// backend a transition captured, and IsLocalSession reads its SupportsLocalAudio.
        /// </summary>
        private readonly SwitchableRadioSession _svc;
        private readonly ModSourceSession _modSourceSession;
        private readonly UsbModulationRoute _usbRoute;
        private readonly FmMicProfileSession _fmMicProfile;
        private readonly EssbProfileSession _essbProfile;
        private readonly StationRemoteService _stationRemote;
        private StationRemoteService _directStationRemote; // current direct session; null unless client or hosting
        private readonly DirectRemoteSettings _directSettings;
        private readonly DirectRemoteHost _directHost;
        private readonly DirectSavedStationStore _directStationStore;
        private DirectSavedStation _rejoinStation; // saved station to reconnect to after a restart
        private RelayControlClient _remoteControl;
        private RemoteRadioSession _remoteSession;
        private RemoteMediaSession _remoteMedia;
        private readonly AudioDevicePreferences _audioPreferences;
        private readonly CatTcpServer _catTcpServer;
        private readonly CatSerialShare _catSerialShare;
        private readonly RigctlTcpServer _rigctlServer;
        private bool _refreshingAudioDevices;
        private bool _preservePcMicPreferenceOnStop;
        private long _nextVoiceKeyerMicRefreshTicks;
        /// <summary>
        /// Read with Volatile.Read when a transition is queued and again when it runs. Work queued
        /// under an older generation fails TransitionContextCurrent and is dropped.
        /// </summary>
        private int _radioSessionGeneration;
        /// <summary>
        /// Raised once per queued band transition. Only the completion whose captured number still
        /// equals it may clear _requestedOperatingVfo. Example: requests 5 and 6 are queued and 5
        /// finishes first; 5 does not equal 6, so the VFO staged by 6 stays.
        /// </summary>
        private int _bandRequestVersion;

        /// <summary>
        /// Set by QueueBandTransition to the VFO the transition will end on. It stays non-null
        /// until the latest queued transition completes.
        /// </summary>
        private char? _requestedOperatingVfo;
        private ModeReadbackContext? _lastModeReadback;

        private bool _isAudioSetupView;
        private bool _isRemoteSetupView;

        private string _audioActionMessage;
        private bool _tunerBusy;
        private MemorySlotViewModel _preferredMemory;
        private bool? _showMemoryButtons;
        private bool? _tabPanelCollapsed;
        private bool _workspaceShowsStudio;
        private volatile bool _shutdown; // no more radio I/O, no UI dispatch
        private bool? _isFlexLayout;
        private bool _tsBlackLayout;
        private bool _dx101Layout;
        private bool _shownFlexLayout;
        private string _flexLeftPanel = "tx";
        private bool _connectionBusy;

        private bool _remoteHostingEnabled;
        private bool _remoteMode;
        private bool _remoteBusy;
        private bool _directHostingEnabled;
        private bool _useDirectRemote;
        private bool _manualRemoteDisconnect;
        private CancellationTokenSource _directReconnect;
        private Task _directReconnectTask;
        private DirectRemoteDiscoveredHost _selectedDiscoveredDirectHost;
        private bool _directScanBusy;
        private FirewallStatus _firewallStatus;
        private bool _firewallBusy;
        private DirectSavedStation _selectedDirectStation;
        private bool _cbUpperBank;
        private int? _cbLastActive;

        private ComPortInfo _selectedPort;
        private int _selectedBaud;
        private ComPortInfo _selectedCwKeyingPort;
        private string _omniRigError;
        private string _catShareComError;
        private string _catShareError;
        private bool _useMock;
        private AudioEndpointInfo _selectedMicrophone;
        private AudioEndpointInfo _selectedSpeaker;
        private AudioEndpointInfo _selectedRadioInput;
        private AudioEndpointInfo _selectedRadioOutput;
        /// <summary>
        /// Fallback endpoint IDs used by RadioRxEndpointStatus and RadioTxEndpointStatus when the
        /// audio engines report no resolved device ID.
        /// </summary>
        private string _validatedRadioInputId;
        private string _validatedRadioOutputId;
        /// <summary>
        /// While true, the radio input and output setters leave the Manual flags in
        /// _audioPreferences unset, so automatic picks are not recorded as user choices.
        /// </summary>
        private bool _applyingAutoRadio;

        private readonly BandStackStore _bandStackStore;
        private readonly BandStack _bandStack;
        private BandStackEntry _stackCandidate;
        private string _stackCandidateBand;
        private DateTime _stackCandidateSince;

        private readonly string _cwViewPath;
        private readonly CwViewSettings _cwView;
        private string _tuningKey;
        private bool _applyingTuning;
        private BandTuning _lastNonCwTuning;
        private IReadOnlyList<VfoField> _vfoAFieldsTop;
        private IReadOnlyList<VfoField> _vfoBFieldsTop;
        private IReadOnlyList<VfoField> _vfoAFieldsBottom;
        private IReadOnlyList<VfoField> _vfoBFieldsBottom;
        private VfoFieldsContext? _vfoFieldsContext;
        private int? _receiveShift;
        private bool _isDedicatedCwView;
        private bool _isCwCompact;
        private double? _afBeforeFm;
        private char? _cwConsoleVfoSelection;
        private bool _cwConsoleVfoAnswered;
        private int _cwConsoleVfoVersion;
        private bool _cwRequestInFlight;
        private int _cwRequestVersion;

        private int _preampIndex;
        private int _attIndex;

        private bool _pttPreparing;
        private bool _remoteOverLatched;

        private bool _audioRunning;
        private bool _audioTransition;

        private bool _txAudioEnabled;
        private bool _txAudioRequested;
        private bool _txAudioBusy;
        private string _txRouteError;
        private bool _radioMicBusy;
        private const int DefaultRemotePcMicLevel = 50;
        private int _essbPresetIndex;
        private (bool txRouted, bool mmtxPort1, bool mmtxPort2)? _essbPreviousAudio;
        private Task<bool> _txRoutingTask;
        private volatile bool _essbAutoRestoreFailed;
        private DispatcherTimer _voiceParamsSave;
        private string _requestedSsbProfile;
        private int _ssbProfileRequestVersion;
        private string _ssbProfileAppliedMode;
        private bool _applyingTxBpfFromRadio;

        // Status strip
        private bool _statusConnected;
        private int _amcRelease;
        private int _rfSqlVr;
        private const int ClarStepHz = 10;
        private bool _ritOn;                 // RX CLAR
        private bool _xitOn;                 // TX CLAR
        private int _clarOffset;             // signed Hz
        private bool _logGlobeOpen;
        private int _cwMemoryType;
        private bool _cwPlaybackRequested;
        private bool _voxOn;
        private double _voxGain;
        private double _antiVox;
        private int _voxDelayIdx;
        private int _voxSelectIdx;

        private int _speedIdx;
        private int _colorIdx;
        private int _modeRaw;
        private int _peakIdx;
        private DateTime _lastLevelInput;

        private bool? _keepTunedCentred;
        private long? _centrePendingHz;
        private bool _centreWorker;

        private bool _scopeLive;
        private DateTimeOffset? _lastGenuineScopeFrame;
        private int _scopeRateWindowFrames;
        private double _scopeApproximateFrameRate;
        private ScopeFrameData _pendingScopeFrame; // latest acquired frame, awaiting UI projection
        private bool _scopeDispatchPending;        // a UI projection is queued or running

        private bool? _lastRxMuted;
        private int _txMeterUiPending; // single-flight coalescing: 0 idle / 1 a UI update is queued or running

        private DispatcherTimer _log4omCallDebounce;
        private bool _logWasContest;
        private bool? _useRadioCwMemories;
        public const int MemoryButtonsPerPage = 6;
        private bool? _useRadioMemories;
        private bool _memoriesTabOpened;
        private int _radioMemoryPage;
        private int _radioMemoryReadVersion;
        private bool _radioMemoryReadBusy;
        private CancellationTokenSource _radioMemoryRead;

        internal RadioService LocalRadio => _localSvc;
        internal bool IsLocalSession => _svc.SupportsLocalAudio;

        /// <summary>The rider's staged VFO while a transition has not yet latched; otherwise the radio's VFO.</summary>
        private char RequestedOperatingVfo => _requestedOperatingVfo ?? SelectedVfo;

        /// <summary>Materialize only console state/property changes. Direct radio completions stay off UI.</summary>
        private void ApplyOnUi(Action apply)
        {
            // After shutdown the action is dropped rather than run, so nothing touches the UI or
            // raises notices.
            if (_shutdown) return;
            Dispatcher dispatcher = _uiDispatcher;
            // Off the UI thread this uses the synchronous Invoke, so the caller waits until apply
            // has run. If the dispatcher has begun shutting down, apply is skipped. With no
            // dispatcher, or when already on the UI thread, apply runs inline.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                if (!dispatcher.HasShutdownStarted) dispatcher.Invoke(apply);
                return;
            }

            apply();
        }

        /// <summary>A transition may retain a dead backend while controls are disabled. New user actions must bind
        /// to the backend currently present in the shared service, the generation of this attempt, and CONNECTED.</summary>
        private bool TransitionContextCurrent(IRadioSession radio, int generation)
            => !_shutdown
                && generation == Volatile.Read(ref _radioSessionGeneration)
                && ReferenceEquals(radio, _svc.Backend)
                && radio.State.Connected;

        /// <summary>Submit serialized asynchronous hardware work and update only the ViewModel on the UI dispatcher.</summary>
        private void QueueBandTransition(Action<IRadioSession, int> apply, char finalVfo, bool coalesce = true)
        {
            // The backend, generation and request number are captured now, at submit time; the
            // work compares against these captured values later, not against live ones.
            IRadioSession radio = _svc.Backend;
            int generation = Volatile.Read(ref _radioSessionGeneration);
            int request = ++_bandRequestVersion;
            // Staged before the work is submitted, so RequestedOperatingVfo reports the target VFO
            // at once.
            _requestedOperatingVfo = finalVfo;
            Action work = () =>
            {
                try
                {
                    // The gate serializes hardware transitions. The context is rechecked inside
                    // the lock so a session change between queueing and running is seen.
                    lock (_radioTransitionGate)
                    {
                        if (!TransitionContextCurrent(radio, generation)) return;
                        apply(radio, generation);
                    }
                }
                finally
                {
                    // This runs in finally, so the staged VFO is cleared even when apply throws or
                    // the context check returns early.
                    ApplyOnUi(() =>
                    {
                        if (request == _bandRequestVersion) _requestedOperatingVfo = null;
                    });
                }
            };
            // The coalesce flag chooses between Submit and SubmitOrdered on the same transition
            // queue.
            if (coalesce) _bandTransitions.Submit(work); else _bandTransitions.SubmitOrdered(work);
        }

        /// <summary>
        /// Returns false without sending when the context is stale. The remoteAnswered callback is
        /// used only with a RemoteRadioSession; for any other backend plain SetMode runs and the
        /// callback is never called.
        /// </summary>
        private bool SetTransitionMode(IRadioSession radio, int generation, string mode, Action<bool> remoteAnswered = null)
        {
            if (!TransitionContextCurrent(radio, generation)) return false;
            if (remoteAnswered != null && radio is RemoteRadioSession remote) remote.SetMode(mode, remoteAnswered);
            else radio.SetMode(mode);
            // Mode and active VFO are read from the backend state just after SetMode and handed to
            // a queued mode refresh.
            QueueModeRefresh(radio, generation, radio.State.Mode, radio.State.ActiveVfo);
            return true;
        }

        internal async Task WaitForRadioTransitionsAsync()
        {
            // Band transitions are awaited first because they can queue mode refreshes through
            // SetTransitionMode. Awaiting in the other order could return while a refresh is still
            // pending.
            await _bandTransitions.WaitForIdleAsync();
            await _modeRefreshes.WaitForIdleAsync();
        }

        public ComPortInfo SelectedPort
        {
            get { return _selectedPort; }
            set
            {
                // An unchanged port returns early, which avoids a redundant save.
                // CanSwitchRadioPower is also notified because it depends on the selected port.
                if (_selectedPort == value) return;
                _selectedPort = value;
                OnChanged("SelectedPort"); OnChanged("CanSwitchRadioPower");
                SaveCatPreferences();
            }
        }
        public IReadOnlyList<int> CatBaudRates { get { return CatConnectionProbe.SupportedBaudRates; } }
        public int SelectedBaud
        {
            get { return _selectedBaud; }
            set { if (_selectedBaud == value) return; _selectedBaud = value; OnChanged("SelectedBaud"); SaveCatPreferences(); }
        }
        public ComPortInfo SelectedCwKeyingPort
        {
            get { return _selectedCwKeyingPort; }
            set
            {
                // Equality is checked first. The device-name test then decides whether the keying
                // port must be reconfigured: two different objects naming the same device,
                // ignoring case, do not reconfigure.
                if (Equals(_selectedCwKeyingPort, value)) return;
                var wasSpecific = !string.Equals(_selectedCwKeyingPort?.Device, value?.Device, StringComparison.OrdinalIgnoreCase);
                _selectedCwKeyingPort = value;
                OnChanged("SelectedCwKeyingPort");
                // The NoCwKeyingPort entry is saved as the text NONE; a null value saves null.
                _cwKeyingPortPreferences.Port = ReferenceEquals(value, ComPortInfo.NoCwKeyingPort) ? "NONE" : value?.Device;
                _cwKeyingPortPreferences.Save();
                // A device change while connected locally stops any keyboard CW in progress before
                // reconfiguring the port. Otherwise KeyboardCw only re-reads the radio state.
                if (wasSpecific && IsConnected && !IsRemoteMode)
                {
                    if (KeyboardCw.IsSending) KeyboardCw.Stop("CW KEYING PORT CHANGED");
                    _localSvc.ConfigureComputerCwKeyingPort(value?.Device);
                }
                else KeyboardCw.ObserveRadioState();
                OnChanged("CwKeyingPortStatus");
            }
        }
        public string CwKeyingPortStatus => _localSvc.ComputerCwKeyingStatus;
        public bool CatShareEnabled
        {
            get { return _catShareSettings.Enabled; }
            set
            {
                if (_catShareSettings.Enabled == value) return;
                _catShareSettings.Enabled = value;
                _catShareSettings.Save();
                OnChanged("CatShareEnabled"); OnChanged("OmniRigStatus");
                ApplyCatShareSettingAsync();
            }
        }
        public int CatSharePort
        {
            get { return _catShareSettings.TcpPort; }
            set
            {
                // The port must be between 1024 and 65535 and differ from the raw port. Example:
                // 80 or the current raw port is ignored silently, with no save and no change
                // notice.
                if (value < 1024 || value > 65535 || value == _catShareSettings.RawTcpPort || _catShareSettings.TcpPort == value) return;
                _catShareSettings.TcpPort = value;
                _catShareSettings.Save();
                OnChanged("CatSharePort");
                // A running server keeps its old port — close and open so the shown port is the real one
                if (_catShareSettings.Enabled) RestartCatShareAsync();
            }
        }
        public int CatShareRawPort
        {
            get { return _catShareSettings.RawTcpPort; }
            set
            {
                // Mirrors the CatSharePort checks, so the two TCP ports can never be set equal.
                if (value < 1024 || value > 65535 || value == _catShareSettings.TcpPort || _catShareSettings.RawTcpPort == value) return;
                _catShareSettings.RawTcpPort = value;
                _catShareSettings.Save();
                OnChanged("CatShareRawPort");
                if (_catShareSettings.Enabled) RestartCatShareAsync();
            }
        }

        // Comma-separated for the text box: "COM3, COM6"
        public string CatShareComPorts
        {
            get { return string.Join(", ", _catShareSettings.ComPorts); }
            set
            {
                // ParseComPorts returning null rejects the input. The change notice is still
                // raised so the text box shows the stored list again.
                var ports = CatShareSettings.ParseComPorts(value);
                // The lists are compared ignoring case, so "com3, COM6" against a stored COM3,
                // COM6 saves nothing and triggers no restart.
                if (ports == null || ports.SequenceEqual(_catShareSettings.ComPorts, StringComparer.OrdinalIgnoreCase)) { OnChanged("CatShareComPorts"); return; }
                _catShareSettings.ComPorts = ports;
                _catShareSettings.Save();
                OnChanged("CatShareComPorts");
                if (_catShareSettings.Enabled) RestartCatShareAsync();
            }
        }

        // Switching the toggle on registers the Omni-Rig service; switching it off unregisters it.
        public bool OmniRigEnabled
        {
            // Reads the registration state on every get; there is no cached field.
            get { return OmniRigRegistration.IsRegistered(); }
            set
            {
                // Clearing first lets a successful change remove earlier failure text from
                // OmniRigStatus.
                _omniRigError = null;
                try
                {
                    if (value)
                    {
                        // Enabling goes through the CatShareEnabled property so its save and
                        // ApplyCatShareSettingAsync run. Disabling Omni-Rig leaves CAT Share as it
                        // is.
                        if (!CatShareEnabled) CatShareEnabled = true;   // Omni-Rig programs need the relay too
                        OmniRigRegistration.Register(null);
                    }
                    else
                    {
                        OmniRigRegistration.Unregister();
                    }
                }
                catch (Exception ex)
                {
                    // The failure is reported through OmniRigStatus. Both notices below still
                    // fire, so the toggle re-reads the actual registration.
                    _omniRigError = "Could not change the Omni-Rig setting: " + ex.Message;
                }
                OnChanged("OmniRigEnabled"); OnChanged("OmniRigStatus");
            }
        }

        public string OmniRigStatus
        {
            get
            {
                // Checks run in order: stored error, not registered, real Omni-Rig running, CAT
                // Share off, then the ready message.
                if (_omniRigError != null) return _omniRigError;
                if (!OmniRigRegistration.IsRegistered())
                    return "Off · programs that use Omni-Rig use the real Omni-Rig, if it is installed.";
                if (OmniRigRegistration.RealOmniRigRunning())
                    return "On, but the real Omni-Rig (OmniRig.exe) is running: close it (Task Manager if needed), then restart your logging program.";
                if (!CatShareEnabled)
                    return "On, but CAT Share is off: switch CAT Share on so Omni-Rig programs can reach the radio.";
                return "On · programs that use Omni-Rig (5MContest, LogHX3, UR5EQF_Log...) control the FT-710 through 710 Console. In the program, choose Rig 1.";
            }
        }

        public string CatShareStatus
        {
            get
            {
                // Whether CAT Share counts as running is decided by the rigctl server alone. The
                // client figure adds the rigctl and raw TCP client counts.
                if (!_rigctlServer.IsListening) return _catShareError ?? "Stopped";
                return $"Listening · {_rigctlServer.ConnectedClients + _catTcpServer.ConnectedClients} client(s)" + CatShareComStatus;
            }
        }

        private string CatShareComStatus
        {
            get
            {
                // No configured COM ports leaves no COM text in the status.
                if (_catShareSettings.ComPorts.Count == 0) return "";
                var open = _catSerialShare.OpenPorts;
                string openText = open.Count > 0 ? " · " + string.Join(", ", open) + " open" : "";
                return openText + (_catShareComError != null ? " · " + _catShareComError : "");
            }
        }

        // A failed start shows the failure — the toggle was switched off, and the text must say why
        internal static string CatShareStartFailureMessage(int port, Exception ex)
        {
            // Only AccessDenied or AddressAlreadyInUse socket errors get the in-use wording. Any
            // other exception gets the generic wording with its message.
            bool inUse = ex is System.Net.Sockets.SocketException socket
                && socket.SocketErrorCode is System.Net.Sockets.SocketError.AccessDenied
                    or System.Net.Sockets.SocketError.AddressAlreadyInUse;
            return inUse
                ? $"CAT Share was switched off: port {port} is in use by another program (for example a logger's own rigctld or another CAT tool). Close that program or choose a different port, then switch CAT Share on again."
                : $"CAT Share was switched off: port {port} could not be opened ({ex.Message}). Choose a different port, then switch CAT Share on again.";
        }

        /// <summary>
        /// Unlike the count in CatShareStatus, this also counts each open shared COM port as a
        /// client.
        /// </summary>
        public int CatShareClientCount
            => _rigctlServer.ConnectedClients + _catTcpServer.ConnectedClients + _catSerialShare.OpenPorts.Count;
        public bool UseMock
        {
            get { return _useMock; }
            // No equality check here, so every set raises the notice.
            set { _useMock = value; OnChanged("UseMock"); }
        }

        public AudioEndpointInfo SelectedMicrophone
        {
            get { return _selectedMicrophone; }
            set
            {
                // An FT-710 endpoint is rejected before the equality check. Only the message
                // changes; the selection stays as it was.
                if (value is not null && value.IsFt710)
                {
                    AudioActionMessage = "Choose a PC microphone, not the FT-710 receive-audio endpoint.";
                    return;
                }
                if (_selectedMicrophone == value) return;
                // The running test is stopped before the switch so it does not keep reporting the
                // old device.
                if (_microphoneMonitor.IsRunning) _microphoneMonitor.Stop();
                _selectedMicrophone = value;
                // Only a non-null endpoint that is not flagged unavailable gives an available
                // resolution. Null or unavailable gives an Unavailable resolution with guidance
                // text.
                _pcMicrophoneResolution = value is { IsUnavailable: false }
                    ? new PcMicrophoneResolution(value, PcMicrophoneResolutionKind.ExactEndpoint, "Using the selected PC microphone.")
                    : new PcMicrophoneResolution(null, PcMicrophoneResolutionKind.Unavailable,
                        "The selected PC microphone is unavailable. Reconnect it or choose a PC microphone in Audio Setup.");
                OnChanged("SelectedMicrophone"); OnChanged("MicrophoneTestLabel"); OnChanged("MicrophoneTestStatus"); OnChanged("MicrophoneTestLevel"); AudioSetupChanged(); SaveAudioPreferences();
                VoiceKeyer?.RefreshMicrophoneState();
            }
        }

        public AudioEndpointInfo SelectedSpeaker
        {
            get { return _selectedSpeaker; }
            set
            {
                if (_selectedSpeaker == value) return;
                _selectedSpeaker = value;
                OnChanged("SelectedSpeaker"); AudioSetupChanged(); SaveAudioPreferences();
                // The listening output is restarted so playback moves to the new device.
                RestartListeningOutput();
            }
        }

        public AudioEndpointInfo SelectedRadioInput
        {
            get { return _selectedRadioInput; }
            set
            {
                if (_selectedRadioInput == value) return;
                _selectedRadioInput = value;
                // Validation runs before the notices, so the status texts read just afterwards see
                // the new device.
                ValidateSelectedRadioInput();
                if (!_applyingAutoRadio) _audioPreferences.RadioInputManual = true;
                OnChanged("SelectedRadioInput");
                AudioSetupChanged();
                SaveAudioPreferences();
                RestartListeningOutput();
            }
        }

        public AudioEndpointInfo SelectedRadioOutput
        {
            get { return _selectedRadioOutput; }
            set
            {
                if (_selectedRadioOutput == value) return;
                _selectedRadioOutput = value;
                ValidateSelectedRadioOutput();
                if (!_applyingAutoRadio) _audioPreferences.RadioOutputManual = true;
                OnChanged("SelectedRadioOutput");
                AudioSetupChanged();
                SaveAudioPreferences();
            }
        }

        public bool SetupComplete => _audioPreferences.SetupComplete;
        /// <summary>
        /// Device choices lock while TX audio is starting, running or keyed.
        /// </summary>
        public bool AudioDeviceSelectionEnabled => !_txAudioBusy && !_txAudioEnabled && !IsTx;
        // CAT discovery — nothing asks the owner to choose a port by guesswork
        public string CatDetectionStatus
        {
            get
            {
                // Detection succeeds if any listed port has the role "cat".
                bool found = Ports.Any(port => port.Role == "cat");
                return found ? "FT-710 Enhanced COM detected" : "FT-710 CAT driver not detected";
            }
        }

        // Scope readiness
        public string ScopeDetectionStatus => Ft4222ScopeReader.DetectionStatus();
        /// <summary>
        /// Ready detection shows its own message. Otherwise, if either selected endpoint is usable,
        /// the generic text is shown. Failing both, the detection message is shown.
        /// </summary>
        public string RadioAudioDetectionStatus => RadioDetection.Kind == Ft710AudioDetectionKind.Ready
            ? RadioDetection.Message
            : RadioRxEndpointStatus.IsUsable || RadioTxEndpointStatus.IsUsable
                ? "USB radio audio active; FT-710 hardware identity could not be verified."
                : RadioDetection.Message;
        public string MicrophoneDetectionStatus => Microphones.Count > 0 ? $"{Microphones.Count} microphone input(s) available" : "No microphone detected";
        public string SpeakerDetectionStatus => Speakers.Count > 0 ? $"{Speakers.Count} speaker/headphone output(s) available" : "No speaker/headphone output detected";
        /// <summary>
        /// The monitor level is scaled by 100 for the meter.
        /// </summary>
        public double MicrophoneTestLevel => _microphoneMonitor.Level * 100f;
        public string MicrophoneTestStatus => _microphoneMonitor.Status;
        public string MicrophoneTestLabel => _microphoneMonitor.IsRunning ? "Stop Test" : "Test Microphone";

        /// <summary>
        /// While audio runs, the level comes from the live capture peak; otherwise it comes from
        /// the standalone RX monitor.
        /// </summary>
        public double RadioRxTestLevel => _audioRunning ? _audio.CapturePeak * 100f : _radioRxMonitor.Level * 100f;
        public string RadioRxTestStatus
        {
            get
            {
                if (!_audioRunning) return _radioRxMonitor.IsRunning
                    ? _radioRxMonitor.Status
                    : "Radio audio test ready";
                // A byte count of zero or less means the running capture has received nothing yet.
                if (_audio.CaptureBytes <= 0) return "Listening for FT-710 receive audio…";
                return "Radio receive audio working ✓";
            }
        }
        public string RadioRxTestLabel => _audioRunning ? "Check Radio RX" : _radioRxMonitor.IsRunning ? "Stop RX Test" : "Test Radio RX";

        // A remote client's radio is at the station.
        private bool IsRemoteClientAudio => _remoteMedia != null;

        public string AutoSetupStatus
        {
            get
            {
                if (IsRemoteClientAudio)
                    return "The FT-710 is at the station. Here you only choose your microphone and listening device.";
                return _autoSetupStatus;
            }
            // Ft710AudioReady is notified too because its text depends on the same setup state.
            private set { _autoSetupStatus = value; OnChanged(nameof(AutoSetupStatus)); OnChanged(nameof(Ft710AudioReady)); }
        }

        public string Ft710AudioReady
        {
            get
            {
                if (IsRemoteClientAudio) return "Remote audio: carried over the network ✓";
                // Both identities verified gives Ready. Both endpoints usable but not verified
                // gives the generic active text. Anything less needs attention.
                if (RadioRxIdentityVerified && RadioTxIdentityVerified) return "FT-710 Audio Ready ✓";
                return RadioRxOk && RadioTxOk
                    ? "USB radio audio active"
                    : "FT-710 Audio needs attention";
            }
        }
        public string RadioRxSetupStatus => IsRemoteClientAudio ? "✓ Received from the station over the network" : RadioRxEndpointStatus.SetupMessage("RX");
        public string RadioTxSetupStatus => IsRemoteClientAudio ? "✓ Sent to the station over the network" : RadioTxEndpointStatus.SetupMessage("TX");
        /// <summary>
        /// Reads the stored microphone resolution, not SelectedMicrophone directly.
        /// </summary>
        public string MicrophoneSetupStatus => _pcMicrophoneResolution.Available ? "✓ " + _pcMicrophoneResolution.Endpoint.Name : "✕ Microphone not available";
        /// <summary>
        /// A null or unavailable speaker both give the not-available text.
        /// </summary>
        public string ListeningSetupStatus => SelectedSpeaker is not { IsUnavailable: false } ? "✕ Listening device not available" : "✓ " + SelectedSpeaker.Name;

        // Visibility for the two pages.
        public bool IsAudioSetupView
        {
            get { return _isAudioSetupView; }
            private set
            {
                if (_isAudioSetupView == value) return;
                _isAudioSetupView = value;
                OnChanged("IsAudioSetupView");
            }
        }
        public ICommand OpenAudioSetupCommand { get; }
        public ICommand CloseAudioSetupCommand { get; }
        public ICommand FixAudioSetupCommand { get; }

        public bool IsRemoteSetupView
        {
            get { return _isRemoteSetupView; }
            private set
            {
                if (_isRemoteSetupView == value) return;
                _isRemoteSetupView = value;
                OnChanged("IsRemoteSetupView");
            }
        }
        public string RemoteSetupStep
        {
            get { return _remoteSetupStep; }
            private set
            {
                if (_remoteSetupStep == value) return;
                _remoteSetupStep = value;
                OnChanged("RemoteSetupStep");
            }
        }
        public ICommand OpenRemoteSetupCommand { get; }
        public ICommand CloseRemoteSetupCommand { get; }
        public ICommand RemoteSetupGoCommand { get; }
        public ICommand StartEasyRemoteCommand { get; }
        public ICommand StopEasyRemoteCommand { get; }
        public ICommand StartDirectHostCommand { get; }
        public ICommand StopDirectHostCommand { get; }
        public ICommand ClientConnectEasyCommand { get; }
        public ICommand ConnectSavedStationCommand { get; }
        public ICommand PairDirectStationCommand { get; }
        public ICommand ScanDirectHostsCommand { get; }
        public ICommand ConfigureFirewallCommand { get; }
        public bool HasSavedStations => SavedDirectStations.Count > 0;
        public ICommand ForgetRememberedComputerCommand { get; }
        public bool HasRememberedComputers => RememberedComputers.Count > 0;

        public bool RememberRemoteComputers
        {
            get { return _relaySettings.RememberComputers; }
            set
            {
                if (_relaySettings.RememberComputers == value) return;
                _relaySettings.RememberComputers = value;
                _relaySettings.Save();
                OnChanged("RememberRemoteComputers");
                // With hosting on, the local radio connected and no pairing yet, the share code is
                // generated again after the setting changes.
                if (RemoteHostingEnabled && _localSvc.State.Connected && !_stationRemote.IsPaired) GenerateRemoteCodeAsync();
            }
        }

        private void RefreshRememberedComputers()
        {
            // The list is rebuilt in full, sorted by device name, and the HasRememberedComputers
            // notice follows.
            RememberedComputers.Clear();
            foreach (DirectPairedClient client in _relaySettings.PairedClients.OrderBy(c => c.DeviceName))
                RememberedComputers.Add(client);
            OnChanged("HasRememberedComputers");
        }

        public string RemoteRadioHeadline
        {
            get
            {
                // When not connected, the wording depends on remote mode. When connected locally,
                // the connection details are appended if there are any.
                if (!IsConnected)
                    return IsRemoteMode ? "Not connected to a station yet" : "✕ FT-710 is not connected to this computer";
                if (IsRemoteMode) return "✓ Connected to a remote FT-710";
                string details = ConnectionDetails;
                return "✓ FT-710 connected" + (!string.IsNullOrEmpty(details) ? "  —  " + details : "");
            }
        }

        /// <summary>
        /// Ready only when hosting is on and a share code has been produced.
        /// </summary>
        public bool EasyRemoteReady => RemoteHostingEnabled && RemoteShareCode.Length > 0;

        /// <summary>
        /// ok takes precedence over warn. Example: Glyph(false, true) gives "!", and Glyph(true,
        /// true) gives "✓".
        /// </summary>
        private static string Glyph(bool ok, bool warn = false) => ok ? "✓" : warn ? "!" : "✕";

        /// <summary>
        /// Detection runs again on every access against the current input and output lists.
        /// </summary>
        private FT710Remote.Audio.Ft710AudioDetection RadioDetection =>
            AudioDeviceCatalog.DetectFt710(RadioAudioInputs, RadioAudioOutputs);

        /// <summary>
        /// ID precedence: the audio engine's resolved device ID first, then the last validated ID.
        /// </summary>
        private RadioEndpointStatus RadioRxEndpointStatus =>
            AudioDeviceCatalog.GetRadioEndpointStatus(SelectedRadioInput, RadioAudioInputs, _audio.ResolvedRadioInputDeviceId ?? _validatedRadioInputId);
        private RadioEndpointStatus RadioTxEndpointStatus =>
            AudioDeviceCatalog.GetRadioEndpointStatus(SelectedRadioOutput, RadioAudioOutputs, _txAudio.ResolvedRadioOutputDeviceId ?? _validatedRadioOutputId);
        /// <summary>
        /// Same value as IsConnected, exposed under a setup-page name.
        /// </summary>
        public bool ConnectedOk => IsConnected;
        public bool RadioRxOk => RadioRxEndpointStatus.IsUsable;
        public bool RadioTxOk => RadioTxEndpointStatus.IsUsable;
        public bool RadioRxIdentityVerified => RadioRxEndpointStatus.IsFt710Verified;
    }
}
