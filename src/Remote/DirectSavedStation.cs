namespace FT710Remote.Remote;

/// <summary>
/// A station this computer may join again: a direct host (address, pinned key, client id and
/// credential) or, with <see cref="Internet"/>, a relay station that remembered this computer
/// (its station id, client id and rejoin secret). The credential is stored protected.
/// </summary>
public sealed class DirectSavedStation
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string StationId { get; set; } = "";
    public string? PublicKeyPin { get; set; }
    public string ClientId { get; set; } = "";
    public string ProtectedCredential { get; set; } = "";
    public DateTimeOffset PairedAt { get; set; }
    public DateTimeOffset LastConnectedAt { get; set; }
    public bool Internet { get; set; }
}
