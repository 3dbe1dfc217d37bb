using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace FT710Remote.Cat;

public sealed record ComPortInfo(string Device, string Description,
    bool SiLabs, string? Role, bool Bluetooth = false, string? UsbDevice = null,
    string? Radio = null)
{
    // The choice for leaving the CW keying port unused.
    public static ComPortInfo NoCwKeyingPort { get; } = new("", "None (leave free for other programs)",
        false, "none");

    // Whether the port has been identified as belonging to a radio other than the FT-710.
    public bool OtherRadio => Radio != null && Radio != PortDiscovery.Ft710;

    public string Display => Role switch
    {
        "cat" => $"{Device} — {Radio ?? "Yaesu radio (not identified)"} CAT (Enhanced)",
        "ptt" => $"{Device} — {Radio ?? "Yaesu radio (not identified)"} Standard",
        "none" => Description,
        _ => $"{Device} — {Description}",
    };
}

public static class PortDiscovery
{
    public const string Ft710 = "FT-710";

    public static List<ComPortInfo> Find()
    {
        var ports = new List<ComPortInfo>();
        // WMI supplies the descriptive names and PnP IDs that roles depend on; without it every
        // port is listed as unidentified.
        try
        {
            using var search = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (ManagementObject device in search.Get())
            {
                var port = Describe(device["Name"]?.ToString() ?? "", device["PNPDeviceID"]?.ToString() ?? "");
                if (port != null) ports.Add(port);
            }
        }
        catch
        {
            // WMI missing or blocked; fall back to the raw port list.
        }

        string[] names;
        // If the port list cannot be read, the result holds only what WMI returned, possibly
        // nothing.
        try { names = SerialPort.GetPortNames(); }
        catch { names = Array.Empty<string>(); }

        AddUnlisted(ports, names);

        // Numeric order so COM10 follows COM9 rather than COM1; a name without a number after
        // removing "COM" sorts last as 9999.
        ports.Sort((a, b) => NaturalCom(a.Device).CompareTo(NaturalCom(b.Device)));
        return Identify(ports, KnownRadioPorts.Load());
    }

    public static void AddUnlisted(List<ComPortInfo> ports, IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            // Only the leading "COMn" part is used, so trailing characters some drivers append are
            // dropped.
            var m = Regex.Match(name ?? "", @"^(COM\d+)", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            var device = m.Groups[1].Value.ToUpperInvariant();
            // A port already found through WMI is skipped, so each COM name appears once whatever
            // its case.
            if (ports.Any(p => string.Equals(p.Device, device, StringComparison.OrdinalIgnoreCase))) continue;
            ports.Add(new ComPortInfo(device, "Virtual or other serial port", false, null));
        }
    }

    // Works out which radio each CAT and Standard port belongs to. A CAT port with a known
    // radio keeps that name, and the Standard port on the same USB bridge inherits it. Any
    // other port is assumed to be the FT-710, unless more than one radio is plugged in, in
    // which case it is left unidentified.
    public static List<ComPortInfo> Identify(List<ComPortInfo> ports,
        IReadOnlyDictionary<string, string> known)
    {
        // Counted before names are assigned, so the count depends only on roles, never on which
        // radios are known.
        var seenOtherRadio = MultipleRadios(ports);
        var radioByBridge = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Bridges are mapped from known CAT ports first, so a Standard port gets its name whether
        // it sorts before or after its CAT port.
        foreach (var p in ports)
        {
            if (p.Role != "cat") continue;
            if (p.UsbDevice != null && known.TryGetValue(p.Device, out var name))
                radioByBridge[p.UsbDevice] = name;
        }

        for (var i = 0; i < ports.Count; i++)
        {
            var p = ports[i];
            if (p.Role is not ("cat" or "ptt")) continue;
            // A CAT port's own saved name wins over its bridge's name; a Standard port can only
            // inherit through its bridge. With several radios attached, an unmatched port gets no
            // name rather than a guessed FT-710.
            var radio = p.Role == "cat" && known.TryGetValue(p.Device, out var named) ? named
                : p.UsbDevice != null && radioByBridge.TryGetValue(p.UsbDevice, out var byBridge) ? byBridge
                : seenOtherRadio ? null
                : Ft710;
            ports[i] = p with { Radio = radio };
        }

        return ports;
    }

    // Whether more than one Yaesu radio is plugged in, counted by their CAT ports.
    public static bool MultipleRadios(IEnumerable<ComPortInfo> ports)
        => ports.Count(p => p.Role == "cat") > 1;

    // Windows PnP naming for Yaesu USB serial bridges. The FT-710 presents two
    // endpoints on one cable: Enhanced (CAT) and Standard (PTT / CW keying).
    public static ComPortInfo? Describe(string name, string pnp)
    {
        var m = Regex.Match(name, @"\((COM\d+)\)");
        if (!m.Success) return null;

        var blob = name + " " + pnp;
        bool silabs = blob.Contains("CP210", StringComparison.OrdinalIgnoreCase)
            || blob.Contains("Silicon Labs", StringComparison.OrdinalIgnoreCase)
            || blob.Contains("10C4", StringComparison.OrdinalIgnoreCase);
        bool bt = name.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase)
            || pnp.StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase);

        string? role = null;
        // Bluetooth links and non-Silicon Labs ports never get a role, so they are never offered
        // as CAT or Standard ports of a radio.
        if (silabs && !bt)
        {
            if (name.Contains("Enhanced", StringComparison.OrdinalIgnoreCase)) role = "cat";
            else if (name.Contains("Standard", StringComparison.OrdinalIgnoreCase)) role = "ptt";
        }
        return new ComPortInfo(m.Groups[1].Value, name, silabs, role, bt,
            role == null ? null : UsbBridge(pnp));
    }

    private static string? UsbBridge(string pnp)
    {
        var cut = pnp.LastIndexOf('\\');
        if (cut < 0) return null;
        var interfaces = pnp[(cut + 1)..];
        var amp = interfaces.LastIndexOf('&');
        // Drops the last '&' segment, which holds the interface, so both endpoints of one cable
        // share a key. "AB&CD&0001" gives "AB&CD"; no '&', or '&' at position zero, gives null.
        return amp > 0 ? interfaces[..amp] : null;
    }

    public static string? BestCatPort() => ChooseCatPort(Find(), null)?.Device;

    // Which port the connect flow should offer by default. A port the user has already
    // chosen is kept; otherwise the FT-710's CAT port is preferred, then any CAT port not
    // known to belong to another radio, then a Silicon Labs bridge, then any port.
    public static ComPortInfo? ChooseCatPort(IReadOnlyList<ComPortInfo> ports, string? saved)
        // Bluetooth ports and ports of a different radio are never offered.
        => ports.FirstOrDefault(p => !p.Bluetooth && !p.OtherRadio
               && string.Equals(p.Device, saved, StringComparison.OrdinalIgnoreCase))
           ?? ports.FirstOrDefault(p => p.Role == "cat" && p.Radio == Ft710)
           ?? ports.FirstOrDefault(p => p.Role == "cat" && !p.OtherRadio)
           ?? ports.FirstOrDefault(p => p.SiLabs && !p.Bluetooth && !p.OtherRadio)
           ?? ports.FirstOrDefault(p => !p.Bluetooth && !p.OtherRadio);

    public static ComPortInfo? ChooseStandardPort(IReadOnlyList<ComPortInfo> ports)
        => ports.FirstOrDefault(p => p.Role == "ptt" && p.Radio == Ft710);

    public static string? BestStandardPort() => ChooseStandardPort(Find())?.Device;

    private static int NaturalCom(string dev)
        => int.TryParse(dev.Replace("COM", ""), out var n) ? n : 9999;
}
