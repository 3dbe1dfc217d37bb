namespace FT710Remote.Scope;

using System.IO;
using System.Text.Json;
using FT710Remote.Themes;

/// <summary>
/// How the matrix-rain layer behaves, as two independent knobs:
///
///   Speed   — how fast the streams fall (10%–300%, default 100%).
///   Intensity — how busy the rain looks (0%–200%, default 100%);
///       0% is Off: no rain on any surface (not just zero brightness).
///
/// Both knobs are ONE app-level setting, not per-theme, stored in
/// AppData\Local\FT710Remote\matrix-rain.json.
/// </summary>
public static class MatrixRainSetting
{
    /// <summary>
    /// Volatile so a render or timer thread reading the knobs sees the latest value written by the
    /// settings UI without a lock.
    /// </summary>
    static volatile int _speed = DefaultSpeedPercent;
    static volatile int _intensity = DefaultIntensityPercent;

    /// <summary>
    /// Settable only inside the assembly so the file can be pointed elsewhere; Load and Save both
    /// read it each call.
    /// </summary>
    internal static string SettingsPath { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FT710Remote", "matrix-rain.json");

    public const int MinSpeedPercent = 10, MaxSpeedPercent = 300, DefaultSpeedPercent = 100;
    public const int MinIntensityPercent = 0, MaxIntensityPercent = 200,
                     DefaultIntensityPercent = 100;

    public static int SpeedPercent
    {
        get => _speed;
        set
        {
            // Out-of-range input is clamped rather than rejected, so setting 500 stores 300 and
            // setting -5 stores 10.
            value = Math.Clamp(value, MinSpeedPercent, MaxSpeedPercent);
            // Skipping an unchanged value avoids rewriting the file on every slider tick that
            // lands on the same percent.
            if (_speed == value) return;
            _speed = value;
            Save();
        }
    }

    public static int IntensityPercent
    {
        get => _intensity;
        set
        {
            value = Math.Clamp(value, MinIntensityPercent, MaxIntensityPercent);
            if (_intensity == value) return;
            _intensity = value;
            Save();
        }
    }

    /// <summary>
    /// Whether the rain is shown. Intensity 0% (Off) is the master switch
    /// that keeps the rain off every surface. Reads ThemeManager's flag, so
    /// it is false whenever the theme has no rain.
    /// </summary>
    public static bool Shown => ThemeManager.IsMatrix && _intensity > 0;

    /// <summary>
    /// A missing, unreadable or malformed file resets both knobs to their defaults; other
    /// exceptions still propagate.
    /// </summary>
    public static void Load()
    {
        try
        {
            var p = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath));
            // A file holding "null" deserializes to a null record, and each missing field reads as
            // its default before clamping.
            _speed = Math.Clamp(p?.SpeedPercent ?? DefaultSpeedPercent,
                                MinSpeedPercent, MaxSpeedPercent);
            _intensity = Math.Clamp(p?.IntensityPercent ?? DefaultIntensityPercent,
                                    MinIntensityPercent, MaxIntensityPercent);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or JsonException)
        {
            _speed = DefaultSpeedPercent;
            _intensity = DefaultIntensityPercent;
        }
    }

    /// <summary>
    /// The stored knobs; a missing value reads as its default, and values
    /// out of range are clamped on load.
    /// </summary>
    sealed record Preferences(int? SpeedPercent = null, int? IntensityPercent = null);

    /// <summary>
    /// Write failures are swallowed, so the in-memory value stays changed even when the file is not
    /// updated.
    /// </summary>
    static void Save()
    {
        try
        {
            // Creates the FT710Remote folder on first save; a no-op when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(
                new Preferences(_speed, _intensity)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
