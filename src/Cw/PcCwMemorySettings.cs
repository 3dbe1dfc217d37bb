using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FT710Remote.Cw;

/// <summary>
/// The PC's own CW memories, sent by the keyboard keyer (not the radio's M1-M5): a DX set and a
/// contest set of templates with tokens {CALL} (the worked call), {MYCALL}, {RST}, {QTH}, and in
/// a contest {NR} (the serial) and {EXCH} (the sent exchange).
/// </summary>
public sealed record PcCwMemorySettings
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "cw-pc-memories.json");

    private static readonly Regex Token = new(@"\{(\w+)\}", RegexOptions.Compiled);

    public bool ContestSet { get; init; }

    public IReadOnlyList<PcCwMemory> Dx { get; init; } =
    [
        new("CQ", "CQ CQ DE {MYCALL} {MYCALL} K"),
        new("Report", "{CALL} DE {MYCALL} TNX FER CALL UR {RST} {RST} QTH {QTH} BK"),
        new("73", "{CALL} TU 73 DE {MYCALL} SK", true),
        new("QRZ", "QRZ? DE {MYCALL}"),
        new("AGN", "AGN?"),
    ];

    public IReadOnlyList<PcCwMemory> Contest { get; init; } =
    [
        new("CQ", "CQ TEST {MYCALL} {MYCALL}"),
        new("Exchange", "{CALL} {RST} {NR} {EXCH}"),
        new("TU", "TU {MYCALL}", true),
        new("My call", "{MYCALL}"),
        new("AGN", "AGN?"),
    ];

    /// <summary>The report {RST} sends, in cut numbers (N for 9, T for 0).</summary>
    public string Rst { get; init; } = "5NN";

    public string Qth { get; init; } = "";

    [JsonIgnore]
    public IReadOnlyList<PcCwMemory> ActiveItems => ContestSet ? Contest : Dx;

    /// <summary>The sent report as the log writes it: 5NN is 599.</summary>
    [JsonIgnore]
    public string RstForLog => Rst.ToUpperInvariant().Replace('N', '9').Replace('T', '0');

    /// <summary>
    /// The template with its tokens filled in, upper case, single-spaced; null when a token has
    /// nothing to fill it (no call, no own call, no QTH and no <paramref name="missingQth"/>, no
    /// contest open for {NR} or {EXCH}) or is unknown.
    /// </summary>
    public string? Expand(string template, string call, string myCall, string? missingQth = null, (string Nr, string Exch)? tokens = null)
    {
        var complete = true;
        var text = Token.Replace(template, match =>
        {
            var value = match.Groups[1].Value.ToUpperInvariant() switch
            {
                "CALL" => NullIfEmpty(call),
                "MYCALL" => NullIfEmpty(myCall),
                "RST" => Rst,
                "QTH" => NullIfEmpty(Qth) ?? missingQth,
                // A contest without serials or without an exchange sends nothing for it.
                "NR" => tokens?.Nr,
                "EXCH" => tokens?.Exch,
                _ => null,
            };
            complete &= value is not null;
            return value ?? "";
        });
        return complete ? string.Join(' ', text.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)) : null;
    }

    private static string? NullIfEmpty(string text) => text.Length > 0 ? text : null;

    /// <summary>Defaults for a missing or bad file.</summary>
    public static PcCwMemorySettings Load(string path)
    {
        try { return JsonSerializer.Deserialize<PcCwMemorySettings>(File.ReadAllText(path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
