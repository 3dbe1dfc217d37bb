/*
 * Connects the main window's WPF controls to their handler methods in one place. WireLayoutEvents
 * subscribes the named elements, and small helpers attach one shared handler set to controls that
 * behave alike: press-and-hold PTT buttons, editable VFO frequency boxes, the CW decode text and
 * the CW spot button. Because each += adds a separate subscription, running WireLayoutEvents twice
 * would make every handler fire twice per event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using FT710Remote.Infrastructure;
using FT710Remote.Logbook;
using FT710Remote.Propagation;
using FT710Remote.Scope;
using FT710Remote.Wspr;

namespace FT710Remote
{
    public partial class MainWindow
    {
        /// <summary>
        /// Attaches the event handlers of the named layout elements.
        /// </summary>
        private void WireLayoutEvents()
        {
            ChromeMinButton.Click += Minimize_Click;
            ChromeMaxButton.Click += Maximize_Click;
            ChromeCloseButton.Click += Close_Click;
            TabPanelToggle.Click += TabPanelToggle_Click;
            PttKeyButton.Click += PttKey_Click;
            // Both key buttons share PttKey_Click on Click; the press-and-hold PTT wiring comes
            // separately through AttachPttHandlers.
            WsPttKeyButton.Click += PttKey_Click;
            AttachPttHandlers(WsPttButton);

            PaletteCombo.SelectionChanged += Palette_Changed;
            PassbandStyleCombo.SelectionChanged += PassbandStyle_Changed;
            GlassOpacitySlider.ValueChanged += GlassOpacity_Changed;
            // One handler serves both rain sliders, so it can be called with either slider as
            // sender.
            RainSpeedSlider.ValueChanged += MatrixRain_Changed;
            RainIntensitySlider.ValueChanged += MatrixRain_Changed;
            AveragingCombo.SelectionChanged += LocalScope_Changed;
            ContrastCombo.SelectionChanged += LocalScope_Changed;

            // A CheckBox raises Checked or Unchecked but no single change event, so both are
            // subscribed to run the handler on either transition.
            GridOption.Checked += ScopeOptions_Changed;
            GridOption.Unchecked += ScopeOptions_Changed;
            // Checked and Unchecked also fire when IsChecked is set from code, while Click fires
            // only on user interaction, so on a user click GridOption_Click runs after
            // ScopeOptions_Changed.
            GridOption.Click += GridOption_Click;
            AxisOption.Checked += ScopeOptions_Changed;
            AxisOption.Unchecked += ScopeOptions_Changed;
            ScaleAtSeamOption.Checked += ScopeOptions_Changed;
            ScaleAtSeamOption.Unchecked += ScopeOptions_Changed;
            ScaleAtSeamOption.Click += ScaleAtSeam_Click;
            // Only Click is subscribed here, so setting IsChecked from code does not reach
            // SolidSpectrum_Click.
            SolidSpectrumOption.Click += SolidSpectrum_Click;
            SolidDepthSlider.ValueChanged += SolidDepth_Changed;
            SolidColoursCombo.SelectionChanged += SolidColours_Changed;
            SolidLiveFloorOption.Click += SolidLiveFloor_Click;
            TxMountainOption.Click += TxMountain_Click;
            FillOption.Checked += ScopeOptions_Changed;
            FillOption.Unchecked += ScopeOptions_Changed;
            ShadowOption.Checked += ScopeOptions_Changed;
            ShadowOption.Unchecked += ScopeOptions_Changed;
            NightSkyCheck.Checked += NightSky_Changed;
            NightSkyCheck.Unchecked += NightSky_Changed;
            TunedCalloutCheck.Checked += TunedCallout_Changed;
            TunedCalloutCheck.Unchecked += TunedCallout_Changed;
            DxSpotOverlayCheck.Checked += DxSpotOverlay_Changed;
            DxSpotOverlayCheck.Unchecked += DxSpotOverlay_Changed;

            ThemeCombo.SelectionChanged += Theme_Changed;
            MeterFaceCombo.SelectionChanged += MeterFace_Changed;
            TsDialCombo.SelectionChanged += TsDial_Changed;
            ObsidianMeterCombo.SelectionChanged += ObsidianMeter_Changed;
            UiFpsCombo.SelectionChanged += UiFps_Changed;
            UiFontCombo.SelectionChanged += UiFont_Changed;
            UiFontSizeSlider.ValueChanged += UiFontSize_Changed;

            // These effect sliders all share ScopeEffectSlider_Changed, which receives the moved
            // slider as sender.
            BaselineGlowSlider.ValueChanged += ScopeEffectSlider_Changed;
            BaselineHazeSlider.ValueChanged += ScopeEffectSlider_Changed;
            BaselineCoreSlider.ValueChanged += ScopeEffectSlider_Changed;
            SignalGlowSlider.ValueChanged += ScopeEffectSlider_Changed;
            PersistenceSlider.ValueChanged += ScopeEffectSlider_Changed;
            SignalShineSlider.ValueChanged += ScopeEffectSlider_Changed;
            SignalBloomSlider.ValueChanged += ScopeEffectSlider_Changed;
            CoreBrightnessSlider.ValueChanged += ScopeEffectSlider_Changed;
            EdgeGlowSlider.ValueChanged += ScopeEffectSlider_Changed;
            BaselineGlowCheck.Checked += ScopeEffectToggle_Changed;
            BaselineGlowCheck.Unchecked += ScopeEffectToggle_Changed;
            SignalLightingCheck.Checked += ScopeEffectToggle_Changed;
            SignalLightingCheck.Unchecked += ScopeEffectToggle_Changed;
            PersistenceCheck.Checked += ScopeEffectToggle_Changed;
            PersistenceCheck.Unchecked += ScopeEffectToggle_Changed;
            LightningCheck.Checked += ScopeEffectToggle_Changed;
            LightningCheck.Unchecked += ScopeEffectToggle_Changed;
            // The persistence and lightning sliders join the same shared slider handler as the
            // glow and shine sliders above.
            PersistenceTimeSlider.ValueChanged += ScopeEffectSlider_Changed;
            PersistenceThresholdSlider.ValueChanged += ScopeEffectSlider_Changed;
            LightningStrengthSlider.ValueChanged += ScopeEffectSlider_Changed;
            LightningFrequencySlider.ValueChanged += ScopeEffectSlider_Changed;

            DevResetPalette.Click += DevResetPalette_Click;
            DevWfFloorSlider.ValueChanged += DevWaterfallSlider_Changed;
            DevWfBlackSlider.ValueChanged += DevWaterfallSlider_Changed;
            DevResetWaterfall.Click += DevResetWaterfall_Click;
            // Anti-aliasing and colour dither share DevTraceQuality_Changed, each subscribed on
            // both Checked and Unchecked.
            DevTraceAaCheck.Checked += DevTraceQuality_Changed;
            DevTraceAaCheck.Unchecked += DevTraceQuality_Changed;
            DevTraceCoreSlider.ValueChanged += DevTraceCore_Changed;
            DevColourDitherCheck.Checked += DevTraceQuality_Changed;
            DevColourDitherCheck.Unchecked += DevTraceQuality_Changed;
            DevWaterfallSamplingCombo.SelectionChanged += DevWaterfallSampling_Changed;
            DevRedSlider.ValueChanged += DevColourSlider_Changed;
            DevGreenSlider.ValueChanged += DevColourSlider_Changed;
            DevBlueSlider.ValueChanged += DevColourSlider_Changed;
            // The hex entry is handled both on key presses and on loss of keyboard focus.
            DevHexBox.KeyDown += DevHexBox_KeyDown;
            DevHexBox.LostKeyboardFocus += DevHexBox_LostFocus;

            // CwStepCombo, StepCombo and FlexStepCombo all feed the same Step_Changed handler.
            CwStepCombo.SelectionChanged += Step_Changed;
            AttachCwDecodeHandlers(CwDecodeText);
            AttachCwSpotHandlers(CwSpotButton);

            // AddHandler on the host catches the bubbling ButtonBase.ClickEvent from every button
            // inside FlexCardHost, so those buttons need no subscription of their own.
            FlexCardHost.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(FlexCardHost_ButtonClick));

            // The card itself takes click and wheel, while its frequency TextBox gets the separate
            // editing handler set.
            VfoACard.MouseLeftButtonDown += VfoA_Click;
            VfoACard.MouseWheel += VfoA_Wheel;
            AttachVfoFrequencyHandlers(VfoAFrequency);
            VfoBCard.MouseLeftButtonDown += VfoB_Click;
            VfoBCard.MouseWheel += VfoB_Wheel;
            AttachVfoFrequencyHandlers(VfoBFrequency);

            StepCombo.SelectionChanged += Step_Changed;
            OscTimeCombo.SelectionChanged += OscTime_Changed;
            OscGainCombo.SelectionChanged += OscGain_Changed;

            AttachPttHandlers(PttButton);

            // This box shares the focus, key and text handlers with the VFO boxes but uses its own
            // pointer and wheel handlers, so it is wired by hand instead of through
            // AttachVfoFrequencyHandlers.
            FlexTxFlagFrequency.GotKeyboardFocus += VfoFrequency_GotFocus;
            FlexTxFlagFrequency.LostKeyboardFocus += VfoFrequency_LostFocus;
            FlexTxFlagFrequency.PreviewKeyDown += VfoFrequency_KeyDown;
            FlexTxFlagFrequency.PreviewTextInput += VfoFrequency_TextInput;
            FlexTxFlagFrequency.PreviewMouseLeftButtonDown += FlexTxFrequency_PointerDown;
            FlexTxFlagFrequency.PreviewMouseWheel += FlexTxFrequency_Wheel;
            AttachVfoFrequencyHandlers(FlexFlagFrequency);

            FlexStepCombo.SelectionChanged += Step_Changed;
            // Subscribing both Checked and Unchecked makes FlexCwBox_Toggled run on every state
            // change of the toggle.
            FlexCwOptsToggle.Checked += FlexCwBox_Toggled;
            FlexCwOptsToggle.Unchecked += FlexCwBox_Toggled;
        }

        /// <summary>
        /// Uses the tunnelling Preview events because ButtonBase marks MouseLeftButtonDown as
        /// handled, so a plain += subscription to the bubbling event would not be raised.
        /// MouseLeave goes to a separate handler from the release.
        /// </summary>
        private void AttachPttHandlers(Button button)
        {
            button.PreviewMouseLeftButtonDown += Ptt_Down;
            button.PreviewMouseLeftButtonUp += Ptt_Up;
            button.MouseLeave += Ptt_Leave;
        }

        /// <summary>
        /// The Preview form of left-button-up is used because TextBox consumes mouse button events
        /// for its own caret and selection handling.
        /// </summary>
        private void AttachCwDecodeHandlers(TextBox box)
        {
            box.PreviewMouseLeftButtonUp += CwDecodeText_Click;
            box.MouseDoubleClick += CwDecodeText_DoubleClick;
            box.TextChanged += CwDecodeText_TextChanged;
        }

        /// <summary>
        /// MouseLeave is routed to CwSpot_Up, the same handler as release, so leaving the button
        /// goes through the same code path as letting go of it.
        /// </summary>
        private void AttachCwSpotHandlers(Button button)
        {
            button.PreviewMouseLeftButtonDown += CwSpot_Down;
            button.PreviewMouseLeftButtonUp += CwSpot_Up;
            button.MouseLeave += CwSpot_Up;
        }

        /// <summary>
        /// PreviewKeyDown and PreviewTextInput reach the handlers before the TextBox applies a key
        /// or inserts text, which lets them act on input before it reaches the box.
        /// </summary>
        private void AttachVfoFrequencyHandlers(TextBox box)
        {
            box.GotKeyboardFocus += VfoFrequency_GotFocus;
            box.LostKeyboardFocus += VfoFrequency_LostFocus;
            box.PreviewKeyDown += VfoFrequency_KeyDown;
            box.PreviewTextInput += VfoFrequency_TextInput;
            box.PreviewMouseLeftButtonDown += VfoFrequency_PointerDown;
            box.PreviewMouseWheel += VfoFrequency_Wheel;
        }

        /// <summary>
        /// Each Thumb routes drag start, movement and completion to the shared FlexThumb handlers.
        /// </summary>
        private void AttachFlexThumbHandlers(Thumb thumb)
        {
            thumb.DragStarted += FlexThumb_DragStarted;
            thumb.DragDelta += FlexThumb_DragDelta;
            thumb.DragCompleted += FlexThumb_DragCompleted;
        }

        /// <summary>
        /// The Preview wheel event reaches Slider_Wheel before the slider or an enclosing
        /// ScrollViewer can handle the wheel.
        /// </summary>
        private void AttachSliderWheel(Slider slider)
        {
            slider.PreviewMouseWheel += Slider_Wheel;
        }

        /// <summary>
        /// Gives the passed Border the shared Scope_Wheel handler through the tunnelling Preview
        /// wheel event.
        /// </summary>
        private void AttachScopeWheel(Border border)
        {
            border.PreviewMouseWheel += Scope_Wheel;
        }
    }
}
