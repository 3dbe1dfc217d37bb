using System.IO;
using System.Text.Json;

namespace FT710Remote.Cat;

/// <summary>
/// How 710 Console shares its CAT port with other programs: a TCP port, a raw TCP port
/// and up to six COM ports (e.g. com0com virtual ports).
/// </summary>
public sealed class CatShareSettings
{
    public const int DefaultPort = 4532;
    public const int DefaultRawPort = 4533;

    public bool Enabled { get; set; }
    public int TcpPort { get; set; } = DefaultPort;
    public int RawTcpPort { get; set; } = DefaultRawPort;
    public List<string> ComPorts { get; set; } = new();

    /// <summary>Parses "COM11, COM12" into ["COM11","COM12"]; returns null when invalid or more than six.</summary>
    public static List<string>? ParseComPorts(string? text)
    {
        var result = new List<string>();
        // Commas, semicolons and spaces all separate names, and empty pieces are ignored.
        foreach (var token in (text ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            // One unparsable token rejects the whole list rather than being skipped.
            if (!ComPortName.TryGetNumber(token, out _)) return null;
            var normalized = ComPortName.Normalize(token);
            // Duplicates are removed after normalization, so "com3, COM3" counts as one port
            // toward the limit.
            if (!result.Contains(normalized, StringComparer.OrdinalIgnoreCase)) result.Add(normalized);
        }
        // The limit is checked after dedup; an empty or blank input yields an empty list, not
        // null.
        return result.Count > CatSerialShare.MaxPorts ? null : result;
    }

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "cat-share.json");

    /// <summary>A missing or unreadable file gives sharing off on the default ports.</summary>
    public static CatShareSettings Load()
    {
        try { return JsonSerializer.Deserialize<CatShareSettings>(File.ReadAllText(SettingsPath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The whole object is serialized, so the field names in the file are the public
            // property names.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
