/*
 * Routes appearance, layout and input-control changes from the main window's controls into
 * view-model calls and static settings objects. It also switches the VFO and meter area between
 * layouts, captures and applies the PTT key, moves keyboard focus off text editors, and fills the
 * developer panels for scope trace quality, palette endpoints and waterfall tuning. Each Load
 * method sets a loading flag inside try/finally, so the change handlers its assignments fire
 * return without writing the values back. Many handlers return until the window is loaded or
 * initialised, because XAML can raise change events while named controls are still null. After a
 * palette or waterfall change, both Scope and CwScope are refreshed so the new look shows at once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Numerics;
using FT710Remote.Cat;
using FT710Remote.Infrastructure;
using FT710Remote.Input;
using FT710Remote.Scope;
using FT710Remote.Themes;
using FT710Remote.ViewModels;
using Microsoft.Win32;

namespace FT710Remote;

public partial class MainWindow : Window
{
    /// <summary>
    /// The button's Tag holds the preamp value as text; a Tag that is missing or is not an integer
    /// is ignored. For example, Tag "1" calls ApplyPreamp(1).
    /// </summary>
    private void Preamp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string s } && int.TryParse(s, out int v))
        {
            Vm.ApplyPreamp(v);
        }
    }

    /// <summary>
    /// Same Tag parsing as the preamp buttons; an attenuator button without an integer Tag does
    /// nothing.
    /// </summary>
    private void Att_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string s } && int.TryParse(s, out int v))
        {
            Vm.ApplyAttenuator(v);
        }
    }

    /// <summary>
    /// The menu item's Tag names the tab. After ActiveTab is set the panel is expanded, so the
    /// chosen tab is visible even if the panel was collapsed.
    /// </summary>
    private void NavigateTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tab })
        {
            Vm.ActiveTab = tab;
            Vm.TabPanelCollapsed = false;
        }
    }

    private void TabPanelToggle_Click(object sender, RoutedEventArgs e) => Vm.TabPanelCollapsed = !Vm.TabPanelCollapsed;

    /// <summary>
    /// Only clicks whose OriginalSource is a RadioButton reopen the panel; other clicks raised
    /// inside the strip leave the collapsed state as it is.
    /// </summary>
    private void TabStrip_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is RadioButton)
        {
            Vm.TabPanelCollapsed = false;
        }
    }

    /// <summary>
    /// ShowDialog is modal with this window as owner, so the call blocks until the wizard closes.
    /// </summary>
    private void OpenSetup_Click(object sender, RoutedEventArgs e) => new SetupWizard(Vm) { Owner = this }.ShowDialog();

    /// <summary>
    /// Show is modeless, so each click opens another traffic window over the same CatTraffic
    /// source.
    /// </summary>
    private void ViewCatTraffic_Click(object sender, RoutedEventArgs e)
        => new CatTrafficWindow(Vm.CatTraffic) { Owner = this }.Show();

    // Normalise a key event to the logical key. WPF reports the Alt-combination as Key.System.
    private static Key RealKey(KeyEventArgs e) => e.Key == Key.System ? e.SystemKey : e.Key;

    // A text box/combo in this window.
    private static bool IsTextEditor(object? o) => o is TextBoxBase or PasswordBox
        || o is ComboBox { IsEditable: true };
    /// <summary>
    /// Walks from the element toward the root and returns true at the first text editor. Visual and
    /// Visual3D nodes are climbed through the visual tree and other objects, such as content
    /// elements, through the logical tree. A null start returns false.
    /// </summary>
    private static bool IsWithinTextEditor(DependencyObject? o)
    {
        while (o != null)
        {
            if (IsTextEditor(o))
            {
                return true;
            }

            o = o is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(o)
                : LogicalTreeHelper.GetParent(o);
        }

        return false;
    }

    /// <summary>
    /// Does nothing unless a text editor holds keyboard focus. Otherwise it makes FocusSink the
    /// window's focused element and gives it keyboard focus, which ends editing in the box.
    /// </summary>
    private void ReleaseTextFocus()
    {
        if (!IsTextEditor(Keyboard.FocusedElement))
        {
            return;
        }

        FocusManager.SetFocusedElement(this, FocusSink);
        FocusSink.Focus();
        Keyboard.Focus(FocusSink);
    }

    /// <summary>
    /// A click anywhere outside a text editor releases its focus. Clicks on parts inside an
    /// editor's template keep focus, because the upward walk reaches the editor.
    /// </summary>
    private void ClearTextFocusOnOutsideClick(object sender, MouseButtonEventArgs e)
    {
        if (!IsTextEditor(Keyboard.FocusedElement))
        {
            return;
        }

        if (!IsWithinTextEditor(e.OriginalSource as DependencyObject))
        {
            ReleaseTextFocus();
        }
    }

    /// <summary>
    /// Capture mode is checked first, so while a new PTT key is being chosen every key, including
    /// the current PTT key, goes to CapturePttKey. Keys that are not the PTT key return without
    /// being marked handled.
    /// </summary>
    private void ShiftPtt_Down(object sender, KeyEventArgs e)
    {
        Key key = RealKey(e);

        if (_capturingPttKey)
        {
            CapturePttKey(key, e);
            return;
        }

        if (!PttKey.Matches(key))
        {
            return;
        }

        // A keystroke into a text box or combo is the operator typing, not a PTT request.
        bool inTextField = IsTextEditor(Keyboard.FocusedElement);

        // Ctrl, Alt or Windows held with the key is a refusal, bar the PTT key's own modifier.
        System.Windows.Input.ModifierKeys wanted = ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows;
        // Example: if the PTT key carries Ctrl, wanted becomes Alt|Windows, so holding Ctrl keeps
        // PTT armed while holding Alt or Windows disarms it.
        if (PttKey.IsCtrl)
        {
            wanted &= ~ModifierKeys.Control;
        }

        if (PttKey.IsAlt)
        {
            wanted &= ~ModifierKeys.Alt;
        }

        // Every condition must hold to arm transmit. A disarmed press is still passed to
        // _shiftPtt, which decides whether to consume it; e.Handled is set only when Press returns
        // true, so other keys reach the focused control.
        bool armed = Vm.IsConnected
            && !Vm.PttPressBlocked
            && Vm.CanPtt
            && Vm.VoiceKeyer.IsIdle
            && (Keyboard.Modifiers & wanted) == 0;

        if (_shiftPtt.Press(armed, e.IsRepeat, inTextField))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The IsLoaded check stops the initial XAML selection from overwriting the stored style, and
    /// index -1 (no selection) is ignored. The combo's item order must match the PassbandStyle enum
    /// order, because the index is cast to it.
    /// </summary>
    private void PassbandStyle_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || PassbandStyleCombo.SelectedIndex < 0)
        {
            return;
        }

        PassbandStyleSetting.Style = (PassbandStyle)PassbandStyleCombo.SelectedIndex;
    }

    /// <summary>
    /// The readout updates even before load so it shows the starting slider value, but the setting
    /// is written only after load. Example: 42.6 shows "43%" and stores 43.
    /// </summary>
    private void GlassOpacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GlassOpacityText == null)
        {
            return;
        }

        GlassOpacityText.Text = $"{(int)System.Math.Round(e.NewValue)}%";
        if (!IsLoaded)
        {
            return;
        }

        PassbandStyleSetting.GlassOpacityPercent = (int)System.Math.Round(e.NewValue);
    }

    /// <summary>
    /// Both sliders share this handler, so both readouts and both settings are rewritten whichever
    /// slider moved.
    /// </summary>
    private void MatrixRain_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (RainSpeedText == null || RainIntensityText == null || RainSpeedSlider == null
            || RainIntensitySlider == null)
        {
            return;
        }

        RainSpeedText.Text = $"{(int)System.Math.Round(RainSpeedSlider.Value)}%";
        RainIntensityText.Text = $"{(int)System.Math.Round(RainIntensitySlider.Value)}%";
        if (!IsLoaded)
        {
            return;
        }

        MatrixRainSetting.SpeedPercent = (int)System.Math.Round(RainSpeedSlider.Value);
        MatrixRainSetting.IntensityPercent = (int)System.Math.Round(RainIntensitySlider.Value);
    }

    /// <summary>
    /// The index is cast to MeterFaceStyle, so the item order must follow that enum. ShowMeterFace
    /// then reapplies which meter controls are visible.
    /// </summary>
    private void MeterFace_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || MeterFaceCombo.SelectedIndex < 0)
        {
            return;
        }

        MeterFaceSetting.Style = (MeterFaceStyle)MeterFaceCombo.SelectedIndex;
        ShowMeterFace();
    }

    /// <summary>
    /// Only stores the dial face; this handler changes no visibility.
    /// </summary>
    private void TsDial_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || TsDialCombo.SelectedIndex < 0)
        {
            return;
        }

        MeterFaceSetting.TsDial = (TsDialFace)TsDialCombo.SelectedIndex;
    }

    /// <summary>
    /// The index is cast to ObsidianMeterFace. Visibility and the meter column size are then
    /// reapplied for the new face.
    /// </summary>
    private void ObsidianMeter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || ObsidianMeterCombo.SelectedIndex < 0)
        {
            return;
        }

        MeterFaceSetting.GlassThemeFace = (ObsidianMeterFace)ObsidianMeterCombo.SelectedIndex;
        ShowMeterFace();
        ResizeMeterColumn();
    }

    // Switches the VFO and meter area between the classic layout and the TS / 101 layouts.
    private void ApplyTsLayout()
    {
        // TsVfoLayout is true for either the TS or the 101 layout; later steps test it wherever
        // the two layouts are handled alike.
        TsLayout = ThemeManager.IsTsBlack;
        Dx101Layout = ThemeManager.Uses101Layout;
        TsVfoLayout = TsLayout || Dx101Layout;
        // The view model is told of the layout only when the DataContext is a MainViewModel.
        if (DataContext is MainViewModel vmModel)
        {
            vmModel.ThemeLayoutChanged(ThemeManager.IsTsBlack, ThemeManager.Uses101Layout);
        }

        // The TS and 101 layouts hide the separate meter panel.
        MeterPanel.Visibility = TsVfoLayout ? Visibility.Collapsed : Visibility.Visible;

        // The same height goes to the grid row and to both cards, so the row and the VFO A and B
        // cards stay equal.
        double vfoH = TsVfoLayout ? TsVfoHeight : ClassicVfoHeight;
        VfoTopGrid.RowDefinitions[0].Height = new GridLength(vfoH);
        VfoACard.Height = vfoH;
        VfoBCard.Height = vfoH;

        // The TS and 101 layouts pad the cards their own way; otherwise the style's padding applies.
        foreach (var card in new[] { VfoACard, VfoBCard })
        {
            // A local Padding value overrides the style. Outside the TS/101 layouts, ClearValue
            // removes it so the style's padding returns.
            if (TsVfoLayout)
            {
                card.Padding = new Thickness(8, 4, 8, 5);
            }
            else
            {
                card.ClearValue(Border.PaddingProperty);
            }
        }

        // These run after the layout flags and heights are set, because they read TsVfoLayout and
        // TsLayout.
        ShowMeterFace();
        ResizeMeterColumn();
        ApplyFlexLayout();
        UpdateFlexFlag();
    }

    // Shows the meter face chosen for the current layout.
    private void ShowMeterFace()
    {
        // In the TS and 101 layouts, bars and analog are both false, so DialMeters is shown
        // whatever style is stored. Example: Style=Bars with TsVfoLayout true shows DialMeters.
        MeterFaceStyle face = MeterFaceSetting.Style;
        bool bars = !TsVfoLayout && face == MeterFaceStyle.Bars;
        bool analog = !TsVfoLayout && face == MeterFaceStyle.Analog;

        BarMeters.Visibility = bars ? Visibility.Visible : Visibility.Collapsed;
        AnalogMeter.Visibility = analog ? Visibility.Visible : Visibility.Collapsed;
        DialMeters.Visibility = bars || analog ? Visibility.Collapsed : Visibility.Visible;

        TsDialCombo.Visibility = TsLayout ? Visibility.Visible : Visibility.Collapsed;

        // The Obsidian meter choice applies only to the 101 layout.
        bool obsidian = TsVfoLayout && ThemeManager.Uses101Layout;
        ObsidianMeterCombo.Visibility = obsidian ? Visibility.Visible : Visibility.Collapsed;
        // Setting SelectedIndex raises ObsidianMeter_Changed, which calls this method again. The
        // inequality check makes that second pass leave the combo alone.
        int grabbed = (int)MeterFaceSetting.GlassThemeFace;
        if (obsidian && ObsidianMeterCombo.SelectedIndex != grabbed)
        {
            ObsidianMeterCombo.SelectedIndex = grabbed;
        }

        // With the Bars face in the 101 layout, ObsidianBarMeter replaces TsMeter. TsMeter is set
        // Visible whenever glassBars is false, including in the classic layout.
        bool glassBars = obsidian && MeterFaceSetting.GlassThemeFace == ObsidianMeterFace.Bars;
        ObsidianBarMeter.Visibility = glassBars ? Visibility.Visible : Visibility.Collapsed;
        TsMeter.Visibility = glassBars ? Visibility.Collapsed : Visibility.Visible;
        // ReadCompressionMeter is false only in the classic layout with the dial face selected and
        // the audio workspace not active.
        Vm.ReadCompressionMeter = bars || analog || TsVfoLayout || Vm.IsAudioWorkspace;
    }

    private void EssbGuide_Click(object sender, RoutedEventArgs e)
    {
        // The guide is looked up in a Guide folder under the application's base directory.
        string path = System.IO.Path.Combine(AppContext.BaseDirectory, "Guide", "eSSB-Studio-Guide.pdf");
        try
        {
            // A missing file is thrown as FileNotFoundException, so it reaches the same message
            // box as a failure to launch the viewer.
            if (!System.IO.File.Exists(path))
            {
                throw new FileNotFoundException(path);
            }

            // Open in the default PDF viewer.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"The eSSB Studio guide could not be opened.\n\n{ex.Message}",
                "eSSB Studio guide", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ApplyWorkspaceColours()
    {
        // Blue for receive, red for transmit, taken from the theme.
        AudioWorkspace.Resources["WsBlue"] = Theme(new[] { "VfoRxText", "SliderFill", "MeterBlue" });
        AudioWorkspace.Resources["WsRed"] = Theme(new[] { "VfoTxText", "BarPeak", "MeterRed" });
    }

    private void PushWorkspaceMeters()
    {
        // Maps a raw reading of 0–255 to 0–100 and clamps the result; null gives 0. Example: 128
        // gives about 50.2, and 300 gives 100.
        static double Pct(int? raw) => raw is int r ? Math.Clamp(r / 255.0 * 100.0, 0, 100) : 0;
        WsAlcMeter.Push(Pct(Vm.AlcMeterRaw));
        WsCompMeter.Push(Pct(Vm.CompMeterRaw));
        WsPoMeter.Push(Pct(Vm.PoMeterRaw));
        WsSwrMeter.Push(Pct(Vm.SwrMeterRaw));
    }

    /// <summary>
    /// Returns when the DataContext is not the main view model or power switching is unavailable.
    /// </summary>
    private void RadioPower_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || !vm.CanSwitchRadioPower)
        {
            return;
        }

        // The direction comes from the label: text starting with "Power on" (any case) means
        // switch on, and anything else means switch off. Switching off needs confirmation, and No
        // is the default button.
        bool on = vm.RadioPowerLabel.StartsWith("Power on", System.StringComparison.OrdinalIgnoreCase);
        if (!on && MessageBox.Show(
                "Switch the radio off?\n\nIt can usually be switched back on from here, but only while it " +
                "still has standby power and the USB connection stays up. Otherwise you will need the radio's own power button.",
                "Radio power", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        vm.SetRadioPower(on);
    }

    private void PttKey_Click(object sender, RoutedEventArgs e)
    {
        // Drop any transmit the PTT key holds before capturing a new one.
        _shiftPtt.Release();
        // With the flag set, the next key-down in ShiftPtt_Down goes to CapturePttKey. Both PTT
        // key buttons show the prompt.
        _capturingPttKey = true;
        PttKeyButton.Content = "Press a key…";
        WsPttKeyButton.Content = PttKeyButton.Content;
    }

    private void CapturePttKey(Key key, KeyEventArgs e)
    {
        // Every key is swallowed while capturing, Escape too.
        e.Handled = true;

        // Escape cancels the capture and keeps the previous key.
        if (key == Key.Escape)
        {
            EndPttKeyCapture();
            return;
        }

        // Refuse keys that cannot serve as PTT.
        if (!PttKey.IsUsable(key))
        {
            // An unusable key is swallowed but capture stays on, waiting for another key.
            return;
        }

        PttKey.Set(key);
        EndPttKeyCapture();
    }

    /// <summary>
    /// Both buttons and the tooltip are reset from PttKey.Label, whether the key was changed or the
    /// capture was cancelled.
    /// </summary>
    private void EndPttKeyCapture()
    {
        _capturingPttKey = false;
        PttKeyButton.Content = PttKey.Label;
        WsPttKeyButton.Content = PttKey.Label;
        PttButton.ToolTip = $"Transmit: hold {PttKey.Label} or hold this button. Release to receive.";
    }
    /// <summary>
    /// Item Tags must hold the numeric values of SpectrumPaletteKind, because the parsed integer is
    /// cast to it. The colour popup is closed because its endpoint belongs to the previous palette.
    /// </summary>
    private void Palette_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded
            || PaletteCombo.SelectedItem is not ComboBoxItem item
            || item.Tag is not string tag
            || !int.TryParse(tag, out int val))
        {
            return;
        }

        SpectrumPaletteSetting.Kind = (SpectrumPaletteKind)val;
        Scope.RefreshTheme();
        CwScope.RefreshTheme();
        DevColourPopup.IsOpen = false;
        LoadDevPaletteControls();
    }

    /// <summary>
    /// Both loading flags are set, so DevTraceQuality and DevWaterfallSampling handlers ignore
    /// these assignments; finally clears them even if an assignment throws. The sampling combo is
    /// set by the enum's numeric value, but its handler parses item Tags by name, so item order and
    /// Tags must agree.
    /// </summary>
    private void LoadDevTraceQualityControls()
    {
        if (DevTraceAaCheck == null)
        {
            return;
        }

        _devTraceQualityLoading = true;
        _devWaterfallSamplingLoading = true;
        try
        {
            ScopeTraceQualitySetting.Values v = ScopeTraceQualitySetting.Current;
            DevTraceAaCheck.IsChecked = v.TraceAntiAlias;
            DevTraceCoreSlider.Value = v.CoreWidthPx;
            DevColourDitherCheck.IsChecked = v.ColourDither;
            DevTraceCoreValue.Text = v.CoreWidthPx.ToString("0.00", CultureInfo.InvariantCulture) + " px";
            DevWaterfallSamplingCombo.SelectedIndex = (int)WaterfallSamplingSetting.Current;
        }
        finally
        {
            _devTraceQualityLoading = false;
            _devWaterfallSamplingLoading = false;
        }
    }

    private void LoadUiFontControls()
    {
        if (UiFontCombo == null || UiFontSizeSlider == null || UiFontSizeValue == null)
        {
            return;
        }

        _uiFontLoading = true;
        try
        {
            // Picks the item whose Tag matches the stored font name, ignoring case, and falls back
            // to the first item when none matches.
            UiFontCombo.SelectedItem = UiFontCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag as string, UiFontSetting.SelectedFont, StringComparison.OrdinalIgnoreCase))
                ?? UiFontCombo.Items[0];
            UiFontSizeSlider.Value = UiFontSetting.SizePercent;
            UiFontSizeValue.Text = $"{UiFontSetting.SizePercent:0}%";
        }
        finally
        {
            _uiFontLoading = false;
        }
    }

    private void UiFont_Changed(object sender, SelectionChangedEventArgs e) => ApplyUiFontControls();

    private void UiFontSize_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        => ApplyUiFontControls();

    /// <summary>
    /// After Set, the readout shows SizePercent as the setting reports it, not the raw slider
    /// value.
    /// </summary>
    private void ApplyUiFontControls()
    {
        if (_uiFontLoading
            || UiFontCombo?.SelectedItem is not ComboBoxItem selected
            || selected.Tag is not string key
            || UiFontSizeSlider == null
            || UiFontSizeValue == null)
        {
            return;
        }

        UiFontSetting.Set(key, UiFontSizeSlider.Value);
        UiFontSizeValue.Text = $"{UiFontSetting.SizePercent:0}%";
    }

    /// <summary>
    /// Reload runs under _uiFontLoading, so the reset values are not written back through
    /// ApplyUiFontControls.
    /// </summary>
    private void ResetFontSettings_Click(object sender, RoutedEventArgs e)
    {
        UiFontSetting.Reset();
        LoadUiFontControls();
    }

    private void DevTraceQuality_Changed(object sender, RoutedEventArgs e) => ApplyDevTraceQuality();

    private void DevTraceCore_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => ApplyDevTraceQuality();

    /// <summary>
    /// Checked and ValueChanged can fire during XAML construction, hence the IsInitialized and null
    /// checks. The readout is read back from Current after Set.
    /// </summary>
    private void ApplyDevTraceQuality()
    {
        if (_devTraceQualityLoading || !IsInitialized || DevTraceAaCheck == null || DevTraceCoreSlider == null
            || DevColourDitherCheck == null || DevTraceCoreValue == null)
        {
            return;
        }

        ScopeTraceQualitySetting.Set(
            DevTraceAaCheck.IsChecked == true,
            (float)DevTraceCoreSlider.Value,
            DevColourDitherCheck.IsChecked == true);
        DevTraceCoreValue.Text =
            ScopeTraceQualitySetting.Current.CoreWidthPx.ToString("0.00", CultureInfo.InvariantCulture) + " px";
    }

    /// <summary>
    /// The item Tag is parsed as a WaterfallSamplingMode name; an unknown Tag changes nothing.
    /// </summary>
    private void DevWaterfallSampling_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_devWaterfallSamplingLoading || !IsInitialized
            || DevWaterfallSamplingCombo.SelectedItem is not ComboBoxItem item
            || item.Tag is not string tag
            || !Enum.TryParse(tag, out WaterfallSamplingMode mode))
        {
            return;
        }

        WaterfallSamplingSetting.Set(mode);
        Scope.RefreshTheme();
        CwScope.RefreshTheme();
    }

    /// <summary>
    /// Each vector component goes through SpectrumPalette.Byte before the cast to a colour channel.
    /// </summary>
    private static System.Windows.Media.Color ToColor(System.Numerics.Vector3 v) => System.Windows.Media.Color.FromRgb(
            (byte)SpectrumPalette.Byte(v.X),
            (byte)SpectrumPalette.Byte(v.Y),
            (byte)SpectrumPalette.Byte(v.Z));

    /// <summary>
    /// A few kinds get friendlier names; every other kind shows its enum name.
    /// </summary>
    private static string DevPaletteDisplayName(SpectrumPaletteKind kind) => kind switch
    {
        SpectrumPaletteKind.RedBlue => "Red / Blue",
        SpectrumPaletteKind.BlueRed => "Blue / Red",
        SpectrumPaletteKind.SdrBlueGreen => "Blue / Green",
        SpectrumPaletteKind.SdrGreenBlue => "Green / Blue",
        SpectrumPaletteKind.DeepRedBlue => "Deep Red / Blue",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Returns while the developer panel's controls are not yet created. Waterfall controls are
    /// reloaded at the end, so a palette change also refreshes those sliders.
    /// </summary>
    private void LoadDevPaletteControls()
    {
        if (DevPaletteName == null)
        {
            return;
        }

        SpectrumPalette p = SpectrumPaletteSetting.Palette;
        PaletteEndpoints e = p.Endpoints;
        DevPaletteName.Text = DevPaletteDisplayName(p.Kind);
        DevPaletteState.Text = p.IsOverridden ? "custom" : "built-in";
        DevSwatchADark.Background = new System.Windows.Media.SolidColorBrush(ToColor(e.ADark));
        DevSwatchALight.Background = new System.Windows.Media.SolidColorBrush(ToColor(e.ALight));
        DevSwatchBDark.Background = new System.Windows.Media.SolidColorBrush(ToColor(e.BDark));
        DevSwatchBLight.Background = new System.Windows.Media.SolidColorBrush(ToColor(e.BLight));
        // The B swatches are shown only for two-colour palettes.
        DevPaletteBGroup.Visibility = p.IsTwoColour ? Visibility.Visible : Visibility.Collapsed;
        DevResetPalette.IsEnabled = p.IsOverridden;
        LoadDevWaterfallControls();
    }

    /// <summary>Match the sliders and their readouts to the current tuning, without the handler firing.</summary>
    private void LoadDevWaterfallControls()
    {
        // The flag stops DevWaterfallSlider_Changed from calling SetTuning and restarting the save
        // timer while the sliders are being set.
        _devWaterfallLoading = true;
        try
        {
            WaterfallTuning t = SpectrumPaletteSetting.Tuning;
            DevWfFloorSlider.Value = t.Floor;
            DevWfBlackSlider.Value = t.BlackWidth;
            UpdateDevWaterfallLabels();
        }
        finally
        {
            _devWaterfallLoading = false;
        }
    }

    private void UpdateDevWaterfallLabels()
    {
        // Invariant culture keeps the decimal point whatever the locale.
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        // Example: a floor of 0.5 shows "0.50" and a black width of 1.25 shows "1.25x". Reset is
        // enabled only when the tuning differs from the default.
        DevWfFloorValue.Text = DevWfFloorSlider.Value.ToString("0.00", inv);
        DevWfBlackValue.Text = DevWfBlackSlider.Value.ToString("0.00", inv) + "x";
        DevResetWaterfall.IsEnabled = !SpectrumPaletteSetting.Tuning.IsDefault;
    }

    private void DevWaterfallSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_devWaterfallLoading
            || !IsInitialized
            || DevWfFloorSlider == null
            || DevWfBlackSlider == null
            || DevWfFloorValue == null
            || DevWfBlackValue == null
            || DevResetWaterfall == null)
        {
            return;
        }

        // Slider values are doubles and are narrowed to float for WaterfallTuning.
        SpectrumPaletteSetting.SetTuning(new WaterfallTuning(
            (float)DevWfFloorSlider.Value,
            (float)DevWfBlackSlider.Value));
        UpdateDevWaterfallLabels();

        // Redraw both scopes so the change shows at once, and save after a pause.
        Scope.RefreshTheme();
        CwScope.RefreshTheme();
        // Stop then Start restarts the interval, so a continuous drag gives one tick after the
        // last change.
        _devPaletteSaveTimer.Stop();
        _devPaletteSaveTimer.Start();
    }

    private void DevResetWaterfall_Click(object sender, RoutedEventArgs e)
    {
        // Stopping the timer cancels any tick pending from earlier slider moves before the tuning
        // is reset and the sliders reloaded.
        _devPaletteSaveTimer.Stop();
        SpectrumPaletteSetting.ResetTuning();
        Scope.RefreshTheme();
        CwScope.RefreshTheme();
        LoadDevWaterfallControls();
    }

    /// <summary>
    /// The Tag is parsed as a PaletteEndpoint name and kept in _devEndpoint for later edits. The
    /// title indexes DevEndpointLabels by the endpoint's numeric value, so that array must follow
    /// the enum order.
    /// </summary>
    private void DevSwatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button b
            || b.Tag is not string s
            || !Enum.TryParse(s, out PaletteEndpoint ep))
        {
            return;
        }

        _devEndpoint = ep;
        System.Numerics.Vector3 col = SpectrumPaletteSetting.Palette.Endpoints[ep];
        LoadDevColourEditor(col);
        DevColourTitle.Text = DevPaletteName.Text + " - " + DevEndpointLabels[(int)ep].Item2;
        DevColourPopup.PlacementTarget = b;
        DevColourPopup.IsOpen = true;
    }

    /// <summary>
    /// The flag lets handlers that check _devColourLoading ignore these slider assignments.
    /// </summary>
    private void LoadDevColourEditor(System.Numerics.Vector3 c)
    {
        _devColourLoading = true;
        try
        {
            DevRedSlider.Value = SpectrumPalette.Byte(c.X);
            DevGreenSlider.Value = SpectrumPalette.Byte(c.Y);
            DevBlueSlider.Value = SpectrumPalette.Byte(c.Z);
            UpdateDevColourLabels();
        }
        finally
        {
            _devColourLoading = false;
        }
    }

    /// <summary>
    /// Slider values are truncated to integers. Example: 255, 128, 0 gives "#FF8000" and an orange
    /// preview.
    /// </summary>
    private void UpdateDevColourLabels()
    {
        int r = (int)DevRedSlider.Value, g = (int)DevGreenSlider.Value, b = (int)DevBlueSlider.Value;
        DevRedValue.Text = r.ToString();
        DevGreenValue.Text = g.ToString();
        DevBlueValue.Text = b.ToString();
        DevHexBox.Text = $"#{r:X2}{g:X2}{b:X2}";
        DevColourPreview.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b));
    }
}
