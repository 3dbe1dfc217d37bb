namespace FT710Remote.Protocol;

/// <summary>
/// A remembered computer asks to join the station again: its client id, a fresh nonce and the
/// proof (HMAC-SHA256 of the nonce under its saved secret). The relay forwards it to the station.
/// </summary>
public sealed record RejoinRequestMessage(string RequestId, string ClientId, string Nonce, string Proof);
