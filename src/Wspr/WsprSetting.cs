/*
 * Loads and saves the WSPR preferences as one JSON record in a per-user file. Read checks each
 * field against the band table and the option arrays. It falls back to Default when the file is
 * missing, unreadable or not valid JSON. Save creates the folder first and ignores write failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FT710Remote.Wspr;

/// <summary>
/// The WSPR settings, as a single immutable record, loaded from and saved to a
/// per-user file.
/// </summary>
public static class WsprSetting
{
    /// <summary>Settings file - per-user, under local application data.</summary>
    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "wspr.json");

    /// <summary>Defaults: 20m, 5 W, 1500 Hz audio.</summary>
    internal static readonly Preferences Default = new(
        Callsign: "", Locator: "", Band: "20m", Watts: 5, AudioHz: 1500, TxEvery: 5,
        StopOnHighSwr: true, Hours: 6, BandFilter: "All");

    /// <summary>
    /// Read accepts only these exact values and replaces anything else with the default, so a saved
    /// TxEvery of 7 becomes 5.
    /// </summary>
    public static readonly int[] TxEveryOptions = { 0, 1, 2, 3, 4, 5, 6, 8, 10 };
    public static readonly int[] HoursOptions = { 1, 3, 6, 12, 24 };

    /// <summary>
    /// Receive and Upload are nullable, and Read turns a null from the file into true.
    /// </summary>
    public sealed record Preferences(
        string Callsign, string Locator, string Band, int Watts, int AudioHz, int TxEvery,
        bool StopOnHighSwr, int Hours, string BandFilter, bool? Receive = true, bool? Upload = true);

    /// <summary>Saved settings with out-of-range or missing fields replaced, or the defaults if none can be read.</summary>
    public static Preferences Read()
    {
        try
        {
            if (JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath)) is { } p)
            {
                // JSON can still supply null strings despite the non-nullable types, hence the ??
                // fallbacks; Watts and AudioHz are clamped, so 80 W becomes 50 and 1300 Hz becomes
                // 1400.
                return p with
                {
                    Callsign = p.Callsign ?? "", Locator = p.Locator ?? "",
                    Band = WsprBands.All.Any(b => b.Name == p.Band) ? p.Band : Default.Band,
                    Watts = Math.Clamp(p.Watts, 1, 50),
                    AudioHz = Math.Clamp(p.AudioHz, 1400, 1600),
                    TxEvery = TxEveryOptions.Contains(p.TxEvery) ? p.TxEvery : Default.TxEvery,
                    Hours = HoursOptions.Contains(p.Hours) ? p.Hours : Default.Hours,
                    BandFilter = p.BandFilter ?? "All", Receive = p.Receive ?? true, Upload = p.Upload ?? true,
                };
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }

        return Default;
    }

    public static void Save(Preferences p)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(p));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
