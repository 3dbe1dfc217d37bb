using System;
using System.Threading;

namespace FT710Remote.Audio;

/// <summary>
/// TX-only SSB voice-chain tunables. Immutable for atomic swaps from the UI thread.
/// </summary>
public sealed record TxVoiceParams
{
    /// <summary>
    /// Shared single instance; safe to share because the record is immutable.
    /// </summary>
    public static TxVoiceParams Default { get; } = new();

    /// <summary>High-pass / rumble cutoff Hz.</summary>
    public double HighPassHz { get; init; } = 48.0;

    /// <summary>Downward expander threshold in dBFS; audio below rapidly falls away.</summary>
    public double ExpanderThresholdDb { get; init; } = -45.0;

    /// <summary>Warmth shelf center Hz.</summary>
    public double LowHz { get; init; } = 85.0;
    /// <summary>Warmth shelf gain dB (±12).</summary>
    public double LowDb { get; init; } = 3.0;
    /// <summary>Warmth shelf Q.</summary>
    public double LowQ { get; init; } = 1.4;

    /// <summary>Mud cut center Hz.</summary>
    public double MudHz { get; init; } = 250.0;
    /// <summary>Mud cut gain dB (±12, typically negative).</summary>
    public double MudDb { get; init; } = -3.5;
    /// <summary>Mud cut Q.</summary>
    public double MudQ { get; init; } = 2.0;

    /// <summary>Presence boost HF center for SSB.Wide.</summary>
    public double PresenceWideHz { get; init; } = 3650.0;
    /// <summary>Presence boost Q for SSB.Wide.</summary>
    public double PresenceWideQ { get; init; } = 1.2;

    /// <summary>Presence boost HF center for SSB.Std (below ~3.1 kHz ceiling).</summary>
    public double PresenceStdHz { get; init; } = 2750.0;
    /// <summary>Presence boost Q for SSB.Std.</summary>
    public double PresenceStdQ { get; init; } = 1.4;

    /// <summary>Presence boost dB (±12).</summary>
    public double PresenceDb { get; init; } = 4.0;

    /// <summary>"Big bottom" low-mid weight (0..1).</summary>
    public double BigBottom { get; init; }

    /// <summary>Exciter harmonic amount (0..1).</summary>
    public double Exciter { get; init; }

    /// <summary>Compressor target/comp_drive dB (0..18).</summary>
    public double CompDriveDb { get; init; } = 6.0;

    /// <summary>Mid-density compressor amount dB (0..12).</summary>
    public double DensityDb { get; init; }

    /// <summary>Presence center in Hz for the selected TX voice bandwidth.</summary>
    public double PresenceHz(TxVoiceBandwidth bw) => bw == TxVoiceBandwidth.Wide
        ? PresenceWideHz : PresenceStdHz;

    /// <summary>Presence Q for the selected TX voice bandwidth.</summary>
    public double PresenceQ(TxVoiceBandwidth bw) => bw == TxVoiceBandwidth.Wide
        ? PresenceWideQ : PresenceStdQ;

    /// <summary>Returns a copy with every field clamped into its documented range.</summary>
    public TxVoiceParams Clamped()
    {
        // The with expression copies the record, so the instance being clamped is left unchanged
        // for any thread still holding it.
        return this with
        {
            HighPassHz = Math.Clamp(HighPassHz, 35.0, 100.0),
            ExpanderThresholdDb = Math.Clamp(ExpanderThresholdDb, -60.0, -20.0),
            LowHz = Math.Clamp(LowHz, 40.0, 200.0),
            LowDb = Math.Clamp(LowDb, -12.0, 12.0),
            LowQ = Math.Clamp(LowQ, 0.3, 4.0),
            MudHz = Math.Clamp(MudHz, 120.0, 600.0),
            MudDb = Math.Clamp(MudDb, -12.0, 12.0),
            MudQ = Math.Clamp(MudQ, 0.3, 4.0),
            PresenceWideHz = Math.Clamp(PresenceWideHz, 2000.0, 3900.0),
            PresenceWideQ = Math.Clamp(PresenceWideQ, 0.3, 4.0),
            // Std presence center must stay below the 3.1 kHz SSB.Std ceiling.
            PresenceStdHz = Math.Clamp(PresenceStdHz, 1500.0, 2950.0),
            PresenceStdQ = Math.Clamp(PresenceStdQ, 0.3, 4.0),
            PresenceDb = Math.Clamp(PresenceDb, -12.0, 12.0),
            BigBottom = Math.Clamp(BigBottom, 0.0, 1.0),
            Exciter = Math.Clamp(Exciter, 0.0, 1.0),
            CompDriveDb = Math.Clamp(CompDriveDb, 0.0, 18.0),
            DensityDb = Math.Clamp(DensityDb, 0.0, 12.0)
        };
    }
}

/// <summary>
/// Test-visible telemetry without audio device callbacks hanging on WPF marshaling.
/// </summary>
public sealed class TxVoiceTelemetry
{
    public const int SpectrumLength = 8192;

    private readonly float[] _ring = new float[SpectrumLength];
    private volatile int _sampleRate = 48_000;
    private int _write;

    public float InputPeak => _inputPeak;
    public float OutputPeak => _outputPeak;
    public float ExpanderReductionDb => _expanderDb;
    public float CompressorReductionDb => _compDb;
    public float LimiterReductionDb => _limiterDb;
    public float LevelerGainDb => _levelerDb;
    public int SampleRate => _sampleRate;
    public long Blocks => Interlocked.Read(ref _blocks);

    private volatile float _inputPeak;
    private volatile float _outputPeak;
    private volatile float _expanderDb;
    private volatile float _compDb;
    private volatile float _limiterDb;
    private volatile float _levelerDb;
    private long _blocks;

    /// <summary>
    /// Each field is written separately, so a reader may briefly see peaks from one block and
    /// reduction values from the next.
    /// </summary>
    internal void Publish(float inPeak, float outPeak, float exp, float comp, float lim, float leveler, int rate)
    {
        _inputPeak = inPeak;
        _outputPeak = outPeak;
        _expanderDb = exp;
        _compDb = comp;
        _limiterDb = lim;
        _levelerDb = leveler;
        _sampleRate = rate;
        // The block counter is a long, so it is incremented and read through Interlocked; a
        // volatile long read is not guaranteed atomic on 32-bit runtimes.
        Interlocked.Increment(ref _blocks);
    }

    internal void Push(float sample)
    {
        // Push takes a single writer; the index is read and written without interlocking, so two
        // concurrent pushers could store into the same slot.
        int w = _write;
        _ring[w] = sample;
        // The mask wraps the index only because SpectrumLength is a power of two; 8191 + 1 becomes
        // 0. Changing the length to a non-power of two breaks the wrap.
        _write = (w + 1) & (SpectrumLength - 1);
    }

    /// <summary>Copies the newest samples in chronological order.</summary>
    public void CopyLatest(float[] destination)
    {
        // A destination longer than the ring receives only SpectrumLength samples; the rest of its
        // elements are left untouched.
        int count = Math.Min(destination.Length, SpectrumLength);
        // The write index is read once so the copy uses one consistent end point; samples pushed
        // during the copy may still overwrite older slots being read.
        int end = Volatile.Read(ref _write);
        for (int i = 0; i < count; i++)
            destination[i] = _ring[(end - count + i + SpectrumLength) & (SpectrumLength - 1)];
    }
}

/// <summary>
/// Process-wide TX voice chain settings and telemetry shared between TxPipeline and the UI.
/// </summary>
public sealed class TxVoiceChainSettings
{
    public static TxVoiceChainSettings Shared { get; } = new();

    private volatile bool _ssbActive;
    private volatile bool _voiceEnabled;
    private volatile TxVoiceParams _params = TxVoiceParams.Default;
    /// <summary>
    /// Starts at the enum's zero value until the UI assigns a bandwidth.
    /// </summary>
    private volatile TxVoiceBandwidth _bandwidth;

    public TxVoiceTelemetry Telemetry { get; } = new();

    /// <summary>Mode is LSB or USB.</summary>
    public bool SsbActive { get => _ssbActive; set => _ssbActive = value; }

    /// <summary>Local TX voice chain enabled.</summary>
    public bool VoiceEnabled { get => _voiceEnabled; set => _voiceEnabled = value; }

    /// <summary>Presence filter selection.</summary>
    public TxVoiceBandwidth Bandwidth { get => _bandwidth; set => _bandwidth = value; }

    /// <summary>Current voice-chain controls; assignments are atomically visible to UI.</summary>
    public TxVoiceParams Params
    {
        get => _params;
        // Null falls back to the defaults, and every assignment is clamped, so readers never see
        // an out-of-range value. Readers get the whole record reference at once, never a mix of
        // two parameter sets.
        set => _params = (value ?? TxVoiceParams.Default).Clamped();
    }

    /// <summary>Test hook: disables adaptive leveler and uses fixed normalization gain.</summary>
    internal bool FixedGainForTests { get; set; }
}
