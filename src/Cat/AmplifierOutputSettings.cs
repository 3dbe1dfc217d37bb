/*
 * Keeps the output-port settings for an amplifier or tuner in an immutable record and stores them
 * as indented JSON under the local application data folder, with one file for the amplifier and
 * one for the tuner. Load reads a saved file and corrects out-of-range values, and Save writes the
 * current record, both ignoring file and permission errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Cat;

/// <summary>
/// Settings of the output-side serial port that drives an amplifier or tuner.
/// Config persists as JSON next to the other app data.
/// </summary>
public sealed record AmplifierOutputSettings(
    bool Enabled = false,
    string Port = null,
    int Baud = 9600,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] AmplifierProtocol Protocol = AmplifierProtocol.Kenwood,
    int IcomAddress = 0x94,
    bool Repeat = true)
{
    /// <summary>
    /// Load also treats this list as the set of allowed rates.
    /// </summary>
    public static int[] BaudOptions { get; } = { 4800, 9600, 19200, 38400, 57600, 115200 };

    static readonly string Folder = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote");
    public static string AmplifierPath { get; } = System.IO.Path.Combine(Folder, "amplifier-output.json");
    public static string TunerPath { get; } = System.IO.Path.Combine(Folder, "tuner-output.json");
    public static AmplifierOutputSettings Load(string path)
    {
        try
        {
            var loaded = JsonSerializer.Deserialize<AmplifierOutputSettings>(File.ReadAllText(path));
            // A stored Baud of 14400 becomes 9600, and an IcomAddress of 0 or 0xE0 becomes 0x94.
            if (loaded != null)
                return loaded with
                {
                    Baud = BaudOptions.Contains(loaded.Baud) ? loaded.Baud : 9600,
                    IcomAddress = loaded.IcomAddress is >= 1 and <= 0xDF ? loaded.IcomAddress : 0x94,
                };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // Defaults are returned when the file is missing, unreadable or malformed, or when it
        // holds JSON null.
        return new();
    }

    public void Save(string path)
    {
        try
        {
            // The folder must exist before writing, so the first save would fail without this
            // call.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
