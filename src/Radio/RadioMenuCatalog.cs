using System.Collections.Generic;
using System.Linq;

namespace FT710Remote.Radio;

/// <summary>
/// The EX menu settings this console addresses, keyed by their six-digit menu address
/// ("030405"). Ranges and labels follow what the console itself writes and shows for each.
/// </summary>
public static class RadioMenuCatalog
{
    private static readonly string[] TxBpfLabels =
        ["50 – 3050 Hz", "100 – 2900 Hz", "200 – 2800 Hz", "300 – 2700 Hz", "400 – 2600 Hz"];

    // MOD SOURCE: 0 is the MIC jack and 1 is USB; 2 and 3 are accepted but not named by the console.
    private static readonly string[] ModSourceLabels = ["MIC", "USB", "2", "3"];

    private static readonly Dictionary<string, RadioMenuItem> Items = new RadioMenuItem[]
    {
        // The SSB filter adds the wide 50 – 4000 Hz setting, written as 6.
        new() { Address = "010113", Name = "SSB TX BPF", Kind = RadioMenuKind.Choice,
            Options = [.. TxBpfLabels.Select((label, i) => new RadioMenuOption(i.ToString(), label)),
                new RadioMenuOption("6", "50 – 4000 Hz")] },
        Choice("010114", "SSB MOD SOURCE", ModSourceLabels),
        UsbModGain("010115", "SSB USB MOD GAIN"),
        Choice("010213", "AM TX BPF", TxBpfLabels),
        Choice("010214", "AM MOD SOURCE", ModSourceLabels),
        UsbModGain("010215", "AM USB MOD GAIN"),
        Choice("010313", "FM MOD SOURCE", ModSourceLabels),
        UsbModGain("010314", "FM USB MOD GAIN"),
        Choice("010413", "DATA TX BPF", TxBpfLabels),
        Choice("010414", "DATA MOD SOURCE", ModSourceLabels),
        UsbModGain("010415", "DATA USB MOD GAIN"),
        // PC keying: 1 keys from RTS, 2 from DTR; 0 and 3 are accepted but not named by the console.
        Choice("020115", "PC KEYING", ["0", "RTS", "DTR", "3"]),
        Choice("020116", "CW BREAK-IN TYPE", ["SEMI", "FULL"]),
        Choice("020201", "CW KEYER TYPE",
            ["Straight (OFF)", "Bug", "Iambic A (ELEKEY-A)", "Iambic B (ELEKEY-B)", "ELEKEY-Y", "ACS"]),
        Choice("030102", "RF/SQL VR", ["RF", "SQL", "SQL (FM)"]),
        Choice("030104", "TUNER TYPE", ["INT", "INT (FAST)", "EXT", "ATAS"]),
        Choice("030126", "SCU-LAN10", ["OFF", "ON"]),
        Choice("030301", "AMC RELEASE", ["FAST", "MID", "SLOW"]),
        Choice("030405", "VOX SELECT", ["MIC", "USB", "REAR"]),
    }
    .Concat(TxEq("MIC EQ", 2))
    .Concat(TxEq("PROC EQ", 11))
    .ToDictionary(item => item.Address, StringComparer.Ordinal);

    private static readonly Dictionary<string, string> Sections = new()
    {
        ["01"] = "RADIO SETTING", ["02"] = "CW SETTING", ["03"] = "OPERATION SETTING",
    };

    private static readonly Dictionary<string, string> Titles = new()
    {
        ["0101"] = "MODE SSB", ["0102"] = "MODE AM", ["0103"] = "MODE FM", ["0104"] = "MODE DATA",
        ["0201"] = "MODE CW", ["0202"] = "KEYER",
        ["0301"] = "GENERAL", ["0303"] = "TX AUDIO", ["0304"] = "TX GENERAL",
    };

    /// <summary>The items by submenu (the first four digits of the address), in menu order.</summary>
    public static IReadOnlyList<RadioMenuGroup> Groups { get; } = Items.Values
        .OrderBy(item => item.Address, StringComparer.Ordinal)
        .GroupBy(item => item.Address[..4])
        .Select(group => new RadioMenuGroup(Sections[group.Key[..2]], Titles[group.Key], group.ToList()))
        .ToList();

    /// <summary>The item at a six-digit menu address, or null when the console does not address it.</summary>
    public static RadioMenuItem? Find(string address6) => Items.GetValueOrDefault(address6);

    private static RadioMenuItem Choice(string address, string name, string[] labels) => new()
    {
        Address = address, Name = name, Kind = RadioMenuKind.Choice,
        Options = labels.Select((label, i) => new RadioMenuOption(i.ToString(), label)).ToArray(),
    };

    private static RadioMenuItem UsbModGain(string address, string name) => new()
    {
        Address = address, Name = name, Kind = RadioMenuKind.Number, Digits = 3, Min = 0, Max = 100,
    };

    /// <summary>
    /// Three bands of frequency, level and width registers from menu 0303{first}. The frequency is
    /// a two-digit index: 0 is OFF, then 100 Hz steps above each band's base (0, 600, 1400 Hz).
    /// </summary>
    private static IEnumerable<RadioMenuItem> TxEq(string title, int first)
    {
        (int freqMax, int freqBase)[] bands = [(7, 0), (9, 600), (18, 1400)];
        for (var band = 0; band < bands.Length; band++)
        {
            var (freqMax, freqBase) = bands[band];
            var register = first + band * 3;
            var name = $"{title} {band + 1}";
            yield return new RadioMenuItem
            {
                Address = $"0303{register:D2}", Name = name + " FREQ", Kind = RadioMenuKind.Choice,
                Options = Enumerable.Range(0, freqMax + 1)
                    .Select(i => new RadioMenuOption(i.ToString("D2"), i == 0 ? "OFF" : $"{freqBase + i * 100} Hz"))
                    .ToArray(),
            };
            yield return new RadioMenuItem
            {
                Address = $"0303{register + 1:D2}", Name = name + " LEVEL", Kind = RadioMenuKind.Number,
                Digits = 2, Min = -20, Max = 10, Unit = "dB",
            };
            yield return new RadioMenuItem
            {
                Address = $"0303{register + 2:D2}", Name = name + " BWTH", Kind = RadioMenuKind.Number,
                Digits = 2, Min = 0, Max = 10,
            };
        }
    }
}
