using System.IO;
using System.Text.Json;

namespace FT710Remote.Cat;

/// <summary>
/// Which radio model answered on which CAT port, remembered across runs so the port list can
/// name each radio.
/// </summary>
public static class KnownRadioPorts
{
    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "radio-ports.json");

    private static readonly object Gate = new();

    public static IReadOnlyDictionary<string, string> Load()
    {
        try
        {
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath));
            if (loaded != null) return new Dictionary<string, string>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public static void Remember(string port, string model)
    {
        lock (Gate)
        {
            var known = new Dictionary<string, string>(Load(), StringComparer.OrdinalIgnoreCase);
            if (known.TryGetValue(port, out var saved) && saved == model) return;
            known[port] = model;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(known, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
