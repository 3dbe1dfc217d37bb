namespace FT710Remote.Protocol;

/// <summary>
/// A client asks to join a station: with a share code (client.redeem) or a 6-digit pairing code
/// (client.pair), with a remembered computer's proof (client.rejoin: StationId, ClientId, Nonce,
/// Proof), or with a direct credential (client.authenticate: ClientId, Credential).
/// </summary>
public sealed record JoinRequest(string ClientName, string? Code = null, string? StationId = null,
    string? ClientId = null, string? Nonce = null, string? Proof = null, string? Credential = null);
