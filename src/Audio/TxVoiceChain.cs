using NAudio.Wave;

namespace FT710Remote.Audio;

/// <summary>
/// Speech processor for the SSB transmit path: shapes and densifies the microphone audio before
/// it goes to the radio.
/// </summary>
/// <remarks>
/// Low cut → input leveler → downward expander → presence EQ → "big bottom" bass harmonics →
/// exciter → drive → compressor → soft clip → low-pass ceiling → lookahead limiter. Voice off is
/// a click-free crossfade to the leveled, high-passed dry signal; low cut, the ceiling low-pass
/// and the limiter always apply. Allocation-free in <see cref="Read"/>.
/// </remarks>
public sealed class TxVoiceChain : ISampleProvider
{
    private readonly ISampleProvider source;
    private readonly TxVoiceChainSettings settings;
    private readonly int channels;
    private readonly double rate;

    private readonly Biquad[][] highPass, lowPass, eq;   // built to targets; glided in coefficients
    private readonly Biquad[][] bbSplit, bbHarm, exSplit, exHarm;
    private readonly double[] bbEnv, exEnv;
    private readonly double envAttack, envRelease;
    private TxVoiceBandwidth builtFor;
    private Glide now;                                   // what the coefficients currently are

    /// <summary>One operating point — high-pass, expander, EQ, bottom, exciter, drive, density.</summary>
    private readonly record struct Glide(
        double HighPassHz, double ExpanderThresholdDb, double LowHz, double LowDb, double LowQ,
        double MudHz, double MudDb, double MudQ, double PresenceHz, double PresenceDb,
        double PresenceQ, double BigBottom, double Exciter, double CompDriveDb, double DensityDb)
    {
        public static Glide From(TxVoiceParams p, TxVoiceBandwidth bw) => new(
            p.HighPassHz, p.ExpanderThresholdDb, p.LowHz, p.LowDb, p.LowQ, p.MudHz, p.MudDb, p.MudQ,
            p.PresenceHz(bw), p.PresenceDb, p.PresenceQ(bw), p.BigBottom, p.Exciter,
            p.CompDriveDb, p.DensityDb);

        public bool SameEq(Glide o) =>
            LowHz == o.LowHz && LowDb == o.LowDb && LowQ == o.LowQ &&
            MudHz == o.MudHz && MudDb == o.MudDb && MudQ == o.MudQ &&
            PresenceHz == o.PresenceHz && PresenceDb == o.PresenceDb && PresenceQ == o.PresenceQ;

        /// <summary>Advance linearly in dB (0.5 dB per 10 ms block) and geometrically in frequency
        /// and Q (4% / 5% per block). The step scales with <c>blocks</c>, the number of 10 ms DSP
        /// blocks since the last call, so the transition time does not depend on how large the
        /// callbacks are — slider movement sweeps instead of zippering.</summary>
        public Glide Toward(Glide g, double blocks) => new(
            Ratio(HighPassHz, g.HighPassHz, 0.04 * blocks),
            Lin(ExpanderThresholdDb, g.ExpanderThresholdDb, 0.5 * blocks),
            Ratio(LowHz, g.LowHz, 0.04 * blocks), Lin(LowDb, g.LowDb, 0.5 * blocks),
            Ratio(LowQ, g.LowQ, 0.05 * blocks),
            Ratio(MudHz, g.MudHz, 0.04 * blocks), Lin(MudDb, g.MudDb, 0.5 * blocks),
            Ratio(MudQ, g.MudQ, 0.05 * blocks),
            Ratio(PresenceHz, g.PresenceHz, 0.04 * blocks), Lin(PresenceDb, g.PresenceDb, 0.5 * blocks),
            Ratio(PresenceQ, g.PresenceQ, 0.05 * blocks),
            Lin(BigBottom, g.BigBottom, 0.03 * blocks), Lin(Exciter, g.Exciter, 0.03 * blocks),
            Lin(CompDriveDb, g.CompDriveDb, 0.5 * blocks), Lin(DensityDb, g.DensityDb, 0.5 * blocks));

        private static double Lin(double now, double goal, double step) =>
            Math.Abs(goal - now) <= step ? goal : now + Math.Sign(goal - now) * step;
        private static double Ratio(double now, double goal, double fraction)
        {
            double step = 1 + fraction;
            double r = goal / now;
            // Steps by at most the factor (1 + fraction) per call and snaps to the goal once
            // within it. Example: a 100 Hz high-pass heading for 200 Hz with one 10 ms block goes
            // 104, 108.16, and so on, about 18 blocks. A zero now or goal makes the ratio zero,
            // infinite or NaN.
            return r <= step && r >= 1 / step ? goal : now * (r > 1 ? step : 1 / step);
        }
    }
    private readonly EnvelopeDynamics expander, compressor;
    private readonly LookaheadLimiter limiter;
    private readonly InputLeveler leveler;
    private readonly double dryGain = Math.Pow(10d, 0.3);   // +6 dB
    private float voiceMix;                              // 0..1, slewed so on/off never clicks
    private readonly float voiceStep;
    private readonly float[] frameDry, frameWet;
    private volatile bool resetRequested;                // consumer-thread handshake: reset inside Read

    public WaveFormat WaveFormat => source.WaveFormat;

    public float LimiterReductionDb => limiter.LastReductionDb;
    /// <summary>
    /// Reports 10 dB minus the compressor's last gain, so a gain of +10 dB reads as 0 dB of
    /// reduction; the same offset is used for the published meter in Read.
    /// </summary>
    public float CompressorReductionDb => (float)(-(compressor.LastGainDb - 10d));

    public TxVoiceChain(ISampleProvider source, TxVoiceChainSettings? settings = null)
    {
        if (source.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat)
            throw new ArgumentException("TxVoiceChain needs IEEE float samples.", nameof(source));
        this.source = source;
        this.settings = settings ?? TxVoiceChainSettings.Shared;
        channels = source.WaveFormat.Channels;
        rate = source.WaveFormat.SampleRate;
        builtFor = this.settings.Bandwidth;

        now = Glide.From(this.settings.Params, builtFor);
        // Each channel gets its own filter instances because biquads keep per-channel delay state.
        highPass = PerChannel(() => Biquad.ButterworthHighPass(now.HighPassHz, rate, 4));
        lowPass = PerChannel(() => Biquad.ButterworthLowPass(LowPassHz(builtFor), rate, 8));
        eq = PerChannel(() => EqSections(now, rate));
        bbSplit = PerChannel(() => [Biquad.HighPass(60, 0.7071, rate), Biquad.LowPass(110, 0.7071, rate)]);
        bbHarm = PerChannel(() => [Biquad.HighPass(120, 0.7071, rate), Biquad.HighPass(120, 0.7071, rate), Biquad.LowPass(400, 0.7071, rate)]);
        exSplit = PerChannel(() => [Biquad.HighPass(1400, 0.7071, rate), Biquad.HighPass(1400, 0.7071, rate),
                                    Biquad.LowPass(1950, 0.7071, rate), Biquad.LowPass(1950, 0.7071, rate)]);
        exHarm = PerChannel(() => [Biquad.HighPass(2800, 0.7071, rate), Biquad.HighPass(2800, 0.7071, rate),
                                   Biquad.LowPass(3900, 0.7071, rate)]);
        bbEnv = new double[channels];
        exEnv = new double[channels];
        // The time constant is 2 ms. At 48 kHz the coefficient is exp(−1/96), about 0.9897.
        envAttack = Math.Exp(-1.0 / (0.002 * rate));    // follower attack: fast
        envRelease = Math.Exp(-1.0 / (0.060 * rate));

        expander = EnvelopeDynamics.Expander(rate, () => now.ExpanderThresholdDb);
        compressor = EnvelopeDynamics.Compressor(rate);
        leveler = new InputLeveler(rate);
        limiter = new LookaheadLimiter(channels, rate, 3d, 60d, 0.84f);
        // Math.Max keeps the step finite if the rate were below 50 Hz.
        voiceStep = (float)(1.0 / Math.Max(1.0, rate * 20.0 / 1000.0));   // 20 ms on/off slew
        voiceMix = this.settings.VoiceEnabled ? 1f : 0f;
        frameDry = new float[channels];
        frameWet = new float[channels];
    }

    /// <summary>Low-pass ceiling for a bandwidth window: 3 kHz standard, 3.95 kHz wide.</summary>
    public static double LowPassHz(TxVoiceBandwidth bw) =>
        bw == TxVoiceBandwidth.Wide ? 3950d : 3000d;

    /// <summary>The three EQ sections at the defaults.</summary>
    public static Biquad[] EqSections(TxVoiceBandwidth bw, double rate)
    {
        var g = Glide.From(TxVoiceParams.Default, bw);
        return EqSections(g, rate);
    }

    public static Biquad[] EqSections(TxVoiceParams p, TxVoiceBandwidth bw, double rate)
    {
        // Parameters are clamped before use, matching ResponseDb.
        var g = Glide.From(p.Clamped(), bw);
        return EqSections(g, rate);
    }

    private static Biquad[] EqSections(Glide g, double rate) =>
    [
        Biquad.Peaking(g.LowHz, g.LowDb, g.LowQ, rate),
        Biquad.Peaking(g.MudHz, g.MudDb, g.MudQ, rate),
        Biquad.Peaking(g.PresenceHz, g.PresenceDb, g.PresenceQ, rate),
    ];

    /// <summary>The filter-stage magnitude (dB) at <paramref name="hz"/> for a batch of
    /// parameters: high-pass and low-pass always, the EQ sections only with voice on.</summary>
    public static double ResponseDb(TxVoiceParams p, TxVoiceBandwidth bw, bool voice, double hz,
                                    double rate = 48_000)
    {
        p = p.Clamped();
        double db = Biquad.MagnitudeDb(Biquad.ButterworthHighPass(p.HighPassHz, rate, 4), hz, rate)
                  + Biquad.MagnitudeDb(Biquad.ButterworthLowPass(LowPassHz(bw), rate, 8), hz, rate);
        // The EQ only counts with voice on, matching the bypass path, which skips it.
        if (voice) db += Biquad.MagnitudeDb(EqSections(p, bw, rate), hz, rate);
        return db;
    }

    private Biquad[][] PerChannel(Func<Biquad[]> make)
    {
        var a = new Biquad[channels][];
        for (int c = 0; c < channels; c++) a[c] = make();
        return a;
    }

    /// <summary>Request a full chain reset; the next <see cref="Read"/> performs it on the audio
    /// thread, since direct cross-thread filter mutation isn't safe.</summary>
    public void Reset() => resetRequested = true;

    /// <summary>Full state wipe — runs on the audio thread at the top of Read.</summary>
    private void ResetNow()
    {
        leveler.Reset();
        foreach (var bank in new[] { highPass, lowPass, eq, bbSplit, bbHarm, exSplit, exHarm })
            foreach (var chan in bank) foreach (var b in chan) b.Reset();
        Array.Clear(bbEnv);
        Array.Clear(exEnv);
        expander.Reset();
        compressor.Reset();
        limiter.Reset();
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // The reset is handled before the read and before the SSB check, so a pending request is
        // consumed even while only meters run.
        if (resetRequested)                  // before the early return: a telemetry-only
        {                                    // engine still clears here, on the reader thread
            resetRequested = false;
            ResetNow();
        }

        int read = source.Read(buffer, offset, count);
        if (read <= 0) return read;

        if (!settings.SsbActive)
        {
            // Telemetry-only read for the setup screen: meters, no DSP, no gain change.
            float peakOnly = 0f;
            // Only whole frames are walked; a trailing partial frame is neither metered nor
            // processed.
            for (int i = offset; i + channels <= offset + read; i += channels)
            {
                for (int c = 0; c < channels; c++)
                    peakOnly = Math.Max(peakOnly, Math.Abs(buffer[i + c]));
                // Only the first channel of each frame feeds the telemetry sample stream.
                settings.Telemetry.Push(buffer[i]);
            }
            settings.Telemetry.Publish(peakOnly, peakOnly, 0f, 0f, 0f, 0f, (int)rate);
            return read;
        }

        var bw = settings.Bandwidth;
        // Only the ceiling low-pass depends on bandwidth directly. The presence EQ follows through
        // Glide.From and glides.
        if (bw != builtFor)
        {
            builtFor = bw;
            RebuildLowPass(bw);
        }

        int frames = read / channels;
        UpdateParameters(settings.Params, bw, frames);

        // Snapshot once per call: the settings may be flipped from the UI thread mid-block, and
        // several derived values are expensive to recompute per sample.
        bool voice = settings.VoiceEnabled;
        double bigBottom = now.BigBottom;
        double exciter = now.Exciter;
        double compDrive = Math.Pow(10, now.CompDriveDb / 20);
        double densityScale = Math.Pow(10, now.DensityDb / 20);

        float peakIn = 0f, peakOut = 0f;
        double env = 1;
        for (int f = 0; f < frames; f++)
        {
            int i = offset + f * channels;

            // Input leveler (bypassed with a fixed unity gain for tests), driven by the
            // high-passed frame peak.
            double framePeak = 0;
            for (int c = 0; c < channels; c++)
            {
                float x = buffer[i + c];
                // NaN or infinite input becomes silence so it cannot poison the filter and
                // envelope state.
                if (!float.IsFinite(x)) x = 0f;
                peakIn = Math.Max(peakIn, Math.Abs(x));
                double d = Biquad.Run(highPass[c], x);      // drive the level estimate after low-cut
                frameDry[c] = (float)d;
                framePeak = Math.Max(framePeak, Math.Abs(d));
            }
            // The leveler sees one peak per frame across all channels, so every channel shares one
            // gain.
            double lvl = settings.FixedGainForTests ? 1.0 : leveler.Process(framePeak);
            double lvCheck = framePeak * lvl;               // leveled level drives the expander
            for (int c = 0; c < channels; c++) frameDry[c] = (float)(frameDry[c] * lvl);

            // env keeps the last frame's expander gain after the loop and feeds the expander
            // meter.
            env = expander.Process(lvCheck);

            // Wet path: EQ → bottom support → exciter → drive. Each stage is skipped at zero,
            // so a zeroed control is bit-exact.
            double wpk = 0;
            for (int c = 0; c < channels; c++)
            {
                double w = Biquad.Run(eq[c], frameDry[c] * env);
                if (bigBottom > 0) w = BigBottom(c, w, bigBottom);
                if (exciter > 0) w = Exciter(c, w, exciter);

                w *= compDrive;

                frameWet[c] = (float)w;
                wpk = Math.Max(wpk, Math.Abs(w));
            }

            double g = compressor.Process(wpk);
            // Moves the mix by voiceStep per frame, so a full on/off swing takes about 20 ms. At
            // 48 kHz that is 960 frames, since voiceStep = 1/960.
            voiceMix = voice
                ? Math.Min(1f, voiceMix + voiceStep)
                : Math.Max(0f, voiceMix - voiceStep);

            for (int c = 0; c < channels; c++)
            {
                // The dry path gets +6 dB so bypass sits nearer the processed loudness; the test
                // flag keeps it at unity.
                double d = settings.FixedGainForTests ? frameDry[c] : frameDry[c] * dryGain;
                double wetX = SoftClip(frameWet[c] * g * densityScale);
                // Crossfades linearly: 0 gives pure dry, 1 gives pure wet.
                double mixed = d + (wetX - d) * voiceMix;
                // The low-pass sits after the mix, so bypassed audio is also bandwidth-limited.
                frameDry[c] = (float)Biquad.Run(lowPass[c], mixed);   // ceiling low-pass
            }

            // The limiter writes the finished frame into the output buffer at this frame's
            // position.
            limiter.Process(frameDry, buffer, i);

            for (int c = 0; c < channels; c++) peakOut = Math.Max(peakOut, Math.Abs(buffer[i + c]));
            settings.Telemetry.Push(buffer[i]);
        }

        // The expander's gain is turned into dB of attenuation and scaled by the mix, so its meter
        // falls to zero with voice off. The 1e-6 floor caps the reading at 120 dB.
        float expanderDb = (float)(-20.0 * Math.Log10(Math.Max(env, 1e-6)) * voiceMix);
        float compressorDb = (float)(-(compressor.LastGainDb - 10d) * voiceMix);

        settings.Telemetry.Publish(peakIn, peakOut,
                                   expanderDb, compressorDb,
                                   -limiter.LastReductionDb,
                                   (float)leveler.GainDb, (int)rate);
        return read;
    }

    // -- DSP ----------------------------------------------------------------------------

    /// <summary>Identity up to 0.5, then a tanh knee bounded at 0.8; the ceiling is still
    /// guaranteed downstream — a hard clipper's harmonic spray reads as "buzzy/metallic" with a
    /// strong exciter.</summary>
    internal static double SoftClip(double x)
    {
        const double t = 0.5;
        const double max = 0.8;
        double a = Math.Abs(x);
        if (a <= t) return x;
        // Continuous at 0.5, with slope 1 there, and approaches 0.8 without reaching it. Example:
        // 0.8 in gives 0.5 + 0.3·tanh(1), about 0.728.
        return Math.Sign(x) * (t + (max - t) * Math.Tanh((a - t) / (max - t)));
    }

    private double BigBottom(int c, double x, double blend)
    {
        double s = Biquad.Run(bbSplit[c], x);
        double env = Math.Max(Follow(ref bbEnv[c], Math.Abs(s)), 1e-5);
        // Squaring a signal doubles its frequency. Dividing by the envelope keeps that octave at
        // the input's level instead of its square.
        double a = s * s / env;                                   // octave up (squaring)
        double drive = 1.5;
        // Normalized tanh saturation minus the clean signal, leaving only the added odd harmonics
        // at envelope scale.
        double b = env * Math.Tanh(drive * s / env) / Math.Tanh(drive) - s;   // odd harmonics (saturation)
        double wet = Biquad.Run(bbHarm[c], 0.7 * a
                                           + 0.3 * b);
        // Cuts part of the 60–110 Hz fundamental and adds the 120–400 Hz harmonics. The low end is
        // implied for bandwidths that cannot carry the fundamental.
        return x - blend * 0.5 * s + blend * 1.5 * wet;
    }

    private double Exciter(int c, double x, double blend)
    {
        double s = Biquad.Run(exSplit[c], x);
        double env = Follow(ref exEnv[c], Math.Abs(s));
        // Squares the 1.4–1.95 kHz band to make its second harmonic, then keeps only 2.8–3.9 kHz.
        double sq = Biquad.Run(exHarm[c], s * s / Math.Max(env, 1e-5));   // 2nd harmonic
        return x + blend * 1.5 * sq;
    }

    /// <summary>One-pole level follower; fast attack, slow release so amplitude reads sustained
    /// (square-law detection fluctuates at the signal's own rate, which works against the sub).</summary>
    private double Follow(ref double state, double level)
    {
        double c = level > state ? envAttack : envRelease;
        // Updates the follower as a one-pole: state = level + (state − level)·coefficient. The
        // coefficient is exp(−1/(τ·rate)) with τ = 2 ms when rising and 60 ms when falling.
        return state = level + (state - level) * c;
    }

    /// <summary>Glide toward the targets a step per callback and recompute only the filters that
    /// moved — slider movement sweeps the curve instead of jumping it.</summary>
    private void UpdateParameters(TxVoiceParams target, TxVoiceBandwidth bw, int frames)
    {
        var goal = Glide.From(target, bw);
        // Records compare by value, so once every field has reached its goal no filter is rebuilt.
        if (goal == now) return;
        // Converts the callback length into 10 ms blocks so glide speed depends on time, not
        // buffer size. At 48 kHz, 480 frames is 1 block and 1024 frames is about 2.13 blocks.
        double blocks = frames / (rate * 0.010);           // 10 ms DSP blocks in this callback
        var next = now.Toward(goal, blocks);
        // The filters keep their state and only take new coefficients, so a sweep continues
        // without resetting the delay lines.
        if (next.HighPassHz != now.HighPassHz)
            for (int c = 0; c < channels; c++)
            {
                var b = Biquad.ButterworthHighPass(next.HighPassHz, rate, 4);
                for (int s = 0; s < b.Length; s++) highPass[c][s].CopyCoefficients(b[s]);
            }
        if (!next.SameEq(now))
            for (int c = 0; c < channels; c++)
            {
                var b = EqSections(next, rate);
                for (int s = 0; s < b.Length; s++) eq[c][s].CopyCoefficients(b[s]);
            }
        now = next;
    }

    private void RebuildLowPass(TxVoiceBandwidth bw)
    {
        double hz = LowPassHz(bw);
        for (int c = 0; c < channels; c++)
        {
            var b = Biquad.ButterworthLowPass(hz, rate, 8);
            for (int s = 0; s < b.Length; s++) lowPass[c][s].CopyCoefficients(b[s]);
        }
    }
}
