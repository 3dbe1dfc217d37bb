namespace FT710Remote.Audio;

/// <summary>
/// What the PnP device tree says above an audio endpoint: its parent device, every device id and
/// hardware id on the way to the root, and the nearest device carrying the FT-710's VID/PID with
/// its depth (0 = the endpoint's own device node).
/// </summary>
public sealed record PnpDeviceAncestry(
    string? ParentDeviceId,
    string? Ft710DeviceId,
    IReadOnlyList<string> AncestorDeviceIds,
    int? Ft710MatchDepth,
    IReadOnlyList<string> HardwareIds);
