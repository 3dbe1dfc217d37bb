/*
 * Carries the station radio's state to the client as an immutable record whose properties match
 * RadioState's, minus Port and Baud. When written with ProtocolJson.Options, names are camelCase
 * and null properties are left out, so an unread nullable field arrives as null rather than as
 * zero.
 */
namespace FT710Remote.Protocol;

/// <summary>
/// The station radio's state as the client sees it (radio.state), with what the station lets the
/// client do. The station's own serial port and baud rate stay at the station.
/// </summary>
public sealed record RadioStateMessage
{
    public bool Connected { get; init; }
    public string? LastError { get; init; }
    public bool Mock { get; init; }
    public string RadioId { get; init; } = "";
    public string Model { get; init; } = "";
    /// <summary>
    /// Nullable so that "not known" stays apart from false; the other nullable fields below work
    /// the same way.
    /// </summary>
    public bool? Powered { get; init; }
    public long Sequence { get; init; }

    public bool SupportsRadioPower { get; init; }
    public bool SupportsCwMemoryPlayback { get; init; }
    public bool SupportsCwSettings { get; init; }
    public bool SupportsCwText { get; init; }
    public bool CwTextActive { get; init; }

    public long? VfoA { get; init; }
    public long? VfoB { get; init; }
    /// <summary>
    /// Defaults to 'a' when the sender leaves it unset; a char goes on the wire as a one-character
    /// JSON string.
    /// </summary>
    public char ActiveVfo { get; init; } = 'a';
    public bool Split { get; init; }
    public string? Mode { get; init; }
    public int? FilterIdx { get; init; }
    public int? IfShiftHz { get; init; }
    public int ClarOffset { get; init; }
    public bool RitOn { get; init; }
    public bool XitOn { get; init; }

    public bool Ptt { get; init; }
    public int? Tuner { get; init; }
    public int? TunerType { get; init; }
    public int? TxBpf { get; init; }

    public int? SMeter { get; init; }
    public int? PoMeter { get; init; }
    public int? AlcMeter { get; init; }
    public int? SwrMeter { get; init; }
    public int? CompMeter { get; init; }

    /// <summary>
    /// Both dictionaries start empty rather than null, and a message without them keeps the empty
    /// one, so readers can look up keys without a null check.
    /// </summary>
    public Dictionary<string, double> Controls { get; init; } = new();
    public Dictionary<string, int> TxEq { get; init; } = new();

    public int AmcRelease { get; init; }
    public int RfSqlVr { get; init; }
    /// <summary>
    /// Defaults to -1, as RadioState uses for "not yet read"; being a plain int, it is always
    /// written.
    /// </summary>
    public int Agc { get; init; } = -1;
    public bool VoxOn { get; init; }
    public int VoxGain { get; init; }
    public int VoxDelayIdx { get; init; }
    public int AntiVox { get; init; }
    public int VoxSelect { get; init; }

    public int ScopeSpeed { get; init; }
    public int ScopePeak { get; init; }
    public int ScopeColor { get; init; }
    public int ScopeSpanIdx { get; init; }
    public int ScopeModeIdx { get; init; }
    public int ScopeLevel { get; init; }
    public long ScopeWinLeft { get; init; }
    public long ScopeWinRight { get; init; }
    public string? ScopeStatus { get; init; }
    public bool? ScuLan10 { get; init; }

    public bool? CwKeyerEnabled { get; init; }
    public int? CwKeyerType { get; init; }
    public int? CwSpeedWpm { get; init; }
    public int? CwPitchHz { get; init; }
    public bool? CwBreakInEnabled { get; init; }
    public int? CwDelayMs { get; init; }
    public bool? CwFullBreakIn { get; init; }
    public bool CwMemoryPlaybackActive { get; init; }

    public int DisplayContrast { get; init; }
    public int DisplayBrightness { get; init; }
    public int DisplayLed { get; init; }
    public bool DisplayBlanked { get; init; }
}
