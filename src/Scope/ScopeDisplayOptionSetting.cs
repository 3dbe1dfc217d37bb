/*
 * Keeps three scope display preferences (a contrast choice, shadows on or off, a peak choice) in
 * static volatile fields and saves them as JSON in the local application data folder. Load reads
 * the file and replaces the defaults with any stored values, clamped into range. Set clamps its
 * arguments, returns early when nothing changed, then updates the fields and rewrites the whole
 * file. Callers read the properties, which hold the defaults until Load or Set changes them.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FT710Remote.Scope;

public static class ScopeDisplayOptionSetting
{
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "scope-display.json");

    public const int DefaultContrastIndex = 2;
    public const int ContrastChoices = 5;
    public const int DefaultPeakIndex = 0;
    public const int PeakChoices = 5;

    private static volatile int _contrastIndex = DefaultContrastIndex;
    private static volatile bool _shadows = true;
    private static volatile int _peakIndex = DefaultPeakIndex;

    public static int PeakIndex => _peakIndex;
    public static int ContrastIndex => _contrastIndex;
    public static bool Shadows => _shadows;

    /// <summary>
    /// Each member is nullable so a missing key keeps that default, e.g. a file holding only
    /// ContrastIndex leaves Shadows true and PeakIndex 0.
    /// </summary>
    private sealed record Preferences(int? ContrastIndex = null, bool? Shadows = null, int? PeakIndex = null);

    public static void Load()
    {
        try
        {
            var preferences = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath));
            if (preferences is null)
            {
                return;
            }

            // Stored values outside the range move to the nearest end, e.g. a ContrastIndex of 9
            // becomes 4.
            _contrastIndex = Math.Clamp(preferences.ContrastIndex ?? DefaultContrastIndex, 0, ContrastChoices - 1);
            _shadows = preferences.Shadows ?? true;
            _peakIndex = Math.Clamp(preferences.PeakIndex ?? DefaultPeakIndex, 0, PeakChoices - 1);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A broken display preference must never stop the app starting.
        }
    }

    public static void Set(int contrastIndex, bool shadows, int peakIndex)
    {
        contrastIndex = Math.Clamp(contrastIndex, 0, ContrastChoices - 1);
        peakIndex = Math.Clamp(peakIndex, 0, PeakChoices - 1);
        // When nothing changed, this return skips rewriting the file.
        if (contrastIndex == _contrastIndex && shadows == _shadows && peakIndex == _peakIndex)
        {
            return;
        }

        _contrastIndex = contrastIndex;
        _shadows = shadows;
        _peakIndex = peakIndex;

        try
        {
            // The directory is created first so the first save works on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(contrastIndex, shadows, peakIndex)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // This changes a display preference. Losing the setting must not
            // turn the radio scope off.
        }
    }
}
