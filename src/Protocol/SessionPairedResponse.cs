namespace FT710Remote.Protocol;

/// <summary>Sent to the station when a client has joined it; PeerName is the client's computer.</summary>
public sealed record SessionPairedResponse(string PeerName);
