using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Remote;

/// <summary>
/// The station's side of remembered computers on the relay: whether it remembers them, its own
/// id (by which they find it again), and the computers it granted a rejoin secret.
/// </summary>
public sealed class RelayRemoteSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "relay-remote.json");

    [JsonIgnore] internal string PathName { get; private set; } = SettingsPath;

    public bool RememberComputers { get; set; }
    public string StationId { get; set; } = "";
    public List<DirectPairedClient> PairedClients { get; set; } = new();

    /// <summary>Defaults for a missing or bad file; a station without an id gets one, saved at once so it stays.</summary>
    public static RelayRemoteSettings Load(string? path = null)
    {
        var settingsPath = path ?? SettingsPath;
        RelayRemoteSettings settings;
        try { settings = JsonSerializer.Deserialize<RelayRemoteSettings>(File.ReadAllText(settingsPath)) ?? new(); }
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

    /// <summary>Remembers a computer that paired with a share code; the grant is the secret it rejoins with.</summary>
    public (string computerId, string grant) Remember(string peerName)
    {
        var clientId = Guid.NewGuid().ToString("N");
        var secret = RandomNumberGenerator.GetBytes(32);
        lock (PairedClients)
            PairedClients.Add(new DirectPairedClient(clientId, peerName,
                Convert.ToBase64String(SHA256.HashData(secret)), DateTimeOffset.UtcNow));
        Save();
        return (clientId, Convert.ToBase64String(secret));
    }

    /// <summary>The remembered computer whose proof over <paramref name="nonce"/> is right; null refuses it.</summary>
    public DirectPairedClient? Verify(string clientId, string nonce, string proof)
    {
        DirectPairedClient? client;
        lock (PairedClients) client = PairedClients.FirstOrDefault(c => c.ClientId == clientId);
        if (client is null) return null;
        var expected = Encoding.ASCII.GetBytes(Proof(Convert.FromBase64String(client.SecretHash), nonce));
        return CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(proof)) ? client : null;
    }

    public bool Revoke(string clientId)
    {
        bool removed;
        lock (PairedClients) removed = PairedClients.RemoveAll(c => c.ClientId == clientId) > 0;
        if (removed) Save();
        return removed;
    }

    /// <summary>HMAC-SHA256 of the nonce under the key (the SHA-256 of the secret), base64.</summary>
    internal static string Proof(byte[] key, string nonce) =>
        Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(nonce)));
}
