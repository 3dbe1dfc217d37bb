/*
 * Holds the integer status codes used by the bridge and turns each one into display text.
 */
namespace FT710Remote.OmniRig;

// OmniRig's RigStatusX values.
internal static class RigStatus
{
    public const int NotConfigured = 0;
    public const int Disabled = 1;
    public const int PortBusy = 2;
    public const int NotResponding = 3;
    public const int Online = 4;

    /// <summary>
    /// Online and any unlisted value both give "On-line".
    /// </summary>
    public static string Text(int status) => status switch
    {
        NotConfigured => "Rig is not configured",
        Disabled => "Rig is disabled",
        PortBusy => "Port is not available",
        NotResponding => "Rig is not responding",
        _ => "On-line",
    };
}
