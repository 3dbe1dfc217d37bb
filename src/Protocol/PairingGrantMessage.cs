namespace FT710Remote.Protocol;

/// <summary>The station remembers the client: the secret it may rejoin with later.</summary>
public sealed record PairingGrantMessage(string StationId, string StationName, string ClientId, string Credential);
