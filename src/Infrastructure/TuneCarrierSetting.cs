using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FT710Remote.Infrastructure;

/// <summary>
/// The last-used settings for the Tuning panel's tune-carrier operation - a brief bash of
/// carrier for an antenna tuner to lock onto, at a deliberately low power. Follows the
/// shape of `StationClock.Display`/`clock.json` and `TabPanelSetting.Collapsed`/`tab-panel.json`:
/// its own small JSON file under LocalApplicationData, missing or unreadable read as the
/// defaults, and saved straight away rather than only at window close - so the next session's
/// very first tune already starts at the operator's own last-used levels, even if the app is
/// then closed some other way (crash, kill).
///
/// The defaults are 10 W, 30 seconds, stop on high SWR.
/// </summary>
public static class TuneCarrierSetting
{
    /// <summary>The Seconds codes offered in the panel's ComboBox, shortest first.</summary>
    public static readonly int[] SecondsOptions = [30, 60, 90, 120];

    internal static readonly Preferences Default = new(Watts: 10, Seconds: 30, StopOnHighSwr: true);

    public static Preferences Current { get; private set; } = Default;

    /// <summary>
    /// Reads the saved preferences once, at startup - a plain static, like `TabPanelSetting`
    /// (nothing bindable around it, the values written back explicitly through Save).
    /// </summary>
    public static void Load() => Current = Read(SettingsPath);

    internal static Preferences Read(string path)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path));
            if (saved is not null)
            {
                // Out-of-range values fall back to the default rather than being clamped: 150 W
                // reads as 10, and 45 s reads as 30. A file missing StopOnHighSwr reads it as
                // false, not the default true.
                return saved with
                {
                    Watts = saved.Watts is >= 5 and <= 100 ? saved.Watts : Default.Watts,
                    Seconds = SecondsOptions.Contains(saved.Seconds) ? saved.Seconds : Default.Seconds,
                };
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // No settings file yet, or one that cannot be read.
        }
        return Default;
    }

    public static void Save(int watts, int seconds, bool stopOnHighSwr)
    {
        // Current changes before the write, so the session uses the new levels even if saving
        // fails. Values are not checked here; the next Read checks them.
        Current = new Preferences(watts, seconds, stopOnHighSwr);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still applied for this session; not persisting is not an error.
        }
    }

    internal static string SettingsPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "tune-carrier.json");

    /// <summary>
    /// The JSON keys are these property names; renaming one makes older files read that field as
    /// its fallback.
    /// </summary>
    public sealed record Preferences(int Watts, int Seconds, bool StopOnHighSwr);
}
