namespace FT710Remote.Audio;

/// <summary>
/// The explicit state of a radio-audio endpoint.
///
/// LOAD-BEARING SAFETY CONTRACT: a name match alone — most especially a bare
/// name match with no device identity at all — must be Unverified and unusable.
/// Only a verified FT-710 container/device identity (or compat mode) may drive
/// audio.
/// </summary>
public sealed record RadioEndpointStatus(RadioEndpointStatusKind Kind, AudioEndpointInfo Endpoint)
{
    // Usable = will actually drive the radio.  Only the unverified probable match is unusable.
    public bool IsUsable => Kind != RadioEndpointStatusKind.Unverified;

    /// <summary>
    /// Stricter than IsUsable: UsbAudioActive is usable but is not a verified FT-710 identity.
    /// </summary>
    public bool IsFt710Verified => Kind == RadioEndpointStatusKind.Ft710Verified;

    /// <summary>SETUP status line for this endpoint in the given direction ("RX"/"TX").</summary>
    public string SetupMessage(string direction) => Kind switch
    {
        RadioEndpointStatusKind.Ft710Verified => $"✓ Ready — FT-710 {direction} Audio",
        RadioEndpointStatusKind.UsbAudioActive => "• USB radio audio active — FT-710 identity unverified",
        _ => $"✕ FT-710 USB audio {(direction == "RX" ? "input" : "output")} not selected",
    };
}

/// <summary>The chosen PC microphone capture endpoint.</summary>
public sealed record PcMicrophoneResolution(
    AudioEndpointInfo? Endpoint, PcMicrophoneResolutionKind Kind, string Message)
{
    // Usable when a real endpoint exists, it is not itself an FT-710 endpoint
    // (picking the radio here would feed the radio's own audio back), and it is
    // not a disabled/unplugged ghost entry.
    public bool Available => Endpoint is not null && !Endpoint.IsUnavailable && !Endpoint.IsFt710;
}

/// <summary>What the FT-710 device scan found and how certain it is.</summary>
public sealed record Ft710AudioDetection(
    Ft710AudioDetectionKind Kind,
    AudioEndpointInfo? Input,
    AudioEndpointInfo? Output,
    string Message);
