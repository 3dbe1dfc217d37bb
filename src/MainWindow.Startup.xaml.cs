/*
 * Builds the main window in a fixed order. It loads the theme and each display setting, applying
 * one-time release defaults right after the matching Load so that Load cannot overwrite them. It
 * then builds the components and view model, copies the settings into the controls, and wires the
 * keyboard, timer and view-model handlers. Several PreviewKeyDown handlers run in the order they
 * are added and use e.Handled to decide which one acts on a key. Once loaded, it connects both
 * scopes and the filter display to the view model, starts a one-second status line, then acts on
 * command-line switches and chooses between the setup wizard and the startup prompts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FT710Remote.Scope;
using FT710Remote.Scope.Direct3D;
using FT710Remote.Cw;
using FT710Remote.Cluster;
using FT710Remote.Infrastructure;
using FT710Remote.Diagnostics;
using FT710Remote.Contrib;
using FT710Remote.Input;
using FT710Remote.Themes;
using FT710Remote.ViewModels;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;

namespace FT710Remote
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created at Render priority with a 33 ms interval, so each tick can fire about 30 times a
        /// second.
        /// </summary>
        private readonly DispatcherTimer _flexFlagTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        /// <summary>
        /// Both start as NaN, which compares unequal to every value including itself, so any test
        /// for "no position yet" has to use double.IsNaN rather than ==.
        /// </summary>
        private double _flexFlagX = double.NaN, _flexFlagY = double.NaN;
        private FlexPlacement _place = FlexPlacement.Default;
        /// <summary>101 layout: setup-tab content is re-parented only on switching TO that tab;
        /// switching away must put it back or the spectrum's frame is left holding it.</summary>
        private readonly List<(UIElement Child, Panel Home, int Index)> _dx101Moved = new();
        /// <summary>Last PAN mode/span we told the radio about (-1 = unknown).</summary>
        private int _panMode = -1, _panSpan = -1;
        /// <summary>
        /// Per-box edit state, keyed by the TextBox instance itself, so the VFO A and VFO B boxes
        /// each keep separate state.
        /// </summary>
        private readonly Dictionary<TextBox, VfoEditState> _vfoEdits = new();
        /// <summary>
        /// Each tick flips _vfoBlinkOn and reapplies it, so one full on-and-off blink cycle takes
        /// 860 ms.
        /// </summary>
        private readonly DispatcherTimer _vfoBlinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(430) };
        /// <summary>
        /// Each tick stops the timer before saving, so one Start produces exactly one save 300 ms
        /// later instead of a save every 300 ms.
        /// </summary>
        private readonly DispatcherTimer _scopeEffectSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        private readonly DispatcherTimer _devPaletteSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        /// <summary>
        /// Starts true, and field initialisers run before the constructor body, so it already holds
        /// while LoadScopeEffectControls runs.
        /// </summary>
        private bool _loadingScopeEffects = true;

        public MainWindow()
        {
            StartupTrace.Mark("theme and settings");
            // Shader compilation runs on another thread, so it overlaps with the settings loading
            // and InitializeComponent that follow.
            ScopeD3DRenderer.WarmShaderCache();     // compile the shaders off-thread now, while the UI is building
            ThemeManager.Load();
            // No layout or style theme chosen yet: apply the default theme.
            if (!ThemeManager.IsBlue && !ThemeManager.IsMonoStyle && !ThemeManager.IsInstrumentBlue
                && !ThemeManager.IsTsBlack && !ThemeManager.Uses101Layout)
                ThemeManager.Apply(2);
            // One-time new-release theme switches; each is taken once and reused below.
            bool matrixSwitch = MatrixThemeDefault.TakeOneTimeSwitch(BuildFlavor.IsDev);
            // The four one-time switches are taken in sequence, and each later Apply replaces the
            // earlier one. If both the matrix and black-look switches fire, Apply(5) and then
            // Apply(9) run, and 9 is the theme that stays.
            if (matrixSwitch)
                ThemeManager.Apply(5);
            bool instrumentBlueSwitch = InstrumentBlueDefault.TakeOneTimeSwitch(BuildFlavor.IsDev);
            if (instrumentBlueSwitch)
                ThemeManager.Apply(7);
            bool obsidianSwitch = ObsidianDefault.TakeOneTimeSwitch(BuildFlavor.IsDev);
            if (obsidianSwitch)
                ThemeManager.Apply(10);
            bool blackLookSwitch = BlackLookDefault.TakeOneTimeSwitch(BuildFlavor.IsDev);
            if (blackLookSwitch)
                ThemeManager.Apply(9);
            // These flags are computed only after every Apply call above, so they describe the
            // final theme rather than the one loaded from disk.
            ScuTheme = ThemeManager.IsBlue || ThemeManager.IsMonoStyle || ThemeManager.IsInstrumentBlue || ThemeManager.UsesTsScope;
            TsLayout = ThemeManager.IsTsBlack;
            Dx101Layout = ThemeManager.Uses101Layout;
            TsVfoLayout = TsLayout || Dx101Layout;   // shared FT-101-style numeric VFO surface
            // PassbandStyleSetting must be loaded before the black-look override below; loading it
            // afterwards would replace the override with the stored values.
            PttKey.Load(); MeterFaceSetting.Load(); PassbandStyleSetting.Load();
            // One-time black-look default: ice-glass passband at 300% opacity.
            if (blackLookSwitch)
            {
                PassbandStyleSetting.Style = PassbandStyle.IceGlass;
                PassbandStyleSetting.GlassOpacityPercent = 300;
            }
            MatrixRainSetting.Load();
            // Palette overrides follow the theme order, so instrument blue replaces matrix green,
            // and TsBlack replaces both when obsidian or black look also switched.
            SpectrumPaletteSetting.Load();
            // One-time new-release defaults: the spectrum palette that matches the switched theme.
            if (matrixSwitch)
                SpectrumPaletteSetting.Kind = SpectrumPaletteKind.MatrixGreen;
            if (instrumentBlueSwitch)
                SpectrumPaletteSetting.Kind = SpectrumPaletteKind.InstrumentBlue;
            if (obsidianSwitch || blackLookSwitch)
                SpectrumPaletteSetting.Kind = SpectrumPaletteKind.TsBlack;
            // Loaded before the one-time block below sets NightSky, so the override is not lost to
            // Load; MeterFaceSetting was already loaded at the top for the same reason.
            ScopeBackgroundSetting.Load();
            // 1.2.4 display defaults: Bars meter + night sky off — one time only.
            if (DisplayDefaults124.TakeOneTimeSwitch(BuildFlavor.IsDev))
            {
                MeterFaceSetting.Style = MeterFaceStyle.Bars;
                ScopeBackgroundSetting.NightSky = false;
            }
            // Both settings are loaded here so that the black-look block below can override their
            // loaded values.
            ScopeDisplayOptionSetting.Load(); ScopeLayoutSetting.Load(); TunedFrequencyCalloutSetting.Load();
            // One-time black-look defaults for the display options and the tuned-frequency callout.
            if (blackLookSwitch)
            {
                ScopeDisplayOptionSetting.Set(3, ScopeDisplayOptionSetting.Shadows, 1);
                TunedFrequencyCalloutSetting.Enabled = false;
            }
            ScopeTuningSetting.Load(); MemoryButtonsSetting.Load(); CwMemorySourceSetting.Load(); MemorySourceSetting.Load(); TabPanelSetting.Load(); LayoutStyleSetting.Load(); TuneCarrierSetting.Load(); RemoteTransmitLimitSetting.Load();
            DxScopeOverlaySetting.Load(); RenderFrameRateSetting.Load(); ScopeEffectSetting.Load();
            StartupTrace.Mark("InitializeComponent (builds the view model)");
            // The view model exists only after this call, which is why every Vm use comes below
            // it.
            InitializeComponent();
            StartupTrace.Mark("window controls");
            ApplyChromeButtonStyle();
            Vm.ThemeLayoutChanged(ThemeManager.IsTsBlack, ThemeManager.Uses101Layout);
            InitFlexLayout();
            SyncScopeStep();
            LoadUiFontControls();
            // The Closing handler also saves scope effects directly, so a change still waiting on
            // this timer is written when the window closes.
            _scopeEffectSaveTimer.Tick += (_, _) => { _scopeEffectSaveTimer.Stop(); ScopeEffectSetting.Save(); };
            LoadScopeEffectControls();
            _devPaletteSaveTimer.Tick += (_, _) => { _devPaletteSaveTimer.Stop(); SpectrumPaletteSetting.Save(); };
            LoadDevPaletteControls();LoadDevTraceQualityControls();
            _vfoBlinkTimer.Tick += (_, _) => { _vfoBlinkOn = !_vfoBlinkOn; ApplyVfoBlink(); };
            // Transmit goes through the view model's PttDown and PttUp. The key-up handler
            // releases only while the configured PTT key is held, and deactivating the window also
            // releases it, so switching away never leaves the radio transmitting.
            _shiftPtt = new HoldTransmit(Vm.PttDown, Vm.PttUp);
            PreviewKeyDown += ShiftPtt_Down;
            PreviewKeyUp += (_, e) => { if (PttKey.Matches(RealKey(e)) && _shiftPtt.Held) { _shiftPtt.Release(); e.Handled = true; } };
            Deactivated += (_, _) => _shiftPtt.Release();
            // Tune and WSPR are stopped immediately and PTT is released. Scope effects are always
            // saved, while the palette is saved only when its timer shows a save is still pending.
            Closing += (_, _) => { Vm.Tune.StopNow(); Vm.Wspr.StopNow(); _shiftPtt.Release(); _scopeEffectSaveTimer.Stop(); ScopeEffectSetting.Save(); if (_devPaletteSaveTimer.IsEnabled) { _devPaletteSaveTimer.Stop(); SpectrumPaletteSetting.Save(); } };
            PropagationPanel.ExpandedChanged += (_, _) => ApplyPropagationExpanded();
            PropagationPanel.HomeProvider = () => Vm.Logbook.MyLocation;
            WsprPanel.ViewModel = Vm.Wspr;
            LogGlobePanel.Logbook = Vm.Logbook;
            LogGlobePanel.CloseRequested += (_, _) => Vm.LogGlobeOpen = false;
            // Escape dismisses either open popup.
            PreviewKeyDown += (_, e) =>
            {
                // The propagation popup takes precedence and marks Escape as handled, which keeps
                // the Escape handler further down from stopping transmit. Closing the log globe
                // leaves Escape unhandled, so that transmit stop still runs.
                if (e.Key == Key.Escape && PropagationPanel.IsExpanded) { PropagationPanel.IsExpanded = false; e.Handled = true; }
                else if (e.Key == Key.Escape && Vm.LogGlobeOpen) Vm.LogGlobeOpen = false;
            };
            // Leaving the propagation page (any tab, or the remote/audio setup views) closes the pop-out
            // layer — nothing routes it there, the switch is direct.
            Vm.PropertyChanged += (_, e) =>
            {
                // Only the four view-switching properties are checked, and the popup closes only
                // when the resulting view is no longer the propagation tab.
                if (PropagationPanel.IsExpanded
                    && (e.PropertyName is nameof(MainViewModel.ActiveTab) or nameof(MainViewModel.IsDedicatedCwView)
                        or nameof(MainViewModel.IsAudioSetupView) or nameof(MainViewModel.IsRemoteSetupView))
                    && (Vm.ActiveTab != "propagation" || Vm.IsDedicatedCwView || Vm.IsAudioSetupView || Vm.IsRemoteSetupView))
                    PropagationPanel.IsExpanded = false;
            };
            // The audio display and the oscilloscope share one AudioVisual source instance.
            AfDisplay.Source = OscDisplay.Source = Vm.AudioVisual;
            ((FrameworkElement)Content).SizeChanged += (_, _) => { UpdateSettingsHeight(); UpdateMainLayoutWidth(); };
            // This DispatcherTimer constructor starts the timer at once, so the next line stops
            // it; it ticks at 20 Hz only while the audio workspace is shown.
            _wsMeterTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Render, (_, _) => PushWorkspaceMeters(), Dispatcher);
            _wsMeterTimer.Stop();
            ApplyWorkspaceColours();
            Vm.WorkspaceShowsStudio = Vm.EssbPresetOn;
            if (Vm.IsAudioWorkspace) _wsMeterTimer.Start();
            // Only a Panel content is hooked. A height change in any of its children recalculates
            // the settings height, and width-only changes are ignored.
            if (SettingsScroller.Content is Panel settingsPanel)
                foreach (var child in settingsPanel.Children.OfType<FrameworkElement>())
                    child.SizeChanged += (_, e) => { if (e.HeightChanged) UpdateSettingsHeight(); };
            SelectPaletteItem((int)SpectrumPaletteSetting.Kind);
            SelectThemeItem(ThemeManager.Index);
            NightSkyCheck.IsChecked = ScopeBackgroundSetting.NightSky;
            ContrastCombo.SelectedIndex = ScopeDisplayOptionSetting.ContrastIndex;
            ShadowOption.IsChecked = ScopeDisplayOptionSetting.Shadows;
            ScaleAtSeamOption.IsChecked = ScopeLayoutSetting.ScaleAtSeam;
            // Set the checkbox BEFORE the solid controls.
            SolidSpectrumOption.IsChecked = ScopeLayoutSetting.SolidSpectrum; SolidDepthSlider.Value = ScopeLayoutSetting.SolidDepth * 100f; SolidColoursCombo.SelectedIndex = ScopeLayoutSetting.SolidColours; SolidLiveFloorOption.IsChecked = ScopeLayoutSetting.SolidLiveFloor;
            TxMountainOption.IsChecked = ScopeLayoutSetting.TxMountain;
            // Set only after the solid controls have received their saved values.
            _solidDepthRestored = true;
            ApplyGridDefault();
            // The scopes read the value back from Vm.PeakSel, so they get whatever the view model
            // stored rather than the raw setting.
            Vm.PeakSel = ScopeDisplayOptionSetting.PeakIndex; Scope.Peak = CwScope.Peak = Vm.PeakSel;
            _scopeDisplayOptionsRestored = true;
            TunedCalloutCheck.IsChecked = TunedFrequencyCalloutSetting.Enabled;
            DxSpotOverlayCheck.IsChecked = DxScopeOverlaySetting.Enabled;
            Scope.DxSpots = CwScope.DxSpots = Vm.Cluster.Spots;
            MeterFaceCombo.SelectedIndex = (int)MeterFaceSetting.Style;
            TsDialCombo.SelectedIndex = (int)MeterFaceSetting.TsDial;
            ObsidianMeterCombo.SelectedIndex = (int)MeterFaceSetting.GlassThemeFace;
            MeterFaceSetting.Changed += () =>
            {
                // Queued through the dispatcher, so the combos are updated on the UI thread after
                // the current handler returns, whichever thread raised Changed.
                Dispatcher.BeginInvoke(() =>
                {
                    TsDialCombo.SelectedIndex = (int)MeterFaceSetting.TsDial;
                    ObsidianMeterCombo.SelectedIndex = (int)MeterFaceSetting.GlassThemeFace;
                });
            };
            PassbandStyleCombo.SelectedIndex = (int)PassbandStyleSetting.Style;
            GlassOpacitySlider.Value = PassbandStyleSetting.GlassOpacityPercent;
            GlassOpacityText.Text = PassbandStyleSetting.GlassOpacityPercent + "%";
            RainSpeedSlider.Value = MatrixRainSetting.SpeedPercent;
            RainIntensitySlider.Value = MatrixRainSetting.IntensityPercent;
            ApplyTsLayout();
            ApplyLogMapView();
            Scope.PresentationFps = CwScope.PresentationFps = RenderFrameRateSetting.Fps;
            // Exactly 30 fps selects the first entry, and any other rate selects the second.
            UiFpsCombo.SelectedIndex = Scope.PresentationFps == 30 ? 0 : 1;
            Scope.LayeredRenderer = CwScope.LayeredRenderer = RenderFrameRateSetting.LayeredRenderer;
            EndPttKeyCapture();
            VfoTopGrid.SizeChanged += (_, _) => ResizeMeterColumn();
            RightPanel.SizeChanged += (_, _) => UpdateMainLayoutWidth();
            // The CW layout turns compact below 450 px of height and back above 510 px;
            // heights in between keep the current state (hysteresis).
            CwLayout.SizeChanged += (_, e) => {
                // A zero height, for example while the layout is collapsed, is ignored and leaves
                // the state alone. A height of 440 turns compact mode on, 520 turns it off, and
                // 480 keeps whichever state is current.
                if (e.NewSize.Height <= 0) return;
                if (e.NewSize.Height < 450) Vm.IsCwCompact = true;
                else if (e.NewSize.Height > 510) Vm.IsCwCompact = false;
            };
            // Fitted once from the work area now and again without arguments once the window
            // handle exists.
            ApplyFitToScreenScale(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            // SystemEvents is static and holds its subscribers, so the handler is removed on
            // Closed so that it no longer refers to the closed window.
            Closed += (_, _) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            // The DWM dark-title-bar attribute needs the native window handle, which first exists
            // at SourceInitialized.
            SourceInitialized += (_, _) => { ApplyFitToScreenScale(); var hwnd = new WindowInteropHelper(this).Handle; int dark = 1; DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int)); };
            // Aborts any scope-centre sync still queued before turning off Direct3D on both scopes
            // and shutting down audio.
            Closed += (_, _) => { _scopeCenterSyncOperation?.Abort(); _scopeCenterSyncOperation = null; Scope.Direct3DEnabled = CwScope.Direct3DEnabled = false; Vm.ShutdownAudio(); };
            PreviewMouseWheel += Window_PreviewMouseWheel;
            PreviewMouseDown += ClearTextFocusOnOutsideClick;
            // Tab changed: no TextBox may keep keyboard focus (type-and-Enter must never reach it).
            Vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.ActiveTab)) ReleaseTextFocus(); };
            // Radio frequency updates follow into the VFO boxes until the user starts typing.
            Vm.PropertyChanged += (_, e) =>
            {
                // Each box gets a getter rather than a value, so it reads the display text at the
                // moment it follows.
                if (e.PropertyName == nameof(MainViewModel.VfoADisplay)) FollowRadioUntilTyping(VfoAFrequency, () => Vm.VfoADisplay);
                else if (e.PropertyName == nameof(MainViewModel.VfoBDisplay)) FollowRadioUntilTyping(VfoBFrequency, () => Vm.VfoBDisplay);
            };
            // A call clicked in the decoder compare window becomes the working call.
            CwDecoderCompareWindow.CallClicked = call => Vm.SelectWorkingCall(call);
            // In CW mode, with the option on, unmodified F1–F12 play the PC CW memories
            // (unless the key is being captured as, or already is, the PTT key).
            PreviewKeyDown += (_, e) =>
            {
                var fKey = RealKey(e);
                // Any handler that already consumed the key, such as the PTT handler added
                // earlier, wins. Modified keys, keys outside F1–F12, and any key being captured as
                // or already set as PTT are also left alone.
                if (e.Handled || !Vm.CwModeActive || !Vm.FunctionKeysSendCwMemories
                    || fKey is < Key.F1 or > Key.F12 || Keyboard.Modifiers != ModifierKeys.None
                    || _capturingPttKey || PttKey.Matches(fKey)) return;
                // F1 through F12 are consecutive Key values, so F3 minus F1 gives memory index 2.
                Vm.PlayPcCwMemoryKey(fKey - Key.F1);
                e.Handled = true;
            };
            // F1 opens the user guide unless already handled or used as the PTT key.
            PreviewKeyDown += (_, e) =>
            {
                // Added after the memory handler, so in CW mode with function-key memories on, F1
                // is already handled and plays memory 0 instead of opening the guide.
                if (e.Key == Key.F1 && !e.Handled && !_capturingPttKey && !PttKey.Matches(Key.F1)) { e.Handled = true; UserGuideWindow.ShowGuide(); }
            };
            // Left/right Ctrl feed the paddle when it is set to use the Ctrl keys.
            PreviewKeyDown += (_, e) =>
            {
                if (Vm.Paddle.UsesCtrlKeys && e.Key is Key.LeftCtrl or Key.RightCtrl)
                {
                    // Auto-repeats are still marked handled but are not forwarded, so holding Ctrl
                    // presses the paddle only once.
                    if (!e.IsRepeat) Vm.Paddle.CtrlKey(e.Key == Key.LeftCtrl, true);
                    e.Handled = true;
                }
            };
            PreviewKeyUp += (_, e) =>
            {
                if (Vm.Paddle.UsesCtrlKeys && e.Key is Key.LeftCtrl or Key.RightCtrl) { Vm.Paddle.CtrlKey(e.Key == Key.LeftCtrl, false); e.Handled = true; }
            };
            // Both Ctrl sides are released together, because a key-up that arrives while another
            // window has focus never reaches this handler.
            Deactivated += (_, _) => Vm.Paddle.ReleaseCtrlKeys();   // don't leave a phantom dit/dah on focus loss
            // Escape stops every TX (and sweep/tune) path.
            PreviewKeyDown += (_, e) =>
            {
                // Runs only when Escape is still unhandled, so an Escape used to close the
                // propagation popup leaves transmit running.
                if (e.Key == Key.Escape && !e.Handled)
                {
                    _shiftPtt.Release();
                    Vm.KeyboardCw.Stop();
                    Vm.Paddle.Stop();
                    Vm.VoiceKeyer.Stop();
                    Vm.CancelCwMemoryPlayback();
                    Vm.SwrSweep.Abort();
                    Vm.Tune.Stop();
                    Vm.Wspr.Stop();
                }
            };
            Loaded += (_, _) => StartupTrace.Mark("window Loaded");
            ContentRendered += (_, _) => StartupTrace.Mark("first frame rendered");
            Loaded += (_, _) =>
            {
                // The view model's property handler and all the scope wiring below are attached
                // only once the window has loaded.
                Vm.PropertyChanged += Vm_PropertyChanged;
                Scope.FrequencyClicked += hz => Vm.TuneScopeClick(hz);Scope.BandpassFrequencyDesired += Vm.TuneBandpassDrag;Scope.WindowPanned += left => Vm.PanScope(left);Scope.FrequencyAndWindowCommitted += (hz, left) => Vm.TuneAndPanActive(hz, left);
                CwScope.FrequencyClicked += hz => Vm.TuneScopeClick(hz);CwScope.BandpassFrequencyDesired += Vm.TuneBandpassDrag;CwScope.WindowPanned += left => Vm.PanScope(left);CwScope.FrequencyAndWindowCommitted += (hz, left) => Vm.TuneAndPanActive(hz, left);
                // A seam dragged on either scope is saved and mirrored to the other one
                // (onto the main scope only outside the flex layout).
                Scope.SeamDragged += seam => { ScopeLayoutSetting.SetSeam(seam); CwScope.SpectrumSeam = seam; };CwScope.SeamDragged += seam => { ScopeLayoutSetting.SetSeam(seam); if (!Vm.IsFlexLayout) Scope.SpectrumSeam = seam; };CwScope.SpectrumSeam = ScopeLayoutSetting.Seam ?? 0.41999998688697815;
                // DX spot tuning latches the viewport until the scope viewport changes.
                Vm.DxSpotTuning += LatchDxViewport;Vm.ScopeViewportChanging += ReleaseDxViewport;
                // Re-anchoring is handled separately from the DX-spot latch, which is released
                // when the viewport starts changing.
                Vm.ScopeViewportReanchoring += ReanchorScopeViewport;
                // Activating a DX spot on either scope tunes to it.
                Scope.DxSpotActivated += Vm.TuneToSpot;
                CwScope.DxSpotActivated += Vm.TuneToSpot;
                // The receive-filter display edits passband, notch and contour.
                RxFilterDisplay.PassbandChanged += Vm.SetReceivePassbandFromDisplay;
                RxFilterDisplay.NotchFrequencyChanged += value => Vm.NotchFrequency.Value = value;
                RxFilterDisplay.ContourFrequencyChanged += value => Vm.ContourFrequency.Value = value;
                // Both scopes share one crosshair cursor instance.
                Scope.Cursor = CwScope.Cursor = ScopeCrosshairCursor.Cursor;
                Scope.KeepTunedCentred = CwScope.KeepTunedCentred = Vm.KeepTunedFrequencyCentred;
                MemoryMenuBuilder.Populate(MemoryMenu, Vm);
                Scope.Demo = false; CwScope.Demo = false;
                Vm.ScopeCaptured += Scope.CaptureHistory; Vm.ScopeCaptured += CwScope.CaptureHistory;
                // Per frame, the transmit state is set before the frame reaches either scope. The
                // filter display uses the active VFO, or the frame's centre when that is null; the
                // pan is acknowledged at the scope's current left edge, and the marker is synced
                // last.
                Vm.ScopeFrame += d => { SetScopeTransmitting(Vm.IsTx); Scope.PushCaptured(d); CwScope.PushCaptured(d); RxFilterDisplay.PushSpectrum(d, Vm.ActiveVfoHz ?? d.CenterHz); Scope.AcknowledgePan(Scope.WinLeftHz); SyncScopeMarker(); };
                Vm.TransmitScopeFrame += d => { Scope.PushTransmitFrame(d); CwScope.PushTransmitFrame(d); };
                SyncScopeCenter();
                var args = Environment.GetCommandLineArgs();
                // Direct3D is enabled only after every frame handler is attached.
                Scope.Direct3DEnabled = true; CwScope.Direct3DEnabled = true;
                var statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                // Baselines are taken before the timer starts, so the first tick measures about
                // one second of activity.
                long previousRows = Scope.History.Sequence;
                var previousScope = ActiveScope()!; long previousPresented = previousScope.PresentedFrames;
                long previousTick = System.Diagnostics.Stopwatch.GetTimestamp();
                statusTimer.Tick += (_, _) =>
                {
                    long rows = Scope.History.Sequence;
                    var activeScope = ActiveScope()!;
                    // When the active scope changes, the frame baseline is reset to the new
                    // scope's counter; without this, one tick would subtract counters from two
                    // different scopes.
                    if (activeScope != previousScope) { previousScope = activeScope; previousPresented = activeScope.PresentedFrames; }
                    long presented = activeScope.PresentedFrames;
                    long tick = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Elapsed time is in seconds with a 1 ms floor, so division is never by zero.
                    // For example, 30 new rows over 1.02 s shows 29 fps.
                    double elapsed = Math.Max(.001, (double)(tick - previousTick) / System.Diagnostics.Stopwatch.Frequency);
                    string latency = activeScope.Direct3DEnabled ? $"   Frame {activeScope.UploadLatencyMs:0} ms" : "";
                    // RF fps counts new history rows and UI fps counts presented frames. Math.Max
                    // keeps UI fps from going negative.
                    PerformanceStatus.Text = $"{(Vm.IsMock ? "DEMO" : "RF")} {(rows - previousRows) / elapsed:0} fps   UI {Math.Max(0, presented - previousPresented) / elapsed:0} fps{latency}   {DateTime.Now:dd/MM/yyyy  HH:mm:ss}";
                    previousRows = rows; previousPresented = presented; previousTick = tick;
                    if (activeScope.GpuError != null) PerformanceStatus.Text += "   GPU: " + activeScope.GpuError;
                    // Only the first line of a multi-line renderer error is shown.
                    if (activeScope.LayeredError != null) PerformanceStatus.Text += "   Renderer: " + activeScope.LayeredError.Split('\n')[0];
                };
                statusTimer.Start();
                Closed += (_, _) => statusTimer.Stop();
                // The command line overrides the saved layered-renderer setting applied in the
                // constructor.
                if (args.Contains("--legacy")) Scope.LayeredRenderer = CwScope.LayeredRenderer = false;
                if (args.Contains("--mock")) { Vm.ConnectMock(); Scope.Demo = CwScope.Demo = true; }
                // The capture, scope-only and connect switches form an else-if chain, so only the
                // first one present takes effect.
                if (args.FirstOrDefault(w => w.StartsWith("--capture-scope=", StringComparison.Ordinal)) is { } capture)
                {
                    // For "--capture-scope=out.png" the path is "out.png", and the status text
                    // goes to "out.png.txt".
                    string capturePath = capture["--capture-scope=".Length..];
                    // The capture waits 6 s after load and then closes the window whether the
                    // capture succeeded or failed; on failure the exception text goes to the .txt
                    // file.
                    var captureTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                    captureTimer.Tick += async (_, _) => {
                        captureTimer.Stop();
                        try {
                            var (w, h, px) = await Scope.CaptureGpuPixels();
                            // Bgra32 uses four bytes per pixel, so each row's stride is the width
                            // times 4.
                            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
                            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
                            using var fs = System.IO.File.Create(capturePath); enc.Save(fs);
                            System.IO.File.WriteAllText(capturePath + ".txt", PerformanceStatus.Text);
                        } catch (Exception ex) { System.IO.File.WriteAllText(capturePath + ".txt", ex.ToString()); }
                        Close();
                    };
                    captureTimer.Start();
                }
                else if (args.Contains("--scope-only")) Vm.StartScopeOnly();
                else if (args.Contains("--connect")) Vm.AutoConnect();
                // First launch (or --setup) → guided setup wizard (modal, before anything else happens).
                if (!args.Contains("--mock") && !args.Contains("--scope-only") && !args.Contains("--skip-setup")
                    && (!Vm.SetupComplete || args.Contains("--setup")))
                {
                    // ShowDialog blocks inside the queued callback, so the freeware announcement
                    // appears only after the wizard closes.
                    Dispatcher.BeginInvoke(() => { new SetupWizard(Vm) { Owner = this }.ShowDialog(); ShowFreewareAnnouncementOnce(); });
                    // Returning here skips the update check, the unclean-shutdown offer and the
                    // contribution appeal for this launch.
                    return;
                }
                // Not awaited, so the Loaded handler goes on without waiting for the check.
                CheckForUpdatesQuietlyAsync();
                // ContextIdle ranks above ApplicationIdle, so these two prompts run before the
                // contribution appeal queued below.
                Dispatcher.BeginInvoke(ShowFreewareAnnouncementOnce, DispatcherPriority.ContextIdle);
                Dispatcher.BeginInvoke(OfferUncleanShutdownReport, DispatcherPriority.ContextIdle);
                // Evaluated only so the property getter runs; the returned value is discarded.
                _ = ProblemReport.Uploader;
                // If the user accepts the appeal, the tab panel is expanded, the "rec" tab is
                // opened and the how-to is shown.
                Dispatcher.BeginInvoke(() => CwContributionAppealWindow.ShowIfDue(this, Vm.CwContribution,
                    () => { Vm.TabPanelCollapsed = false; Vm.ActiveTab = "rec"; Vm.CwContribution.ShowHowTo(); }),
                    DispatcherPriority.ApplicationIdle);
            };
        }
    }
}
