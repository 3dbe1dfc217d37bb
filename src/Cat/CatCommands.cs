namespace FT710Remote.Cat;

/// <summary>CAT command texts, mode codes and the receive filter width tables.</summary>
public static class CatCommands
{
    public const string ReadId = "ID;";
    public const string ReadPower = "PS;";
    public const string ReadSMeter = "SM0;";
    public const string WritePowerOn = "PS1;";

    /// <summary>MD0 mode codes by the console's mode names.</summary>
    public static readonly IReadOnlyDictionary<string, string> CodeToMode = new Dictionary<string, string>
    {
        ["1"] = "LSB", ["2"] = "USB", ["3"] = "CW", ["4"] = "FM", ["5"] = "AM", ["6"] = "RTTY-L",
        ["7"] = "CW-L", ["8"] = "DATA-L", ["9"] = "RTTY-U", ["A"] = "DATA-FM", ["B"] = "FM-N",
        ["C"] = "DATA", ["D"] = "AM-N",
    };

    public static readonly IReadOnlyDictionary<string, string> ModeToCode =
        CodeToMode.ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>Yaesu ID answers by model; only the FT-710 is supported.</summary>
    public static readonly IReadOnlyDictionary<string, string> KnownIds = new Dictionary<string, string>
    {
        ["0800"] = "FT-710", ["0761"] = "FTDX10", ["0681"] = "FTDX101D", ["0682"] = "FTDX101MP",
        ["0670"] = "FT-991A", ["0650"] = "FT-891",
    };

    /// <summary>SSB receive widths (Hz) by SH index; index 0 is the radio's default.</summary>
    private static readonly int[] SsbWidths =
    [
        0, 300, 400, 600, 850, 1100, 1200, 1500, 1650, 1800, 1950, 2100, 2250, 2400, 2450, 2500,
        2600, 2700, 2800, 2900, 3000, 3200, 3500, 4000,
    ];

    /// <summary>CW and DATA receive widths (Hz) by SH index; index 0 is the radio's default.</summary>
    private static readonly int[] CwWidths =
    [
        0, 50, 100, 150, 200, 250, 300, 350, 400, 450, 500, 600, 800, 1200, 1400, 1700, 2000,
        2400, 3000, 3200, 3500, 4000,
    ];

    /// <summary>The SSB filter labels the console offers, by SH index.</summary>
    public static readonly IReadOnlyDictionary<string, int> SsbFilterIndex = new Dictionary<string, int>
    {
        ["2.1"] = 11, ["2.7"] = 17, ["3.0"] = 20,
    };

    public static int CwWidthCount => CwWidths.Length - 1;

    /// <summary>Nine digits of hertz, as FA/FB take them.</summary>
    public static string EncodeFreq(long hz) => hz.ToString("D9");

    public static string? ModelForIdReply(string? reply) =>
        reply is { Length: >= 7 } && reply.StartsWith("ID", StringComparison.Ordinal)
        && KnownIds.TryGetValue(reply[2..6], out var model) ? model : null;

    public static int? SsbWidthHz(int index) => index is >= 1 and < 24 ? SsbWidths[index] : null;

    public static int? CwWidthHz(int index) => index >= 1 && index < CwWidths.Length ? CwWidths[index] : null;

    /// <summary>The CW width index nearest to <paramref name="hz"/>.</summary>
    public static int CwIndexForHz(int hz) =>
        Enumerable.Range(1, CwWidthCount).MinBy(index => Math.Abs(CwWidths[index] - hz));

    /// <summary>The console's label for an SSB index, or "" when it has none.</summary>
    public static string FilterLabelForIndex(int index) =>
        SsbFilterIndex.FirstOrDefault(pair => pair.Value == index).Key ?? "";
}
