namespace FT710Remote.Protocol;

/// <summary>The relay's answer to a client that redeemed a code or rejoined: its session token and the station's name.</summary>
public sealed record RedeemResponse(string SessionToken, string PeerName);
