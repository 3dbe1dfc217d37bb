using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Remote;

/// <summary>
/// Direct Remote: hosting on or off and on which port, this station's id and name, the address a
/// client last entered, the computers paired with this station, and the host's TLS certificate
/// (a PKCS#12, protected like the saved credentials).
/// </summary>
public sealed class DirectRemoteSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "direct-remote.json");

    [JsonIgnore] internal string PathName { get; private set; } = SettingsPath;

    public bool Enabled { get; set; }
    /// <summary>The station a client connects to; the loopback address until one is entered.</summary>
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 47100;
    public string StationId { get; set; } = "";
    public string StationName { get; set; } = Environment.MachineName;
    public List<DirectPairedClient> PairedClients { get; set; } = new();
    public string? Certificate { get; set; }

    /// <summary>Defaults for a missing or bad file; a station without an id gets one, saved at once so it stays.</summary>
    public static DirectRemoteSettings Load(string? path)
    {
        var settingsPath = path ?? SettingsPath;
        DirectRemoteSettings settings;
        try { settings = JsonSerializer.Deserialize<DirectRemoteSettings>(File.ReadAllText(settingsPath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { settings = new(); }
        settings.PathName = settingsPath;
        if (settings.StationId.Length == 0)
        {
            settings.StationId = Guid.NewGuid().ToString("N");
            settings.Save();
        }
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            File.WriteAllText(PathName, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
