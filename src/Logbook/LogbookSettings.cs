using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Logbook;

/// <summary>
/// The logbook's settings: QRZ and HamQTH accounts, the QRZ logbook key, the station's own call
/// and location, and the Cabrillo details remembered from the last export. Kept as JSON next to
/// the other app data.
/// </summary>
public sealed class LogbookSettings
{
    /// <summary>Where Load and Save read and write; tests point it elsewhere.</summary>
    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "logbook-settings.json");

    public string QrzUsername { get; set; } = "";
    public string QrzPassword { get; set; } = "";
    public bool AutoLookup { get; set; } = true;
    public string QrzLogbookKey { get; set; } = "";
    public bool UploadToQrz { get; set; }
    public string HamQthUsername { get; set; } = "";
    public string HamQthPassword { get; set; } = "";
    public string MyCall { get; set; } = "";
    public string MyGrid { get; set; } = "";
    public double? MyLat { get; set; }
    public double? MyLon { get; set; }
    public bool ShowDetailColumns { get; set; }
    public CabrilloDetails? Cabrillo { get; set; }

    [JsonIgnore]
    public bool HasQrzAccount => QrzUsername.Length > 0 && QrzPassword.Length > 0;

    /// <summary>The station's position: the typed coordinates, else the centre of the grid
    /// square, else null.</summary>
    [JsonIgnore]
    public (double Lat, double Lon)? MyLocation =>
        MyLat is { } lat && MyLon is { } lon ? (lat, lon) : MaidenheadLocator.ToCoordinates(MyGrid);

    public static LogbookSettings Load()
    {
        // A missing, unreadable or null file gives the defaults.
        try { return JsonSerializer.Deserialize<LogbookSettings>(File.ReadAllText(SettingsPath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
