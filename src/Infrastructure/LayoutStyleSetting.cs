using System.IO;
using System.Text.Json;

namespace FT710Remote.Infrastructure;

/// <summary>
/// The main window's layout: Classic or Flex, and where the Flex layout's flag and boxes were
/// placed. Flex and the new CW screen are gated by ExperimentalAllowed ("Advanced ▸ Extras"),
/// off unless the file turns it on. Its own JSON file like TabPanelSetting: missing or
/// unreadable reads as the defaults, saved straight away on a change.
/// </summary>
public static class LayoutStyleSetting
{
    private static Preferences _current = new();

    public static string Style
    {
        get => _current.Style;
        set => Save(_current with { Style = value });
    }

    public static bool IsFlex => _current.Style == "Flex";

    public static bool ExperimentalAllowed => _current.ExperimentalAllowed;

    public static bool OldCwScreen => _current.OldCwScreen;

    /// <summary>Stored as sanitised, so reading it back gives what was actually kept.</summary>
    public static FlexPlacement Placement
    {
        get => _current.Placement ?? FlexPlacement.Default;
        set => Save(_current with { Placement = value.Sanitised() });
    }

    public static void Load()
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath)) ?? new();
            _current = saved with { Placement = saved.Placement?.Sanitised() };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _current = new();
        }
    }

    private static void Save(Preferences preferences)
    {
        _current = preferences;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(preferences));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still applies for this session.
        }
    }

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "layout-style.json");

    private sealed record Preferences(string Style = "Classic", bool ExperimentalAllowed = false, bool OldCwScreen = false, FlexPlacement? Placement = null);
}
