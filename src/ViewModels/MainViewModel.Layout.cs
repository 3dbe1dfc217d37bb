using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using FT710Remote.Cluster;
using System.Text.Json;
using FT710Remote.Audio;
using FT710Remote.Cw;
using FT710Remote.Diagnostics;
using FT710Remote.Infrastructure;
using FT710Remote.Protocol;
using FT710Remote.Radio;
using FT710Remote.Remote;
namespace FT710Remote.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        public bool RadioTxIdentityVerified =>
            RadioTxEndpointStatus.IsFt710Verified;
        public bool MicrophoneOk => _pcMicrophoneResolution.Available;
        public bool ListeningOk => SelectedSpeaker is { IsUnavailable: false };
        public bool AllAudioReady => RadioRxOk && RadioTxOk && MicrophoneOk && ListeningOk;
        public string ConnectedStatusLine => ConnectedOk ? "✓ FT-710 connected" : "! FT-710 not connected (control link)";
        /// <summary>
        /// Only Ft710Verified and UsbAudioActive read Endpoint.Name. Every other kind falls to the
        /// not-detected text without touching Endpoint.
        /// </summary>
        public string RadioRxLine => RadioRxEndpointStatus.Kind switch
        {
            RadioEndpointStatusKind.Ft710Verified => $"✓ FT-710 Receive Audio\n   {RadioRxEndpointStatus.Endpoint.Name}",
            RadioEndpointStatusKind.UsbAudioActive => $"• USB radio audio active\n   {RadioRxEndpointStatus.Endpoint.Name} (FT-710 identity unverified)",
            _ => "✕ FT-710 Receive Audio — not detected",
        };
        public string RadioTxLine => RadioTxEndpointStatus.Kind switch
        {
            RadioEndpointStatusKind.Ft710Verified => $"✓ FT-710 Transmit Audio\n   {RadioTxEndpointStatus.Endpoint.Name}",
            RadioEndpointStatusKind.UsbAudioActive => $"• USB radio audio active\n   {RadioTxEndpointStatus.Endpoint.Name} (FT-710 identity unverified)",
            _ => "✕ FT-710 Transmit Audio — not detected",
        };
        /// <summary>
        /// The null-forgiving access assumes a resolved microphone always has SelectedMicrophone
        /// set.
        /// </summary>
        public string MicLine => MicrophoneOk
            ? $"✓ Your microphone\n   {SelectedMicrophone!.Name}"
            : "✕ Your microphone — none selected";
        /// <summary>
        /// ListeningOk already proved SelectedSpeaker is non-null, so the null-forgiving access
        /// holds.
        /// </summary>
        public string ListeningLine => ListeningOk
            ? $"✓ Your speakers/headphones\n   {SelectedSpeaker!.Name}"
            : "✕ Your speakers/headphones — none selected";
        /// <summary>
        /// The guarded Ready arm must stay above the plain Ready arm, or the fully set-up message
        /// is never shown.
        /// </summary>
        public string RadioAudioHeadline => RadioDetection.Kind switch
        {
            Ft710AudioDetectionKind.Ready when RadioRxOk && RadioTxOk => "FT-710 USB audio detected automatically ✓",
            Ft710AudioDetectionKind.Ready => "FT-710 USB audio detected — click Fix to finish setting it up",
            Ft710AudioDetectionKind.Ambiguous => "More than one USB audio device looks like a radio — choose the FT-710 in Advanced",
            // Nothing matched as a radio. If a working RX or TX USB audio device was still found, say so
            // rather than claiming absence.
            _ when RadioRxOk || RadioTxOk => "USB radio audio active — FT-710 identity could not be fully verified",
            _ => "FT-710 USB audio not found — check the USB cable and that the radio is powered on",
        };
        public string? RadioMismatchWarning { get; private set; }
        public bool HasRadioMismatch => RadioMismatchWarning != null;
        /// <summary>
        /// Fix is offered only when detection found exactly one radio but RX or TX is still not set
        /// up. Ambiguous or absent detection gives the user nothing to fix automatically.
        /// </summary>
        public bool CanFixRadioAudio => RadioDetection.Kind == Ft710AudioDetectionKind.Ready && (!RadioRxOk || !RadioTxOk);
        public string? CommunicationsDuckingWarning => AudioDiagnostics.CommunicationsDuckingWarning();
        public bool HasCommunicationsDuckingWarning => CommunicationsDuckingWarning != null;
        public string? AudioActionMessage
        {
            get => _audioActionMessage;
            // HasAudioActionMessage is derived, so it is raised alongside every write, including a
            // write back to null.
            private set { _audioActionMessage = value; OnChanged(nameof(AudioActionMessage)); OnChanged(nameof(HasAudioActionMessage)); }
        }
        public bool HasAudioActionMessage => _audioActionMessage != null;
        public ControlViewModel AfGain { get; }
        public SwrSweepViewModel SwrSweep { get; }
        public TuneCarrierViewModel Tune { get; }
        public FT710Remote.Wspr.WsprViewModel Wspr { get; }
        public ControlViewModel Sql { get; }
        public ControlViewModel TxPower { get; }
        public ControlViewModel RfGain { get; }
        public ControlViewModel DnrLevel { get; }
        public ControlViewModel NoiseBlanker { get; }
        public ControlViewModel MicGain { get; }
        public ControlViewModel ProcLevel { get; }
        public ControlViewModel Amc { get; }
        public ControlViewModel Monitor { get; }
        public ControlViewModel NotchFrequency { get; }
        public ControlViewModel ContourFrequency { get; }
        private ControlViewModel[] AllControls { get; }
        public ICommand ConnectCommand { get; }
        public ICommand BandCommand { get; }
        public ICommand CwBandCommand { get; }
        public ICommand CwWidthPresetCommand { get; }
        public ICommand CwSpeedStepCommand { get; }
        public ICommand CwZeroCommand { get; }
        public ICommand StepUpCommand { get; }
        public ICommand StepDownCommand { get; }
        public ICommand RoundCommand { get; }
        public ICommand TuneCommand { get; }
        public ICommand TunerCommand { get; }
        public ICommand AtasStartCommand { get; }
        public ICommand AtasStopCommand { get; }
        public ICommand AtasUpCommand { get; }
        public ICommand AtasDownCommand { get; }

        // Tuner-type radio buttons: each bound to IsChecked with a write-through so a click issues the
        // command, and NotifyTunerType only refreshes the buttons.
        public int? TunerType => IsConnected ? _state.TunerType : null;
        public bool TunerTypeSelectable => IsConnected && !IsTx;
        public bool TunerTypeIsInt
        {
            get => TunerType == 0;
            // Only a check triggers a request. The unchecking write WPF makes on the previously
            // selected sibling must not send anything.
            set { if (value) RequestTunerType(0); }
        }
        public bool TunerTypeIsIntFast
        {
            get => TunerType == 1;
            set { if (value) RequestTunerType(1); }
        }
        public bool TunerTypeIsExt
        {
            get => TunerType == 2;
            set { if (value) RequestTunerType(2); }
        }
        public bool TunerTypeIsAtas
        {
            get => TunerType == 3;
            set { if (value) RequestTunerType(3); }
        }
        /// <summary>
        /// A click that can't apply, because the radio is disconnected, transmitting or already on
        /// that type, only re-raises the bindings. This snaps the clicked radio button back to the
        /// state the radio reports. A real change goes to a worker thread and is not reflected
        /// here. The buttons move only once the reported state changes and NotifyTunerType runs.
        /// </summary>
        private void RequestTunerType(int type)
        {
            if (!TunerTypeSelectable || TunerType == type)
            {
                NotifyTunerType();
                return;
            }
            // Fire-and-forget keeps the UI thread off the radio round-trip. Any failure inside
            // SetTunerType is not observed here.
            _ = Task.Run(() => _svc.SetTunerType(type));
        }
        private void NotifyTunerType()
        {
            OnChanged(nameof(TunerType));
            OnChanged(nameof(TunerTypeSelectable));
            OnChanged(nameof(TunerTypeIsInt));
            OnChanged(nameof(TunerTypeIsIntFast));
            OnChanged(nameof(TunerTypeIsExt));
            OnChanged(nameof(TunerTypeIsAtas));
        }

        // Whether the antenna tuner is engaged, read from the radio's reported state.
        public bool TunerOn => IsConnected && _state.Tuner is 1 or 3;
        // Live label for the antenna tuner: "ATU OFF", "TUNE" (tuner on, idle), or "TUNING" (in progress).
        public string TunerStatus => !IsConnected || _state.Tuner == null ? "ATU --" : _state.Tuner switch
        {
            3 => "TUNING",
            0 => "ATU OFF",
            _ => "TUNE",
        };
        public ICommand SwapCommand { get; }
        public ICommand CopyVfoCommand { get; }
        public ICommand SaveMemoryCommand { get; }
        public ICommand ClearMemoryCommand { get; }
        public ICommand RecallMemoryCommand { get; }

        // The memory row buttons can be turned off.
        public bool ShowMemoryButtons
        {
            // An unset field falls back to the saved setting. With PersistMemoryButtons false,
            // changes last only for this view model.
            get => _showMemoryButtons ?? MemoryButtonsSetting.ShowMemoryButtons;
            set
            {
                if (ShowMemoryButtons == value) return;
                _showMemoryButtons = value;
                if (PersistMemoryButtons) MemoryButtonsSetting.ShowMemoryButtons = value;
                OnChanged(nameof(ShowMemoryButtons));
            }
        }

        // The tab panel can be collapsed like a drawer so the layout gets the full width and height.
        public bool TabPanelCollapsed
        {
            // The same fallback rule applies as for the memory buttons, governed by
            // PersistTabPanel.
            get => _tabPanelCollapsed ?? TabPanelSetting.Collapsed;
            set
            {
                if (TabPanelCollapsed == value) return;
                _tabPanelCollapsed = value;
                if (PersistTabPanel) TabPanelSetting.Collapsed = value;
                OnChanged(nameof(TabPanelCollapsed));
                OnChanged(nameof(IsAudioWorkspace)); // Studio sits on the Audio workspace, which this toggles
            }
        }

        // Audio & CW's Studio is hosted on the main Audio workspace tab, so it shows only when the tab
        // panel is up AND the Audio tab is active.
        public bool IsAudioWorkspace => _activeTab == "audio" && !TabPanelCollapsed;
        public bool WorkspaceShowsStudio
        {
            get => _workspaceShowsStudio;
            // The two flags are complementary views of one field, so both are raised on every
            // change.
            set { if (_workspaceShowsStudio == value) return; _workspaceShowsStudio = value; OnChanged(nameof(WorkspaceShowsStudio)); OnChanged(nameof(WorkspaceShowsRadioEq)); }
        }
        /// <summary>
        /// Writing false here means show Studio. This lets a pair of radio buttons bind both flags
        /// to one field.
        /// </summary>
        public bool WorkspaceShowsRadioEq { get => !_workspaceShowsStudio; set => WorkspaceShowsStudio = !value; }

        // Mode ▸ Flex Layout is the radio-like, spacious layout that replaces the TabControl.
        public bool IsFlexLayout
        {
            get
            {
                // The TS Black theme always renders classic, regardless of the saved Flex preference.
                if (_tsBlackLayout) return false;
                // Flex also appears automatically whenever CW is the active mode on the Spectrum page —
                // Classic's CW chrome is too cramped there — independent of the saved Flex preference.
                return ChosenFlexLayout || CwOnSpectrumScreen;
            }
            // Forcing on is refused under TS Black, and without the Extras setting the request
            // becomes Classic. The equality check then runs against the chosen preference, not the
            // shown layout, so Flex shown only through CW on Spectrum can still be switched off by
            // saving Classic.
            set
            {
                if (value && _tsBlackLayout) return; // Flex can't be forced on TS Black
                if (value && !LayoutStyleSetting.ExperimentalAllowed) value = false; // Flex is gated behind Advanced ▸ Extras
                if (ChosenFlexLayout == value) return;
                _isFlexLayout = value;
                if (PersistLayoutStyle) LayoutStyleSetting.Style = value ? "Flex" : "Classic";
                if (value)
                {
                    // Collapsing the tab panel goes through its own setter, so it persists and
                    // raises IsAudioWorkspace. Leaving the dedicated CW view here keeps it from
                    // covering the new layout.
                    TabPanelCollapsed = true;   // Flex is spacious by design, so tuck the tab panel away
                    IsDedicatedCwView = false;  // a full switch to Flex leaves the dedicated CW view
                }
                OnChanged(nameof(IsClassicMode));
                OnChanged(nameof(IsSpectrumMode));
                // Forced because the saved preference may change while the shown layout stays the
                // same, such as Flex held by CW on Spectrum. The Mode menu still has to re-read
                // its checked item.
                NotifyShownLayout(true); // force-refresh Flex/Classic bindings + the Mode▸ radio selection
            }
        }
        /// <summary>
        /// An explicit choice made this session wins over the saved style.
        /// </summary>
        private bool ChosenFlexLayout => _isFlexLayout ?? LayoutStyleSetting.IsFlex;

        // Flex is shown while CW is active on the Spectrum page, overriding the saved Classic preference on
        // this screen. Gated behind Advanced ▸ Extras — otherwise nothing overrides the saved layout.
        private bool CwOnSpectrumScreen => CwModeActive && !IsCbMode && LayoutStyleSetting.ExperimentalAllowed
            && !LayoutStyleSetting.OldCwScreen && !UseOldCwScreen
            && !_tsBlackLayout && !_dx101Layout;
        // Called when the TS Black / DX-101 Black theme layout is applied or released.
        public void ThemeLayoutChanged(bool tsBlack, bool dx101Black = false) { _tsBlackLayout = tsBlack; _dx101Layout = dx101Black; if (tsBlack | dx101Black) IsDedicatedCwView = false; NotifyShownLayout(false); OnChanged(nameof(SpectrumModeEnabled)); OnChanged(nameof(SpectrumModeHeader)); }
        internal bool UseOldCwScreen { get; set; } // forces the old CW screen

        /// <summary>
        /// Raises the whole family of layout properties together, since the Flex/Classic bindings
        /// and the Mode menu read them as one set. Without force it is a no-op when the shown
        /// layout is unchanged, so theme or mode events don't needlessly replace binding sources.
        /// </summary>
        private void NotifyShownLayout(bool force = false)
        {
            bool shown = IsFlexLayout;
            if (!force && shown == _shownFlexLayout) return;   // nothing changed → don't replace binding sources
            _shownFlexLayout = shown;
            // Entering Flex by any route, including the automatic CW override, also leaves the
            // dedicated CW view.
            if (shown) IsDedicatedCwView = false; // Flex/CW takes priority over the full-screen CW view
            OnChanged(nameof(IsFlexLayout));
            OnChanged(nameof(IsClassicLayout));
            OnChanged(nameof(IsClassicMode));
            OnChanged(nameof(IsSpectrumMode));
            OnChanged(nameof(ClassicModeAvailable));
            OnChanged(nameof(ClassicModeHeader));
        }
        // Mode submenu: Classic ⇄ Spectrum ⇄ Experimental report availability + state standalone, so the
        // menu doesn't depend on a radio round-trip.
        public bool IsClassicLayout => !IsFlexLayout;
        /// <summary>
        /// In CB mode both IsClassicMode and IsSpectrumMode are false, so neither menu item is
        /// checked.
        /// </summary>
        public bool IsClassicMode => !IsCbMode && !IsFlexLayout;
        public bool IsSpectrumMode => !IsCbMode && IsFlexLayout;
        /// <summary>
        /// Classic can't be chosen while CW on Spectrum forces Flex, because the choice would have
        /// no visible effect.
        /// </summary>
        public bool ClassicModeAvailable => !CwOnSpectrumScreen;
        public string ClassicModeHeader => ClassicModeAvailable ? "Classic Mode" : "Classic Mode (unavailable in CW)";
        public bool SpectrumModeAvailable => LayoutStyleSetting.ExperimentalAllowed;
        // Spectrum Mode (radio-like Flex) has no place in TS Black (a radio-console look), so the menu item
        // is disabled while that theme is applied.
        public bool SpectrumModeEnabled => !_tsBlackLayout;
        public string SpectrumModeHeader => SpectrumModeEnabled ? "Spectrum Mode" : "Spectrum Mode (unavailable in TS Black)";

        // Which Flex-view panel slid out from the left edge over the middle space, or null (closed).
        public string? FlexLeftPanel
        {
            get => _flexLeftPanel;
            // FlexLeftOpen depends on this field, so it is raised on every change.
            set { if (_flexLeftPanel == value) return; _flexLeftPanel = value; OnChanged(nameof(FlexLeftPanel)); OnChanged(nameof(FlexLeftOpen)); }
        }
        public bool FlexLeftOpen => _flexLeftPanel is not null;

        public ICommand GenerateRemoteCodeCommand { get; }
        public ICommand CopyRemoteCodeCommand { get; }
        public ICommand ConnectRemoteCommand { get; }
        public ICommand DisconnectRemoteCommand { get; }
        public ICommand GenerateDirectPairingCodeCommand { get; }
        public ICommand RevokeDirectClientCommand { get; }
        public ICommand ForgetDirectStationCommand { get; }
        public ICommand NewDirectStationCommand { get; }
        public ICommand RefreshAudioDevicesCommand { get; }
        public ICommand TestMicrophoneCommand { get; }
        public ICommand AutoSetupAudioCommand { get; }
        public ICommand TestRadioRxCommand { get; }
        public ICommand PlayCwMemoryCommand { get; }
        public ICommand QuickCqCommand { get; }
        public ICommand StopCwMemoryCommand { get; }
        public ICommand StopAllCwCommand { get; }
        public ICommand EditCwMemoriesCommand { get; }
        public ICommand EditPcCwMemoriesCommand { get; }
        public ICommand SetCwModeCommand { get; }
        public ICommand BackToNormalViewCommand { get; }
        public CwKeyboardViewModel KeyboardCw { get; }
        public CwDecoderViewModel CwDecoder { get; }
        public VoiceKeyerViewModel VoiceKeyer { get; }
        public RxRecordingViewModel RxRecorder { get; }
        public CwContributionViewModel CwContribution { get; }
        public LogbookViewModel Logbook { get; }
        public DxClusterViewModel Cluster { get; }
        public UsageReporter Usage { get; }
        /// <summary>
        /// The parameterless path passes null to the settings and station loaders. The remaining
        /// arguments use the default folders and paths.
        /// </summary>
        public MainViewModel() : this(DirectRemoteSettings.Load(null), new DirectSavedStationStore(null), null, null, null, CwDecoderViewModel.DefaultFolder, BandStackStore.DefaultPath, CwViewSettings.DefaultPath)
        {
        }
    }
}
