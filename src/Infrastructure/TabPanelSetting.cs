using System;
using System.IO;
using System.Text.Json;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Whether the tab panel - the area beside the tab row, with the co-pilot, clock and support
/// controls - is collapsed, remembered for later launches. Follows the shape of
/// `StationClock.Display`/`clock.json`: its own small JSON file under LocalApplicationData,
/// missing or unreadable read as the default, saved straight away on a change.
/// </summary>
public static class TabPanelSetting
{
    /// <summary>
    /// Shown by default: the panel is present, and collapsing it is the operator's choice.
    /// </summary>
    public const bool Default = false;

    public static bool Collapsed
    {
        get => _collapsed;
        set
        {
            // An unchanged value returns early, so re-setting the same state never rewrites the
            // file.
            if (_collapsed == value)
            {
                return;
            }
            _collapsed = value;
            Save();
        }
    }

    /// <summary>
    /// Reads the saved collapse preference. Called once, before the panel may be collapsed, so
    /// the value is settled before anything reads it - a plain static, nothing bindable around it.
    /// </summary>
    public static void Load() => _collapsed = Read(SettingsPath);

    /// <summary>
    /// The saved panel preferences in `path`, or whatever `Default` is if there is no readable
    /// file. Exposed for tests.
    /// </summary>
    internal static bool Read(string path)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path));
            // A file holding just the JSON literal null deserializes to null and falls through to
            // the default. A file without the Collapsed key reads as false.
            if (saved is not null)
            {
                return saved.Collapsed;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // No settings file yet, or one that cannot be read.
        }
        return Default;
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The whole file is rewritten on every change; it only ever holds the single current
            // value.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(_collapsed)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still collapsed for this session, whatever was chosen; not persisting is not an error.
        }
    }

    internal static string SettingsPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "tab-panel.json");

    /// <summary>
    /// volatile because this static is read and written without a lock, from whichever thread
    /// touches it.
    /// </summary>
    private static volatile bool _collapsed = Default;

    private sealed record Preferences(bool Collapsed);
}
