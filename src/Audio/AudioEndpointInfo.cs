using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace FT710Remote.Audio;

/// <summary>
/// One Windows audio endpoint as listed for selection and diagnostics.
/// </summary>
public sealed record AudioEndpointInfo(
    string Id,
    string Name,
    bool IsUnavailable = false,
    string? DeviceInstanceId = null,
    bool IsFt710 = false,
    string? ParentDeviceId = null,
    string? ContainerId = null,
    string? HardwareDeviceId = null,
    AudioEndpointMatchKind MatchKind = AudioEndpointMatchKind.None,
    string? MatchReason = null,
    IReadOnlyList<string>? AncestorDeviceIds = null,
    int? Ft710MatchDepth = null)
{
    /// <summary>
    /// List controls show only the name; use DiagnosticName when endpoints must be told apart.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Diagnostics need the complete endpoint ID. Similar device names alone are
    /// ambiguous and are not enough to tell endpoints apart in failure reports.
    /// </summary>
    public string DiagnosticName => $"{Name}  |  {Id}";
}
