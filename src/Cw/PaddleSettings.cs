/*
 * Paddle settings are stored as indented JSON, with enums written as their names. Load falls back
 * to defaults when the file is unreadable, invalid or null and clamps the station delay. Save
 * drops I/O and access errors.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Cw;

/// <summary>
/// Persisted CW paddle input settings.
/// </summary>
public sealed record PaddleSettings(
    [property: JsonConverter(typeof(JsonStringEnumConverter))] PaddleSource Source = PaddleSource.Off,
    string? Port = null,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] PaddleMode Mode = PaddleMode.IambicB,
    bool Swap = false,
    int StationDelayMs = PaddleSettings.DefaultStationDelayMs)
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "cw-paddle.json");
    public const int DefaultStationDelayMs = 200;
    /// <summary>
    /// All offered delays lie inside the 50 to 600 ms range that Load enforces.
    /// </summary>
    public static int[] StationDelayOptions { get; } = [100, 150, 200, 300, 400];

    public static PaddleSettings Load(string path)
    {
        // Example: a stored delay of 1000 loads as 600. JSON null yields defaults; exceptions
        // other than I/O, access or JSON errors propagate.
        try { return JsonSerializer.Deserialize<PaddleSettings>(File.ReadAllText(path)) is { } settings ? settings with { StationDelayMs = Math.Clamp(settings.StationDelayMs, 50, 600) } : new(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string path)
    {
        try
        {
            // Creates the folder under local application data on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}

public sealed record PcCwMemory(string Label, string Template, bool LogAfterSend = false);
