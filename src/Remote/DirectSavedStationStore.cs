using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FT710Remote.Protocol;

namespace FT710Remote.Remote;

/// <summary>
/// The stations this computer has paired with, as JSON under LocalApplicationData. Credentials are
/// kept protected for the Windows user (DPAPI), never in plain text.
/// </summary>
public sealed class DirectSavedStationStore
{
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "direct-stations.json");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FT710Remote saved station");

    private readonly string _path;

    public DirectSavedStationStore(string? path) => _path = path ?? DefaultPath;

    public List<DirectSavedStation> Stations { get; private set; } = new();

    /// <summary>
    /// Protects bytes for this user. DPAPI by default; the tests, which run where DPAPI does not,
    /// put their own protector here.
    /// </summary>
    internal static Func<byte[], byte[]> Protector { get; set; } =
        bytes => ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
    internal static Func<byte[], byte[]> Unprotector { get; set; } =
        bytes => ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>An empty list for a missing or bad file.</summary>
    public void Load()
    {
        try { Stations = JsonSerializer.Deserialize<List<DirectSavedStation>>(File.ReadAllText(_path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { Stations = new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Stations, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Saves a relay station's grant: it replaces the saved credential of the same station, or adds
    /// the station. True when it was added.
    /// </summary>
    public bool Upsert(PairingGrantMessage grant)
    {
        var station = Stations.FirstOrDefault(s => s.Internet && s.StationId == grant.StationId);
        var added = station is null;
        if (station is null)
        {
            station = new DirectSavedStation { Internet = true, StationId = grant.StationId, PairedAt = DateTimeOffset.UtcNow };
            Stations.Add(station);
        }
        station.Name = grant.StationName.Length > 0 ? grant.StationName : "FT-710 station";
        station.ClientId = grant.ClientId;
        station.ProtectedCredential = ProtectCredential(grant.Credential);
        station.LastConnectedAt = DateTimeOffset.UtcNow;
        Save();
        return added;
    }

    public static string ProtectCredential(string credential) =>
        Convert.ToBase64String(Protector(Encoding.UTF8.GetBytes(credential)));

    /// <summary>The credential, or "" when it can't be opened (another user, another computer, a damaged file).</summary>
    public static string UnprotectCredential(string protectedCredential)
    {
        try { return Encoding.UTF8.GetString(Unprotector(Convert.FromBase64String(protectedCredential))); }
        catch { return ""; }
    }
}
