/*
 * A WPF panel that builds grouped sliders from the view model's TxVoiceParams the first time it
 * becomes visible with a MainViewModel DataContext. Each user slider change writes a new record
 * back through a `with` setter and then redraws the response curve and the profile-button
 * highlight. While the panel is visible, a 50 ms render-priority timer follows TX-width changes
 * and reads the shared chain telemetry. It feeds the meters, a Hann-windowed FFT spectrum and a
 * status line. A `_syncing` flag keeps values set by code from being written back, and profile
 * buttons load on left click and save on right click.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FT710Remote.Audio;
using FT710Remote.ViewModels;

namespace FT710Remote;

public partial class EssbStudioPanel : UserControl
{
    /// <summary>
    /// Bound lazily from DataContext in UpdateRunning; until then every handler and Tick return
    /// early.
    /// </summary>
    private MainViewModel? _vm;
    private readonly DispatcherTimer _timer;
    private StackPanel? _group;
    /// <summary>
    /// True only while code assigns slider values, so ValueChanged updates the readout text without
    /// storing a new TxVoiceParams.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// One entry per Row call, used by SyncSliders; Format closes over its own slider, so it
    /// formats whatever value the slider holds after snapping and range coercion.
    /// </summary>
    private readonly List<(Slider Slider, TextBlock Value, Func<TxVoiceParams, double> Get, Func<string> Format)> _rows = new();
    /// <summary>
    /// The TX width the presence sliders currently edit and show; Tick compares it with the view
    /// model to detect a width switch.
    /// </summary>
    private TxVoiceBandwidth _shownBandwidth;
    private Slider? _presenceHz;
    private Slider? _presenceQ;

    // Latest processed samples, copied from the chain's telemetry tap each
    // tick and turned into the live spectrum. Display only; never fed back
    // into the audio.
    private readonly float[] _tap = new float[4096];
    /// <summary>
    /// Reused each tick; its length 4096 is 2^12, matching the exponent passed to the FFT call in
    /// Spectrum.
    /// </summary>
    private readonly NAudio.Dsp.Complex[] _fft = new NAudio.Dsp.Complex[4096];
    /// <summary>
    /// Hann coefficients computed once in the constructor and reused for every spectrum.
    /// </summary>
    private readonly float[] _window = new float[4096];
    /// <summary>
    /// Telemetry block count seen on the previous tick; any change means PC mic audio is flowing.
    /// </summary>
    private long _lastBlocks;
    private int _idleTicks; // ~0.5 s of 50 ms ticks without a new block => idle/CAT path

    public EssbStudioPanel()
    {
        InitializeComponent();
        // Hann window over N-1 intervals: i = 0 and i = 4095 give 0, and the middle gives about 1.
        for (var i = 0; i < _window.Length; i++)
            _window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (_window.Length - 1)));

        // Start()/Stop() are gated on IsVisible + Loaded/Unloaded by UpdateRunning.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Render, (_, _) => Tick(), Dispatcher);
        // The DispatcherTimer constructor that takes a callback starts the timer right away, so it
        // is stopped here until UpdateRunning finds the panel visible.
        _timer.Stop();
        IsVisibleChanged += (_, _) => UpdateRunning();
        Loaded += (_, _) => UpdateRunning();
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// On the first visible call with a MainViewModel, the controls are built once. Later calls
    /// resync the sliders, because the params may have changed while the panel was hidden. If the
    /// DataContext is not a MainViewModel, the timer is not started.
    /// </summary>
    private void UpdateRunning()
    {
        if (!IsVisible) { _timer.Stop(); return; }
        if (_vm == null)
        {
            if (DataContext is not MainViewModel vm) return;
            _vm = vm;
            // Must be set before BuildControls, because the presence getters, setters and
            // ApplyPresenceRange all read it.
            _shownBandwidth = vm.TxVoiceBandwidth;
            BuildControls();
        }
        else
        {
            SyncSliders();
        }
        RefreshCurve();
        ShowActiveProfile();
        _timer.Start();
    }

    // ------------------------------------------------------------ controls

    private void BuildControls()
    {
        Group("FILTER & GATE");
        // Arguments are label, range, step, getter, a setter that returns a copy via `with`, a
        // readout formatter and an optional tooltip.
        Row("High-pass", 35, 100, 1, p => p.HighPassHz, (p, v) => p with { HighPassHz = v }, v => $"{v:0} Hz",
            "24 dB/oct Butterworth. Protects the PA/ALC from sub-bass under the FT-710's 50 Hz edge. Always on in SSB.");
        Row("Expander", -60, -20, 1, p => p.ExpanderThresholdDb, (p, v) => p with { ExpanderThresholdDb = v }, v => $"{v:0} dBFS",
            "Expander threshold. 2:1 downward expander: room noise and fan rumble below this level are pulled down (by at most 12 dB) in speech pauses.");

        Group("EQ · LOW");
        Row("Gain", -12, 12, 0.5, p => p.LowDb, (p, v) => p with { LowDb = v }, v => $"{v:+0.0;-0.0;0.0} dB");
        Row("Freq", 40, 200, 1, p => p.LowHz, (p, v) => p with { LowHz = v }, v => $"{v:0} Hz");
        Row("Width (Q)", 0.3, 4.0, 0.1, p => p.LowQ, (p, v) => p with { LowQ = v }, v => $"{v:0.0}");

        Group("EQ · MUD CUT");
        Row("Gain", -12, 12, 0.5, p => p.MudDb, (p, v) => p with { MudDb = v }, v => $"{v:+0.0;-0.0;0.0} dB");
        Row("Freq", 120, 600, 5, p => p.MudHz, (p, v) => p with { MudHz = v }, v => $"{v:0} Hz");
        Row("Width (Q)", 0.3, 4.0, 0.1, p => p.MudQ, (p, v) => p with { MudQ = v }, v => $"{v:0.0}");

        Group("EQ · PRESENCE (follows TX width)");
        Row("Gain", -12, 12, 0.5, p => p.PresenceDb, (p, v) => p with { PresenceDb = v }, v => $"{v:+0.0;-0.0;0.0} dB");
        // The setter writes the Wide or Std field according to the shown width. The initial
        // 1500-3900 range covers both widths and is narrowed by ApplyPresenceRange.
        _presenceHz = Row("Freq", 1500, 3900, 10, p => p.PresenceHz(_shownBandwidth),
            (p, v) => _shownBandwidth == TxVoiceBandwidth.Wide ? p with { PresenceWideHz = v } : p with { PresenceStdHz = v },
            v => $"{v:0} Hz", "4K: 2000-3900 Hz (default 3650). 3K: 1500-2950 Hz (default 2750).");
        _presenceQ = Row("Width (Q)", 0.3, 4.0, 0.1, p => p.PresenceQ(_shownBandwidth),
            (p, v) => _shownBandwidth == TxVoiceBandwidth.Wide ? p with { PresenceWideQ = v } : p with { PresenceStdQ = v },
            v => $"{v:0.0}");
        // Runs after both presence rows exist, since it needs _presenceHz and _presenceQ.
        ApplyPresenceRange();

        Group("COLOUR");
        // Stored as a 0-1 fraction and shown as percent: slider 40 becomes BigBottom 0.4.
        Row("Big Bottom", 0, 100, 1, p => p.BigBottom * 100, (p, v) => p with { BigBottom = v / 100 }, v => $"{v:0} %",
            "Splits 60-110 Hz, adds warm 2nd/3rd harmonics (120-400 Hz) and removes part of the sub fundamental, so the bass sounds bigger without raising peaks.");
        Row("4K Exciter", 0, 100, 1, p => p.Exciter * 100, (p, v) => p with { Exciter = v / 100 }, v => $"{v:0} %",
            "Splits 1400-1950 Hz and adds its 2nd harmonic at 2800-3900 Hz, inside the 4K passband and before the 3950 Hz low-pass. " +
            "In 3K mode the low-pass at 3000 Hz removes most of it.");

        Group("DYNAMICS");
        Row("Comp drive", 0, 18, 0.5, p => p.CompDriveDb, (p, v) => p with { CompDriveDb = v }, v => $"+{v:0.0} dB",
            "Compressor drive: gain into the soft-knee RMS compressor (-24 dBFS, 3:1, 6 dB knee, +10 dB make-up). " +
            "The leveler already sets the input level; use this for a heavier compressed sound.");
        Row("Density", 0, 12, 0.5, p => p.DensityDb, (p, v) => p with { DensityDb = v }, v => $"+{v:0.0} dB",
            "Talk power: gain after the compressor into a soft-knee clipper that sits before the band-edge low-pass, so its " +
            "harmonics above the TX passband are filtered out. 6 dB = about -10.5 dBFS speech RMS against the -1.5 dBFS " +
            "ceiling. More = louder and denser, with more audible clipping.");
    }

    /// <summary>
    /// Every Row call adds to the StackPanel created by the most recent Group, so a Group call must
    /// come before any Row.
    /// </summary>
    private void Group(string title)
    {
        _group = new StackPanel();
        _group.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 5),
            Foreground = (Brush)FindResource("Cyan")
        });
        Controls.Children.Add(new Border
        {
            Child = _group,
            BorderBrush = (Brush)FindResource("Border1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 10, 10)
        });
    }

    private Slider Row(string label, double min, double max, double step,
        Func<TxVoiceParams, double> get, Func<TxVoiceParams, double, TxVoiceParams> set,
        Func<double, string> format, string? tip = null)
    {
        // Requires _vm to be set; BuildControls is only called after UpdateRunning assigns it.
        var vm = _vm!;
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6), ToolTip = tip };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var name = new TextBlock
        {
            Text = label,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("Muted")
        };
        // Value is assigned before the ValueChanged handler is attached, so the initial value is
        // not written back to the view model.
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            SmallChange = step,
            LargeChange = step * 5,
            TickFrequency = step,
            IsSnapToTickEnabled = true,
            Value = get(vm.TxVoiceParams),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
            Style = (Style)FindResource("DarkSlider")
        };
        var value = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = (FontFamily)FindResource("Mono"),
            Text = format(slider.Value)
        };
        // Foreground follows the theme's WsBlue accent, falling back to Cyan
        // when the theme doesn't define it.
        if (TryFindResource("WsBlue") != null)
            value.SetResourceReference(TextBlock.ForegroundProperty, "WsBlue");
        else
            value.SetResourceReference(TextBlock.ForegroundProperty, "Cyan");
        Grid.SetRow(slider, 1);
        Grid.SetColumnSpan(slider, 2);
        Grid.SetColumn(value, 1);
        grid.Children.Add(name);
        grid.Children.Add(slider);
        grid.Children.Add(value);

        // The readout text updates on every change, including synced ones. Only user changes reach
        // the view model.
        slider.ValueChanged += (_, e) =>
        {
            value.Text = format(e.NewValue);
            if (_syncing) return;
            var vmNow = _vm!;
            // The setter receives the current params and returns a new record, which replaces the
            // view model's value as a whole.
            vmNow.TxVoiceParams = set(vmNow.TxVoiceParams, e.NewValue);
            RefreshCurve();
            ShowActiveProfile();
        };

        _group!.Children.Add(grid);
        _rows.Add((slider, value, get, () => format(slider.Value)));
        return slider;
    }

    /// <summary>Re-ranges the presence frequency slider for the shown TX
    /// width (4K: 2000-3900 Hz, 3K: 1500-2950 Hz) and reloads both presence
    /// values without writing them back.</summary>
    private void ApplyPresenceRange()
    {
        if (_presenceHz == null || _vm == null) return;
        _syncing = true;
        try
        {
            var bw = _shownBandwidth;
            // Changing Minimum or Maximum can coerce Value and raise ValueChanged. Because
            // _syncing is set, that coerced value is never stored, and the saved value for the new
            // width is then reloaded.
            _presenceHz.Minimum = bw == TxVoiceBandwidth.Wide ? 2000 : 1500;
            _presenceHz.Maximum = bw == TxVoiceBandwidth.Wide ? 3900 : 2950;
            _presenceHz.Value = _vm.TxVoiceParams.PresenceHz(bw);
            if (_presenceQ != null) _presenceQ.Value = _vm.TxVoiceParams.PresenceQ(bw);
        }
        finally
        {
            _syncing = false;
        }
    }

    private void SyncSliders()
    {
        if (_vm == null) return;
        _syncing = true;
        try
        {
            var p = _vm.TxVoiceParams;
            foreach (var r in _rows)
            {
                r.Slider.Value = r.Get(p);
                // Set after the slider value, so the text shows the snapped and range-coerced
                // value rather than the raw stored one.
                r.Value.Text = r.Format();
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    // ------------------------------------------------------------- actions

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // The defaults are assigned directly; SyncSliders then moves the sliders without writing
        // back.
        _vm.TxVoiceParams = TxVoiceParams.Default;
        SyncSliders();
        RefreshCurve();
        ShowActiveProfile();
    }

    private void Profile_Click(object sender, RoutedEventArgs e)
    {
        // The profile slot comes from the button's string Tag; a button without a parseable Tag is
        // ignored.
        if (_vm == null || sender is not Button { Tag: string tag } || !int.TryParse(tag, out var slot)) return;
        _vm.LoadTxVoiceProfile(slot);
        SyncSliders();
        RefreshCurve();
        ProfileText.Text = $"Profile {slot} loaded.";
        ShowActiveProfile();
    }

    private void Profile_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_vm == null || sender is not Button { Tag: string tag } || !int.TryParse(tag, out var slot)) return;
        // Marks the right click handled so it goes no further up the element tree once the profile
        // is saved.
        e.Handled = true;
        _vm.SaveTxVoiceProfile(slot);
        ProfileText.Text = $"Current settings saved as Profile {slot}.";
        ShowActiveProfile();
    }

    /// <summary>Cyan-border emphasis on the profile button whose settings
    /// exactly match what's applied right now — useful feedback after
    /// dragging a slider away from a loaded profile.</summary>
    private void ShowActiveProfile()
    {
        if (_vm == null) return;
        var current = _vm.TxVoiceParams;
        // Uses the record's value equality, so one slider step away from a saved profile removes
        // its highlight.
        Emphasize(Profile1Button, current == _vm.TxVoiceProfile(1));
        Emphasize(Profile2Button, current == _vm.TxVoiceProfile(2));
    }

    private void Emphasize(Button b, bool on)
    {
        if (on)
        {
            b.BorderBrush = (Brush)FindResource("Cyan");
            b.Foreground = (Brush)FindResource("Cyan");
        }
        else
        {
            // Clearing the local values lets the style's brushes apply again.
            b.ClearValue(BorderBrushProperty);
            b.ClearValue(ForegroundProperty);
        }
    }

    private void RefreshCurve()
    {
        if (_vm == null) return;
        Curve.Params = _vm.TxVoiceParams;
        Curve.Bandwidth = _shownBandwidth;
        Curve.VoiceOn = _vm.TxVoiceChainEnabled;
        Curve.InvalidateVisual();
    }

    // -------------------------------------------------------- meters/curve

    private void Tick()
    {
        if (_vm == null) return;

        // TX width switch: re-range the two bandwidth-coupled presence controls.
        if (_vm.TxVoiceBandwidth != _shownBandwidth)
        {
            _shownBandwidth = _vm.TxVoiceBandwidth;
            ApplyPresenceRange();
        }

        var t = TxVoiceChainSettings.Shared.Telemetry;

        var blocks = t.Blocks;
        var flowing = blocks != _lastBlocks;
        // Example: blocks unchanged for ten consecutive ticks brings _idleTicks to 10, and live
        // becomes false.
        _idleTicks = flowing ? 0 : _idleTicks + 1;
        _lastBlocks = blocks;

        var live = _idleTicks < 10; // ~0.5 s without a new block => idle/CAT
        var mode = _shownBandwidth == TxVoiceBandwidth.Wide
            ? "4K shape · LPF 3950 Hz · TX 50–4000 Hz"
            : "3K shape · LPF 3000 Hz · TX 50–3050 Hz";

        // Checks run in order: not in SSB first, then radio mic or TX audio off, then live or
        // idle. The first match sets the text.
        StateText.Text = !_vm.TxVoiceSsbActive
            ? (_vm.TxVoiceChainEnabled
                ? "Not in SSB: the chain passes audio through unchanged."
                : "Voice stages OFF: PC mic audio goes to the radio unchanged. Turn on VOICE STAGES (or the Broadcast preset) to use the chain.")
            : (_vm.RadioMicEnabled || !_vm.TxAudioEnabled)
                ? "Radio mic in use: this chain only processes the PC microphone. The FT-710's own processor and EQ shape the audio."
                : $"{(live ? "LIVE · " : "Idle (no PC mic audio) · ")}{mode}" + (_vm.TxVoiceChainEnabled ? "" : " · voice stages OFF");

        // The 1e-6 floor yields -120 dB, the same value pushed while idle; a peak of 0.5 gives
        // about -6.0 dB.
        static double Db(float linear) => 20 * Math.Log10(Math.Max((double)linear, 1e-6));

        InputMeter.Push(live ? Db(t.InputPeak) : -120);
        // Negative leveler gain is shown as positive reduction, and boosts show 0: -4.5 dB gives
        // 4.5, +3 dB gives 0.
        LevelerMeter.Push(live ? Math.Max(0, -t.LevelerGainDb) : 0);
        OutputMeter.Push(live ? Db(t.OutputPeak) : -120);
        ExpanderMeter.Push(live ? t.ExpanderReductionDb : 0);
        CompMeter.Push(live ? t.CompressorReductionDb : 0);
        LimiterMeter.Push(live ? t.LimiterReductionDb : 0);

        // Spectrum: one Hann-windowed FFT over the latest 4096 processed
        // samples; cleared while no PC mic audio is flowing.
        if (live && t.SampleRate > 0)
        {
            // Fills all 4096 entries of _tap with the latest processed samples before the FFT.
            t.CopyLatest(_tap);
            Curve.SetSpectrum(Spectrum(_tap, t.SampleRate), t.SampleRate);
        }
        else
        {
            // A null spectrum clears the trace; 48000 is passed only as the rate argument.
            Curve.SetSpectrum(null, 48000);
        }

        // A full refresh is needed only when the chain state or width changed; otherwise a redraw
        // is enough to show the new spectrum.
        if (Curve.VoiceOn != _vm.TxVoiceChainEnabled || Curve.Bandwidth != _shownBandwidth)
            RefreshCurve();
        else
            Curve.InvalidateVisual();
    }

    /// <summary>
    /// Windows the samples, runs an in-place FFT on _fft and converts the lower half of the bins to
    /// dB. The samples array must be 4096 long, to match _fft, _window and the FFT exponent.
    /// </summary>
    private float[] Spectrum(float[] samples, int rate)
    {
        var n = samples.Length;
        double wsum = 0;
        for (var i = 0; i < n; i++)
        {
            _fft[i].X = samples[i] * _window[i];
            _fft[i].Y = 0;
            wsum += _window[i];
        }
        // The arguments are forward = true and m = 12, that is 2^12 = 4096 points.
        NAudio.Dsp.FastFourierTransform.FFT(true, 12, _fft);

        // 2048 bins; at 48000 Hz each bin is 48000 / 4096, about 11.7 Hz wide.
        var bins = new float[n / 2];
        // For this Hann window wsum is 2047.5, so norm is 8192 / 2047.5, about 4.001.
        var norm = 2.0 * n / wsum; // amplitude: |X[k]| * norm = sine peak
        for (var k = 0; k < bins.Length; k++)
        {
            var mag = Math.Sqrt(_fft[k].X * _fft[k].X + _fft[k].Y * _fft[k].Y) * norm;
            // The 1e-9 floor limits empty bins to -180 dB instead of negative infinity.
            bins[k] = (float)(20 * Math.Log10(Math.Max(mag, 1e-9)));
        }
        return bins;
    }
}
