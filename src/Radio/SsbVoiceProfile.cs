namespace FT710Remote.Radio;

/// <summary>
/// A one-press SSB transmit voice: the TX BPF, the speech processor switched on at a level, and
/// the three processor EQ bands (P.EQ1-3, the radio's EQ bands 3-5, which are the ones in use
/// while the processor is on). Ragchew keeps the wide, natural sound; DX narrows the passband,
/// cuts the lows and lifts the presence range for punch.
/// </summary>
public sealed class SsbVoiceProfile
{
    public static SsbVoiceProfile Ragchew { get; } = new("RAGCHEW", txBpfIndex: 1, processorLevel: 15,   // 100-2900 Hz
    [
        new SsbEqBand(3, 0, 200, 2, 5),
        new SsbEqBand(4, 600, 1000, 0, 5),
        new SsbEqBand(5, 1400, 2600, 2, 5),
    ]);

    public static SsbVoiceProfile Dx { get; } = new("DX", txBpfIndex: 3, processorLevel: 50,               // 300-2700 Hz
    [
        new SsbEqBand(3, 0, 300, -6, 5),
        new SsbEqBand(4, 600, 900, -2, 5),
        new SsbEqBand(5, 1400, 2200, 6, 4),
    ]);

    private SsbVoiceProfile(string name, int txBpfIndex, int processorLevel, IReadOnlyList<SsbEqBand> bands)
    {
        Name = name;
        TxBpfIndex = txBpfIndex;
        ProcessorLevel = processorLevel;
        Bands = bands;
    }

    public string Name { get; }
    public int TxBpfIndex { get; }
    public int ProcessorLevel { get; }
    public IReadOnlyList<SsbEqBand> Bands { get; }

    /// <summary>The USB MOD GAIN the profile sets; null leaves the operator's own setting.</summary>
    public int? UsbDrive => null;

    /// <summary>
    /// Sends the profile to a connected radio in USB or LSB. Nothing is sent otherwise; the
    /// caller reads the values back to verify them.
    /// </summary>
    public SsbProfileApplyResult Apply(IRadioSession radio)
    {
        if (!radio.State.Connected) return new(false, SsbProfileApplyStatus.NotConnected);
        if (radio.State.Mode is not ("USB" or "LSB")) return new(false, SsbProfileApplyStatus.WrongMode);
        if (!radio.TxBpfSupported) return new(false, SsbProfileApplyStatus.TxBandwidthUnavailable);
        radio.SetTxBpf(TxBpfIndex);
        // A level above zero switches the processor on as it sets the level.
        radio.SetControl("proc_level", ProcessorLevel);
        foreach (var band in Bands)
        {
            radio.SetEqFreq(band.Band, band.FreqIdx);
            radio.SetEqLevel(band.Band, band.LevelDb);
            radio.SetEqBwth(band.Band, band.Bwth);
        }
        return new(true, SsbProfileApplyStatus.Applied);
    }
}
