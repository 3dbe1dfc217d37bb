using System.Text;

namespace FT710Remote.Cw;

/// <summary>Real-time CW decoder for the remote RX audio stream.</summary>
/// <remarks>
/// Feed it mono float samples via <see cref="Process"/> and read back the
/// decoded text. The tone is mixed to baseband, decimated and low-pass
/// filtered; the envelope is keyed against an adaptive threshold, and the
/// element timing is learned from the incoming speed.
/// </remarks>
public sealed class CwDecoder
{
    /// <summary>Decimated analysis rate.</summary>
    private const double BasebandRate = 500.0;

    /// <summary>Lowest detector bandwidth once the speed is known.</summary>
    private const double MinCutoffHz = 30.0;

    /// <summary>Widest detector bandwidth, also used until the speed is known.</summary>
    private const double MaxCutoffHz = 70.0;

    private const double CutoffPerDotRate = 1.5;

    /// <summary>Learned durations before the bandwidth follows the speed.</summary>
    private const int SpeedKnownDurations = 8;
    /// <summary>
    /// Counts durations passed to LearnSpeed since the last reset. The bandwidth stays at
    /// MaxCutoffHz until it reaches SpeedKnownDurations.
    /// </summary>
    private int _learnedDurations;

    /// <summary>Keying threshold as a fraction of the envelope peak.</summary>
    private const double ThresholdFraction = 0.65;

    /// <summary>Key-up threshold as a fraction of the key-down threshold.</summary>
    private const double OffHysteresis = 0.8;

    /// <summary>Floor/ceiling for the tracked element length (50 to 8 WPM).</summary>
    private const double MinDitMs = 24.0;
    private const double MaxDitMs = 150.0;

    // ------------------------------------------------------------------
    // Frame chain: mix to baseband -> decimate -> low-pass -> envelope.
    // ------------------------------------------------------------------

    private int _sampleRate;
    private double _pitchHz;
    private double _phase;
    private double _phaseStep;
    private int _decimation;
    private int _accumulated;
    private double _accI;
    private double _accQ;
    /// <summary>
    /// Length of one envelope tick. At 48 kHz the decimation is 96, giving 500 ticks/s and 2 ms per
    /// tick.
    /// </summary>
    private double _tickMs;

    // Fourth-order Butterworth low-pass as two biquad sections per channel.
    private double _lowPassCutOffFrequency = MaxCutoffHz;
    /// <summary>
    /// Biquad is a struct, so each section is updated in place through its array element. Copying
    /// one to a local would lose its state.
    /// </summary>
    private readonly Biquad[] _lpfI = new Biquad[2];
    private readonly Biquad[] _lpfQ = new Biquad[2];

    // Raw baseband (post decimator) kept for the pitch-lock search.
    private readonly double[] _ringI = new double[512];
    private readonly double[] _ringQ = new double[512];
    private int _ringHead;

    // ------ tone presence -------------------------------------------------
    private int _ticksSinceTone = int.MaxValue / 2; // envelope ticks since a confirmed carrier line
    private int _ticksSinceLockCheck;

    // ------------------------------------------------------------------
    // Tone presence + squelch: a tone must have been heard recently to
    // decode, and a squelch reopen drops whatever had crept in before it.
    // ------------------------------------------------------------------
    private const double LineRatio = 25.0; // carrier line over its skirt median
    private const double ToneHoldTicks = 500.0; // 1 s at 500 Hz
    private const int ToneHitsNeeded = 1;
    private int _toneHits;
    private int _quietTicks;
    private bool _squelchOpen;
    private bool _dropUntilCharGap;

    // ------------------------------------------------------------------
    // Runaway speed detection after a stretch without a carrier line.
    // ------------------------------------------------------------------
    private const double RunawayFastWpm = 40;
    private const double RunawaySlowWpm = 8;
    /// <summary>
    /// Counted in envelope ticks; at 2 ms per tick this is 3 s.
    /// </summary>
    private const int SilenceResetTicks = 1500; // ~3 s of ticks
    private double _peak; // slow-decaying envelope peak (AGC)
    private double _noise; // learned noise level
    private const double FloorWindowMs = 1500;
    private const double FloorPercentile = 0.2;
    // Converts the 20th percentile of the window into a noise-mean estimate.
    private const double FloorPercentileToMean = 0.65;
    private double[] _floorRing = [];
    private double[] _floorSort = [];
    private int _floorAt;
    private int _floorCount;
    private int _warmupTicks;

    // ------------------------------------------------------------------
    // AGC + keying logic.
    // ------------------------------------------------------------------
    private bool _mark;
    private double _candidateMs;
    private double _stateMs;

    private readonly List<double> _currentMarks = [];
    private readonly List<double> _recentDurations = [];

    private bool _charFlushed = true;
    private bool _wordFlushed = true;
    private bool _lineFlushed = true;

    /// <summary>
    /// Dit length is 1200 / WPM, so 60 ms is 20 WPM.
    /// </summary>
    private double _ditMs = 60.0;
    private double _homeDitMs = 60.0;

    // Consecutive lock checks without a clear tone (99 until first acquisition).
    private int _lockMisses = 99;
    /// <summary>
    /// After more than 8 misses the next measurement replaces this outright; otherwise it is
    /// averaged in.
    /// </summary>
    private double _offsetHz; // measured tone offset from the set pitch
    private double _trackHz; // offset the mixer currently follows

    /// <summary>Test/diagnostic hook — fires once per envelope tick with
    /// (tick envelope, learned keying threshold, learned noise, key-down,
    /// mark). Null in production; the decode path pays one delegate null-check
    /// per tick when unset.</summary>
    internal Action<double, double, double, bool, bool> Trace;

    /// <summary>Whether a carrier line was heard within the last second.</summary>
    public bool ToneHeard => _ticksSinceTone <= ToneHoldTicks;

    /// <param name="sampleRate">Decoder input rate (the app feeds 48 kHz).</param>
    /// <param name="pitchHz">Starting tone pitch; the pitch lock follows an
    /// offset tone from there.</param>
    /// <param name="seedWpm">Starting speed.</param>
    public CwDecoder(int sampleRate = 48000, double pitchHz = 600.0, int seedWpm = 20)
    {
        // Configure must run first, because UpdateFilter does nothing until the rate and
        // decimation are set.
        Configure(sampleRate, pitchHz);
        SeedSpeed(seedWpm);
    }

    /// <summary>Current set tone pitch.</summary>
    public double PitchHz => _pitchHz;

    /// <summary>Current estimated speed.</summary>
    public double Wpm => 1200.0 / _ditMs;

    /// <summary>Current dit length, for diagnostics.</summary>
    public double DitMs => _ditMs;

    /// <summary>Whether the decoder currently believes the key is down.</summary>
    public bool KeyDown => _mark;

    /// <summary>Signal quality: keying peak over local noise floor.</summary>
    public double SignalToNoiseDb
    {
        get
        {
            // Reads 0 until 50 warm-up ticks have seeded the noise, and whenever the peak does not
            // exceed it. This also keeps 0/0 out of the logarithm.
            if (_warmupTicks < 50 || _peak <= _noise) { return 0; }
            return 20 * Math.Log10(_peak / _noise);
        }
    }

    /// <summary>Acquisition state: Locked (±50 Hz), Offset (tone off to the
    /// side), or NoSignal.</summary>
    public CwPitchLock PitchLock
    {
        get
        {
            // Checks run every 0.25 s, so nine misses in a row (about 2.25 s without a clear tone)
            // report NoSignal.
            if (_lockMisses > 8)
            {
                return CwPitchLock.NoSignal;
            }
            return Math.Abs(_offsetHz) > 50 ? CwPitchLock.Offset : CwPitchLock.Locked;
        }
    }

    /// <summary>Measured tone offset from the set pitch, in Hz.</summary>
    public double PitchOffsetHz => _offsetHz;

    /// <summary>Seeds the speed estimate and the home speed the decoder falls
    /// back to.</summary>
    public void SeedSpeed(int wpm)
    {
        // WPM is clamped to 5..60 and the dit to 24..150 ms. 60 WPM gives 20 ms, raised to 24 ms;
        // 5 WPM gives 240 ms, cut to 150 ms.
        _homeDitMs = _ditMs = Math.Clamp(1200.0 / Math.Clamp(wpm, 5, 60), MinDitMs, MaxDitMs);
        UpdateFilter();
    }

    /// <summary>Re-homes the fallback speed without changing the current estimate.</summary>
    public void SetHomeSpeed(int wpm) => _homeDitMs = Math.Clamp(1200.0 / Math.Clamp(wpm, 5, 60), MinDitMs, MaxDitMs);

    /// <summary>The detector's current low-pass bandwidth in Hz: 70 Hz until
    /// the speed is known, then derived from the dit length and clamped to
    /// 30..70 Hz.</summary>
    public double DetectorBandwidthHz => _lowPassCutOffFrequency;

    /// <summary>Forgets the learned speed and the pending character between
    /// stations.</summary>
    public void NewStation()
    {
        _learnedDurations = 1; // makes sure ForgetSpeed does not skip the reset
        ForgetSpeed();
        _currentMarks.Clear();
        _charFlushed = _wordFlushed = _lineFlushed = true;
    }

    /// <summary>Back to the home speed; a no-op when already there with
    /// nothing learned.</summary>
    private void ForgetSpeed()
    {
        // Exact equality holds here because _ditMs is assigned straight from _homeDitMs.
        if (_ditMs == _homeDitMs && _learnedDurations == 0) { return; }
        _ditMs = _homeDitMs;
        _recentDurations.Clear();
        _learnedDurations = 0;
        UpdateFilter();
    }

    /// <summary>Returns the decoder to its per-transmission start state.</summary>
    public void ResetAfterTransmit()
    {
        // The learned dit and the pitch tracking survive. Only the duration history is cleared, so
        // the filter reopens to 70 Hz until eight new durations arrive.
        _ticksSinceTone = int.MaxValue / 2;
        // Noise is re-seeded over 50 ticks, and the floor ring must refill for 1.5 s before it may
        // lower the noise again.
        _warmupTicks = 0;
        _noise = 0;
        _peak = 0;
        _floorCount = 0;
        _mark = false;
        _candidateMs = 0;
        _stateMs = 0;
        _currentMarks.Clear();
        _recentDurations.Clear();
        _learnedDurations = 0;
        _charFlushed = _wordFlushed = _lineFlushed = true;
        UpdateFilter();
    }

    /// <summary>Applies the current cut-off to all four biquads, but only when
    /// it moves by at least 10 % or when forced.</summary>
    private void UpdateFilter(bool force = false)
    {
        if (_sampleRate <= 0 || _decimation <= 0) { return; }
        // Once the speed is known the cut-off is 1500 / dit ms. A 60 ms dit gives 25 Hz, raised to
        // 30. A 24 ms dit gives 62.5 Hz.
        var cutOffFrequency = _learnedDurations < SpeedKnownDurations
            ? MaxCutoffHz
            : Math.Clamp(FloorWindowMs / _ditMs, MinCutoffHz, MaxCutoffHz);
        // The 10 % dead band stops every small speed update from redesigning the filter.
        // SetLowPass keeps the section state, so a redesign does not reset the signal path.
        if (!force && Math.Abs(cutOffFrequency - _lowPassCutOffFrequency) < 0.1 * _lowPassCutOffFrequency) { return; }
        _lowPassCutOffFrequency = cutOffFrequency;
        // The filters run after decimation, at the baseband rate.
        var filterRate = _sampleRate / (double)_decimation;
        // Butterworth 4th-order = two cascaded biquads with poles at
        // Q = 1 / (2 sin((2k−1)·45°)) for k=1,2.
        _lpfI[0].SetLowPass(filterRate, _lowPassCutOffFrequency, 0.54119610);
        _lpfI[1].SetLowPass(filterRate, _lowPassCutOffFrequency, 1.30656296);
        _lpfQ[0].SetLowPass(filterRate, _lowPassCutOffFrequency, 0.54119610);
        _lpfQ[1].SetLowPass(filterRate, _lowPassCutOffFrequency, 1.30656296);
    }

    /// <summary>(Re)builds the detector for a stream rate and pitch. Cheap to
    /// call again with the same rate.</summary>
    public void Configure(int sampleRate, double pitchHz)
    {
        // A non-positive rate is ignored and the previous setup stays.
        if (sampleRate <= 0) { return; }
        var rateChanged = sampleRate != _sampleRate;
        _sampleRate = sampleRate;
        // Keeps the tone between 100 Hz and the lower of 3 kHz and 100 Hz below Nyquist. At 48 kHz
        // that is 100..3000 Hz.
        _pitchHz = Math.Clamp(pitchHz, 100, Math.Min(3000, sampleRate / 2.0 - 100));
        // Retuned before the rate check, so a pitch-only change still moves the mixer.
        Retune();
        if (!rateChanged) { return; }
        // 48000 / 500 gives 96 exactly. 44100 / 500 rounds to 88, for a 501.1 Hz baseband and
        // ticks of about 2 ms.
        _decimation = Math.Max(1, (int)Math.Round(sampleRate / BasebandRate));
        var baseband = sampleRate / (double)_decimation;
        _tickMs = 1000.0 / baseband;
        // A partial block summed at the old rate must not be averaged into the first block at the
        // new one.
        _accumulated = 0;
        _accI = _accQ = 0;
        // Fresh sections drop the old filter state. Their coefficients stay zero until
        // UpdateFilter below.
        _lpfI[0] = new Biquad();
        _lpfI[1] = new Biquad();
        _lpfQ[0] = new Biquad();
        _lpfQ[1] = new Biquad();
        // Forced, since the cut-off may be unchanged while the rate and all four coefficient sets
        // are new.
        UpdateFilter(force: true);
    }

    /// <summary>Sets the mixer step for the set pitch plus the tracked offset.</summary>
    private void Retune()
    {
        _phaseStep = 2 * Math.PI * (_pitchHz + _trackHz) / _sampleRate;
    }

    /// <summary>
    /// Decodes one block of mono samples and returns the text completed within it, empty when
    /// nothing completed. All state carries over between calls.
    /// </summary>
    public string Process(ReadOnlySpan<float> samples)
    {
        var output = new StringBuilder();

        for (var index = 0; index < samples.Length; index++)
        {
            double sample = samples[index];
            // A NaN that slips through would latch the IIR state at NaN forever.
            if (!double.IsFinite(sample)) { sample = 0; }
            (var sn, var cs) = Math.SinCos(_phase);
            _phase += _phaseStep;
            // Wrapping keeps the phase small, so SinCos keeps its precision over long runs.
            if (_phase > 2 * Math.PI) { _phase -= 2 * Math.PI; }
            // Multiplying by cos and −sin shifts the tone at pitch plus tracked offset down to 0
            // Hz.
            _accI += sample * cs;
            _accQ -= sample * sn;

            // Averaging each block before keeping one value acts as a simple anti-alias filter for
            // the decimation.
            if (++_accumulated < _decimation) { continue; }

            var baseI = _accI / _accumulated;
            var baseQ = _accQ / _accumulated;
            _accumulated = 0;
            _accI = _accQ = 0;

            // Cascade of two biquad sections gives a maximally-flat
            // Butterworth channel filter.
            var lpI = _lpfI[1].Next(_lpfI[0].Next(baseI));
            var lpQ = _lpfQ[1].Next(_lpfQ[0].Next(baseQ));

            // Mixing a real tone of amplitude A leaves A/2 at baseband; doubling restores A.
            Tick(Math.Sqrt(lpI * lpI + lpQ * lpQ) * 2.0, output);

            // The ring keeps unfiltered baseband, so the pitch search sees tones outside the
            // narrow low-pass.
            _ringI[_ringHead] = baseI;
            _ringQ[_ringHead] = baseQ;
            _ringHead = (_ringHead + 1) % _ringI.Length;

            // 125 ticks is one lock check every 0.25 s at 500 Hz.
            if (++_ticksSinceLockCheck >= 125)
            {
                _ticksSinceLockCheck = 0;
                CheckPitchLock();
            }
        }

        return output.ToString();
    }

    /// <summary>Closes an open mark and emits the pending character without
    /// waiting for the gap timing.</summary>
    public string Flush()
    {
        var text = new StringBuilder();
        if (_mark)
        {
            _mark = false;
            // The open mark's length includes any running debounce time, which Transition would
            // have trimmed.
            _currentMarks.Add(_stateMs);
        }
        EmitCharacter(text); // knows the drop flag, so a cut fragment stays dead
        _candidateMs = 0;
        _stateMs = 0;
        // Marked as flushed, so no space is added after the forced character.
        _wordFlushed = true;
        return text.ToString();
    }

    /// <summary>Keeps a 1.5 s envelope ring and, every 25 ticks, lowers the
    /// noise estimate to its 20th percentile when that is quieter.</summary>
    private void TrackKeyUpFloor(double envelope)
    {
        // 1500 ms at 2 ms per tick gives a 750-tick window, never fewer than 50.
        var floorWindow = Math.Max(50, (int)(FloorWindowMs / _tickMs));
        // The ring is rebuilt only when the tick length changes the window size, and it then
        // refills from empty.
        if (_floorRing.Length != floorWindow)
        {
            _floorRing = new double[floorWindow];
            _floorSort = new double[floorWindow];
            _floorAt = _floorCount = 0;
        }
        _floorRing[_floorAt] = envelope;
        _floorAt = (_floorAt + 1) % floorWindow;
        // No estimate until the window has been filled once.
        if (_floorCount < floorWindow)
        {
            _floorCount++;
            return;
        }
        // Once full, the window is sorted every 25 ticks, which is 50 ms at 500 Hz.
        if (_floorAt % 25 != 0) { return; }
        Array.Copy(_floorRing, _floorSort, floorWindow);
        Array.Sort(_floorSort);
        // Index 150 of 750 is the 20th percentile. A value of 0.013 there becomes a 0.02 noise
        // mean.
        var floor = _floorSort[(int)(floorWindow * FloorPercentile)] / FloorPercentileToMean;
        // The floor may only pull the noise estimate down.
        if (floor < _noise)
        {
            // The 1e-9 floor keeps the noise positive for the ratios and the logarithm.
            _noise = Math.Max(1e-9, floor);
        }
    }

    /// <summary>Decoder decision: debounce the detector output and account
    /// for keying speed.</summary>
    private void Tick(double envelope, StringBuilder output)
    {
        if (_warmupTicks < 50)
        {
            // Warm-up: the first 50 ticks seed the noise level.
            _noise = (_noise * _warmupTicks + envelope) / ++_warmupTicks;
            // Running mean over the first 50 ticks. The peak starts equal to it, so keying needs a
            // rise to three times that level.
            _peak = _noise;
            return;
        }

        Action<double, double, double, bool, bool> trace = Trace;
        // Noise follows the envelope slowly during gaps and only after a very
        // long key-down; samples are capped at three times the current level.
        if (!_mark ? _stateMs > LineRatio : _stateMs > 3000)
        {
            var sample = Math.Min(envelope, _noise * 3);
            // Per tick the estimate falls at 0.010 and rises at 0.004, time constants of about 0.2
            // s and 0.5 s at 500 Hz. Under a long key-down it moves at 0.002, about 1 s.
            var alpha = _mark ? 0.002 : (sample < _noise ? 0.010 : 0.004);
            _noise = Math.Max(1e-9, _noise + (sample - _noise) * alpha);
        }
        TrackKeyUpFloor(envelope);

        // The peak attacks at once. Under key-down it eases 1 % per tick; in key-up it decays 0.2
        // % per tick, halving in about 350 ticks (0.7 s).
        if (envelope > _peak) { _peak = envelope; }
        else if (_mark) { _peak += (envelope - _peak) * 0.01; }
        else { _peak *= 0.998; }
        if (_peak < _noise) { _peak = _noise; }

        // The threshold is at least 2.2 times the noise, otherwise 65 % of the peak.
        var keyingThreshold = Math.Max(_noise * 2.2, ThresholdFraction * _peak);

        if (_ticksSinceTone < int.MaxValue / 2) { _ticksSinceTone++; }

        // Equality fires the check once per silent stretch. CheckPitchLock zeroes the counter
        // whenever a carrier line is heard.
        if (++_quietTicks == SilenceResetTicks)
        {
            // No carrier line for a while and the speed is outside the sane range:
            // the tracker ran away, fall back to the home speed.
            if (Wpm > RunawayFastWpm || Wpm < RunawaySlowWpm) { ForgetSpeed(); }
        }
        // Squelch: the peak must stand clear of the noise, and further still
        // when no carrier line has been heard recently.
        var hasKeyingHeadroom = _peak > _noise * 3 && (ToneHeard || _peak > _noise * 6);
        // Headroom means about 9.5 dB (3×) with a recent carrier line, or 15.6 dB (6×) without.
        // This branch runs once, as the gate opens.
        if (hasKeyingHeadroom && !_squelchOpen)
        {
            // Gate just opened: anything in the element buffer is stale.
            _currentMarks.Clear();
            // Only while a mark or character was open: drop it up to the next character gap.
            _dropUntilCharGap = _mark || !_charFlushed;
        }
        _squelchOpen = hasKeyingHeadroom;
        // Key-down starts above the threshold and ends below 80 % of it, e.g. at 65 % and 52 % of
        // the peak.
        var candidate = hasKeyingHeadroom && (_mark
            ? envelope > keyingThreshold * OffHysteresis
            : envelope > keyingThreshold);
        trace?.Invoke(envelope, keyingThreshold, _noise, candidate, _mark);

        _stateMs += _tickMs;

        if (candidate != _mark)
        {
            _candidateMs += _tickMs;
        }
        else
        {
            // Let the debounce decay on a steady signal so stale one-tick dips do not add up.
            _candidateMs = Math.Max(0, _candidateMs - _tickMs);
        }

        // Debounce length scales with the dit, bounded to 4..25 ms.
        var step = Math.Clamp((_mark ? 0.2 : 0.3) * _ditMs, 4.0, LineRatio);

        // Leaving a mark takes 0.2 dit of steady disagreement, leaving a space 0.3 dit. At a 60 ms
        // dit that is 12 and 18 ms.
        if (_candidateMs >= step) { Transition(!_mark, output); }
        // Gaps are timed on every key-up tick, so characters are emitted during silence.
        if (!_mark) { CheckGaps(output); }
    }

    /// <summary>Ends the current state; its duration runs up to where the
    /// debounce began.</summary>
    private void Transition(bool toMark, StringBuilder output)
    {
        // The state really ended when the debounce began, so that time belongs to the next state.
        var duration = _stateMs - _candidateMs;
        if (toMark)
        {
            _mark = true;
            // Only spaces inside a character and under two dits teach the speed. Character and
            // word gaps would drag it slow.
            if (_currentMarks.Count > 0 && duration < 2 * _ditMs)
            {
                LearnSpeed(duration); // the preceding space
            }
        }
        else
        {
            _mark = false;
            // Marks shorter than 10 ms or 0.4 dit are neither kept nor learned.
            if (duration >= Math.Max(10, 0.4 * _ditMs))
            {
                _currentMarks.Add(duration);
                LearnSpeed(duration);
            }
            // Any key-up, even a rejected blip, rearms the character, word and line output.
            _charFlushed = _wordFlushed = _lineFlushed = false;
        }

        // The debounce time opens the new state's duration.
        _stateMs = _candidateMs;
        _candidateMs = 0;

        if (!toMark) { CheckGaps(output); }
    }

    /// <summary>Emits a character when the key-up exceeds two dits; word/line
    /// gaps once enough quiet accumulates.</summary>
    private void CheckGaps(StringBuilder output)
    {
        // At a 60 ms dit: character at 120 ms, word at 360 ms, line at 2.5 s (20 dits would be
        // only 1.2 s).
        if (!_charFlushed && _stateMs >= 2 * _ditMs)
        {
            EmitCharacter(output);
            _charFlushed = true;
        }
        if (!_wordFlushed && _stateMs >= 6 * _ditMs)
        {
            output.Append(' ');
            _wordFlushed = true;
        }
        if (!_lineFlushed && _stateMs >= Math.Max(2500, 20 * _ditMs))
        {
            output.Append('\n');
            _lineFlushed = true;
        }
    }

    /// <summary>Translates the current mark sequence and appends the glyph;
    /// always clears the sequence.</summary>
    private void EmitCharacter(StringBuilder output)
    {
        // The flag is spent at the first character boundary after it was set.
        if (_dropUntilCharGap)
        {
            // Marks from before the squelch opened: the next gap is where the garbage ends.
            _dropUntilCharGap = false;
            _currentMarks.Clear();
            return;
        }
        if (_currentMarks.Count == 0) { return; }

        // Runs longer than nine elements become '*' without a lookup.
        if (_currentMarks.Count <= 9)
        {
            var pattern = new StringBuilder(_currentMarks.Count);
            foreach (var mark in _currentMarks)
            {
                // The split sits at two dits, between a one-dit dot and a three-dit dash.
                pattern.Append(mark < 2 * _ditMs ? '.' : '-');
            }
            // Unknown patterns also show as '*'.
            output.Append(Patterns.TryGetValue(pattern.ToString(), out var glyph) ? glyph : "*");
        }
        else
        {
            output.Append('*');
        }
        _currentMarks.Clear();
    }

    /// <summary>Learns the dit length from marks and intra-character spaces:
    /// a trimmed mean around the fast quartile of the last 16 durations.</summary>
    private void LearnSpeed(double durationMs)
    {
        // Durations over 1 s never enter the history.
        if (durationMs > 1000) { return; }

        _recentDurations.Add(durationMs);
        _learnedDurations++;
        // Keeps the last 16 durations, while _learnedDurations keeps counting past that.
        if (_recentDurations.Count > 16) { _recentDurations.RemoveAt(0); }

        var count = _recentDurations.Count;

        // Four durations in a row far above the current dit: the speed dropped,
        // so restart from those alone and jump straight to the new estimate.
        var slowTrend = count >= 4 && _recentDurations.Skip(count - 4).All(d => d > 1.7 * _ditMs);
        if (slowTrend)
        {
            _recentDurations.RemoveRange(0, count - 4);
        }
        if (_recentDurations.Count < 4) { return; }

        var sorted = _recentDurations.OrderBy(d => d).ToList();
        // Element count/4 of the sorted list is the 25th percentile, e.g. index 4 of 16.
        var fastDit = sorted[sorted.Count / 4];
        var sum = 0.0;
        var kept = 0;
        foreach (var d in sorted)
        {
            // The 0.5..1.6 window excludes three-dit dashes. It always holds fastDit itself, so
            // kept is never zero.
            if (d >= fastDit * 0.5 && d <= fastDit * 1.6)
            {
                sum += d;
                kept++;
            }
        }
        var trimmed = sum / kept;

        // Normally the dit moves 35 % toward the new figure: 60 ms and 50 ms give 56.5 ms. A slow
        // trend jumps straight to it.
        _ditMs = Math.Clamp(slowTrend ? trimmed : _ditMs + (trimmed - _ditMs) * 0.35, MinDitMs, MaxDitMs);
        UpdateFilter();
    }

    /// <summary>Power of the buffered baseband at an offset from the mixer frequency.</summary>
    private double PowerAt(double hz)
    {
        var baseband = _sampleRate / (double)_decimation;
        var length = _ringI.Length;
        var step = -2 * Math.PI * hz / baseband;
        var re = 0.0;
        var im = 0.0;
        for (var n = 0; n < length; n++)
        {
            // The ring is read oldest first from _ringHead, correlated against a tone hz away from
            // the mixer frequency.
            var slot = (_ringHead + n) % length;
            (var sn, var cs) = Math.SinCos(step * n);
            re += _ringI[slot] * cs - _ringQ[slot] * sn;
            im += _ringI[slot] * sn + _ringQ[slot] * cs;
        }
        return re * re + im * im;
    }

    /// <summary>Whether a narrow carrier line stands within ±8 Hz of the given
    /// offset, clearly above its own skirt.</summary>
    private bool CarrierLineNear(double aroundHz)
    {
        // Finds the strongest point in 0.5 Hz steps across ±8 Hz.
        var peakHz = aroundHz;
        var peakPower = 0.0;
        for (var hz = aroundHz - 8; hz <= aroundHz + 8; hz += 0.5)
        {
            var power = PowerAt(hz);
            if (power > peakPower)
            {
                peakPower = power;
                peakHz = hz;
            }
        }
        var skirt = new List<double>();
        // The skirt is 20 probes, 3 to 12 Hz either side. Element 10 of the sorted list is its
        // median.
        for (var distance = 3.0; distance <= 12; distance++)
        {
            skirt.Add(PowerAt(peakHz - distance));
            skirt.Add(PowerAt(peakHz + distance));
        }
        skirt.Sort();
        var median = skirt[skirt.Count / 2];
        // 25 times the median is about 14 dB. A zero peak never counts.
        return peakPower > 0 && peakPower >= LineRatio * Math.Max(median, 1e-30);
    }

    /// <summary>Scans ±240 Hz around the mixer for the strongest tone, updates
    /// tone presence and moves the mixer onto an offset tone.</summary>
    private void CheckPitchLock()
    {
        var candidates = new List<(double Offset, double Power)>();
        // 49 probes, 10 Hz apart, from −240 to +240 Hz around the mixer.
        for (var o = -240.0; o <= 240; o += 10) { candidates.Add((o, PowerAt(o))); }
        var best = candidates.MaxBy(p => p.Power);

        // A line at the centre also counts, so a louder spur elsewhere cannot hide the tracked
        // tone.
        if (CarrierLineNear(best.Offset) || (best.Offset != 0 && CarrierLineNear(0)))
        {
            _quietTicks = 0; // a genuine, current tone
            // With ToneHitsNeeded at 1, the first hit marks the tone as heard.
            if (++_toneHits >= ToneHitsNeeded) { _ticksSinceTone = 0; }
        }
        else
        {
            _toneHits = 0;
        }

        var median = candidates.Select(p => p.Power).OrderBy(p => p).ElementAt(candidates.Count / 2);
        // A best probe under 15 times the median probe is not a clear tone.
        if (best.Power <= 0 || best.Power < median * 15)
        {
            // No clear tone for a long while: go back to the set pitch.
            if (++_lockMisses == 40 && _trackHz != 0)
            {
                // 40 misses at 0.25 s each is 10 s before the mixer returns to the set pitch.
                _trackHz = 0;
                Retune();
            }
            return;
        }

        // Probes are relative to the mixer, so the tracked offset is added back to give the offset
        // from the set pitch.
        var measured = _trackHz + best.Offset;
        // After a signal loss the new reading is taken whole; otherwise it is averaged half and
        // half.
        _offsetHz = _lockMisses > 8 ? measured : _offsetHz + (measured - _offsetHz) * 0.5;
        _lockMisses = 0;
        // The mixer only moves when it is more than 10 Hz off, in 5 Hz steps within ±240 Hz. An
        // offset of 37 Hz gives 35.
        if (Math.Abs(_offsetHz - _trackHz) > 10)
        {
            _trackHz = Math.Clamp(Math.Round(_offsetHz / 5) * 5, -240, 240);
            Retune();
            // Buffered samples were mixed at the old frequency and would show the tone at the old
            // offset.
            Array.Clear(_ringI);
            Array.Clear(_ringQ);
        }
    }

    private static IReadOnlyDictionary<string, string> BuildPatterns()
    {
        var patterns = new Dictionary<string, string>();
        var characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.,?/=+-():;'\"@";
        for (var index = 0; index < characters.Length; index++)
        {
            var character = characters[index];
            patterns[MorseCode.Pattern(character)] = character.ToString();
        }
        // Later entries win, so a prosign replaces any character with the same pattern.
        patterns["-.--."] = "<KN>";
        patterns["...-.-"] = "<SK>";
        patterns[".-..."] = "<AS>";
        patterns["-.-.-"] = "<KA>";
        patterns["........"] = "<HH>";
        patterns["...-."] = "<SN>";
        return patterns;
    }

    private static readonly IReadOnlyDictionary<string, string> Patterns = BuildPatterns();

    /// <summary>Direct-form-II-transposed biquad section.</summary>
    private struct Biquad
    {
        private double _b0;
        private double _b1;
        private double _b2;
        private double _a1;
        private double _a2;
        private double _z1;
        private double _z2;

        /// <summary>
        /// Coefficients are normalised by a0, so Next needs no division, and the sums give unity
        /// gain at DC. _z1 and _z2 are left alone, so retuning keeps the filter state.
        /// </summary>
        public void SetLowPass(double fs, double fc, double q)
        {
            var omega = 2 * Math.PI * fc / fs;
            var alpha = Math.Sin(omega) / (2 * q);
            var cos = Math.Cos(omega);
            var a0 = 1 + alpha;
            _b0 = (1 - cos) / 2 / a0;
            _b1 = (1 - cos) / a0;
            _b2 = (1 - cos) / 2 / a0;
            _a1 = -2 * cos / a0;
            _a2 = (1 - alpha) / a0;
        }

        public double Next(double x)
        {
            var y = _b0 * x + _z1;
            _z1 = _b1 * x - _a1 * y + _z2;
            _z2 = _b2 * x - _a2 * y;
            return y;
        }
    }
}
