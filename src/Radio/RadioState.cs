namespace FT710Remote.Radio;

/// <summary>
/// Everything known about the radio at one moment. The poll thread mutates the live instance;
/// subscribers get a <see cref="Clone"/>.
/// </summary>
public sealed class RadioState
{
    // Link and identity
    public bool Connected { get; set; }
    public string? LastError { get; set; }
    public string? Port { get; set; }
    public int? Baud { get; set; }
    public bool Mock { get; set; }
    public string RadioId { get; set; } = "";
    public string Model { get; set; } = "";
    public bool? Powered { get; set; }
    public long Sequence { get; set; }

    // What a remote station says its radio can do
    public bool SupportsRadioPower { get; set; }
    public bool SupportsCwMemoryPlayback { get; set; }
    public bool SupportsCwSettings { get; set; }
    public bool SupportsCwText { get; set; }
    public bool CwTextActive { get; set; }

    // VFOs, mode and receive filter
    public long? VfoA { get; set; }
    public long? VfoB { get; set; }
    public char ActiveVfo { get; set; } = 'a';
    public bool Split { get; set; }
    public string? Mode { get; set; }
    public int? FilterIdx { get; set; }
    public int? IfShiftHz { get; set; }
    public int ClarOffset { get; set; }
    public bool RitOn { get; set; }
    public bool XitOn { get; set; }

    // Transmit
    public bool Ptt { get; set; }
    /// <summary>0 off, 1 on, 3 tuning.</summary>
    public int? Tuner { get; set; }
    public int? TunerType { get; set; }
    public int? TxBpf { get; set; }

    // Meters, raw 0-255
    public int? SMeter { get; set; }
    public int? PoMeter { get; set; }
    public int? AlcMeter { get; set; }
    public int? SwrMeter { get; set; }
    public int? CompMeter { get; set; }

    /// <summary>Level controls by their <see cref="Cat.Controls"/> name, in native units.</summary>
    public Dictionary<string, double> Controls { get; set; } = new();
    /// <summary>TX EQ registers keyed eq1f, eq1l, eq1b … eq6b.</summary>
    public Dictionary<string, int> TxEq { get; set; } = new();

    // Settings
    public int AmcRelease { get; set; }
    public int RfSqlVr { get; set; }
    /// <summary>-1 until read.</summary>
    public int Agc { get; set; } = -1;
    public bool VoxOn { get; set; }
    public int VoxGain { get; set; }
    public int VoxDelayIdx { get; set; }
    public int AntiVox { get; set; }
    public int VoxSelect { get; set; }

    // Scope
    public int ScopeSpeed { get; set; }
    public int ScopePeak { get; set; }
    public int ScopeColor { get; set; }
    public int ScopeSpanIdx { get; set; }
    public int ScopeModeIdx { get; set; }
    public int ScopeLevel { get; set; }
    public long ScopeWinLeft { get; set; }
    public long ScopeWinRight { get; set; }
    public string? ScopeStatus { get; set; }
    public bool? ScuLan10 { get; set; }

    // CW
    public bool? CwKeyerEnabled { get; set; }
    public int? CwKeyerType { get; set; }
    public int? CwSpeedWpm { get; set; }
    public int? CwPitchHz { get; set; }
    public bool? CwBreakInEnabled { get; set; }
    public int? CwDelayMs { get; set; }
    public bool? CwFullBreakIn { get; set; }
    public bool CwMemoryPlaybackActive { get; set; }

    // Display
    public int DisplayContrast { get; set; }
    public int DisplayBrightness { get; set; }
    public int DisplayLed { get; set; }
    public bool DisplayBlanked { get; set; }

    /// <summary>A deep copy: the dictionaries are copied too, so the poll thread can go on.</summary>
    public RadioState Clone()
    {
        var copy = (RadioState)MemberwiseClone();
        copy.Controls = new Dictionary<string, double>(Controls);
        copy.TxEq = new Dictionary<string, int>(TxEq);
        return copy;
    }
}
