using System.IO;
using System.Text.Json;

namespace FT710Remote.Scope;

/// <summary>
/// How the waterfall samples its rows (a developer option): read at first use and saved on each
/// change. AppData\Local\FT710Remote\waterfall-sampling.json.
/// </summary>
public static class WaterfallSamplingSetting
{
    public const WaterfallSamplingMode Default = WaterfallSamplingMode.RfFaithful;

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "waterfall-sampling.json");

    private static volatile int _current = (int)Read();

    public static WaterfallSamplingMode Current => (WaterfallSamplingMode)_current;

    /// <summary>Applies and saves the mode; an undefined or unchanged mode writes nothing.</summary>
    public static void Set(WaterfallSamplingMode mode)
    {
        if (!Enum.IsDefined(mode) || _current == (int)mode) return;
        _current = (int)mode;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(mode.ToString())));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Re-reads the file.</summary>
    internal static void Load() => _current = (int)Read();

    /// <summary>The stored mode by name; a missing or bad file, or an unknown name, gives the default.</summary>
    private static WaterfallSamplingMode Read()
    {
        try
        {
            var p = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath));
            return Enum.TryParse(p?.Mode, out WaterfallSamplingMode mode) && Enum.IsDefined(mode) ? mode : Default;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return Default;
        }
    }

    private sealed record Preferences(string? Mode);
}
