namespace FT710Remote.Cat;

/// <summary>The radio's level controls: their CAT opcodes, ranges and formats.</summary>
public static class Controls
{
    public static IReadOnlyDictionary<string, ControlSpec> All { get; } = new[]
    {
        Level("af_gain", "AG0", 0, 255, 3),
        Level("rf_gain", "RG0", 0, 255, 3),
        Level("squelch", "SQ0", 0, 100, 3),
        Level("tx_power", "PC", 5, 100, 3),
        Level("mic_gain", "MG", 0, 100, 3),
        Level("proc_level", "PL", 0, 100, 3),
        Level("processor", "PR0", 0, 1, 1),
        Level("mic_eq", "PR1", 0, 1, 1),
        Level("amc_level", "AO", 0, 100, 3),
        Level("monitor_level", "ML0", 0, 100, 3),
        Level("dnr", "NR0", 0, 1, 1),
        Level("dnr_level", "RL0", 1, 15, 2),
        Level("noise_blanker", "NB0", 0, 1, 1),
        Level("nb_level", "NL0", 0, 10, 3),
        Level("auto_notch", "BC0", 0, 1, 1),
        Level("manual_notch", "BP00", 0, 1, 3),
        // Notch frequency in 10 Hz steps, shown in hertz.
        Level("notch_frequency", "BP01", 1, 320, 3, 10, 3200),
        Level("contour", "CO00", 0, 1, 4),
        Level("contour_frequency", "CO01", 10, 3200, 4),
        Level("preamp", "PA0", 0, 2, 1),
        Level("attenuator", "RA0", 0, 1, 1),
        Level("break-in", "BI", 0, 1, 1),
        // The CW delay code; RadioService.CwDelayFromCode gives its milliseconds.
        Level("break-in-delay", "SD", 0, 33, 2),
    }.ToDictionary(spec => spec.Name);

    private static ControlSpec Level(string name, string opcode, int min, int max, int digits,
        double? uiMin = null, double? uiMax = null) => new()
    {
        Name = name,
        Opcode = opcode,
        ReadCmd = opcode + ";",
        Parse = answer => answer.StartsWith(opcode, StringComparison.Ordinal)
                          && int.TryParse(answer.AsSpan(opcode.Length).TrimEnd(';'), out var value)
            ? value
            : null,
        SetFmt = value => opcode + ((int)Math.Round(Math.Clamp(value, min, max))).ToString("D" + digits) + ";",
        VMin = min,
        VMax = max,
        UiMin = uiMin,
        UiMax = uiMax,
    };
}
