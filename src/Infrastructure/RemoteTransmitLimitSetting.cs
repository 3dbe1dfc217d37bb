using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FT710Remote.Infrastructure;

/// <summary>
/// The longest a remote operator may keep the station transmitting in one go, in minutes. Follows
/// the shape of `TuneCarrierSetting`/`tune-carrier.json`: its own small JSON file under
/// LocalApplicationData, missing or unreadable read as the default, saved straight away.
/// </summary>
public static class RemoteTransmitLimitSetting
{
    /// <summary>The minutes offered in the settings, shortest first.</summary>
    public static readonly int[] MinuteOptions = [1, 2, 3, 5, 10];

    internal const int DefaultMinutes = 3;

    public static int Minutes { get; private set; } = DefaultMinutes;

    public static void Load() => Minutes = Read(SettingsPath);

    /// <summary>The saved minutes, or the default when the file is missing, unreadable or holds a value not offered.</summary>
    internal static int Read(string path)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path));
            if (saved is not null && MinuteOptions.Contains(saved.Minutes)) return saved.Minutes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // No settings file yet, or one that cannot be read.
        }
        return DefaultMinutes;
    }

    public static void Save(int minutes)
    {
        // Applied for this session even if the file can't be written.
        Minutes = minutes;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Preferences(minutes)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "remote-transmit-limit.json");

    public sealed record Preferences(int Minutes);
}
