namespace FT710Remote.Audio;

public enum AudioEndpointMatchKind
{
    /// <summary>
    /// None means no endpoint was matched; the other values name how the match was made.
    /// </summary>
    None,
    ExactHardware,
    PersistedContainer,
    CorrelatedContainer,
    StoredId,
    SingleCandidate,
    /// <summary>
    /// The catalog's name for an exact hardware match: the FT-710's VID/PID in the endpoint's PnP
    /// identity.
    /// </summary>
    DirectPnp = ExactHardware
}

public enum Ft710AudioDetectionKind
{
    /// <summary>
    /// Ambiguous is distinct from NotFound: more than one candidate exists.
    /// </summary>
    NotFound,
    Ambiguous,
    Ready
}

public enum MicrophoneTestCaptureKind
{
    Unavailable,
    ExistingTxCapture,
    SeparateSharedCapture
}

public enum PcMicrophoneResolutionKind
{
    Unavailable,
    ExactEndpoint,
    StableIdentity,
    UniqueSavedName,
    /// <summary>
    /// Default is the fallback when no specific microphone could be resolved.
    /// </summary>
    Default
}

public enum RadioEndpointDecision
{
    /// <summary>
    /// Keep leaves the endpoint as it is, Repair changes it, and WarnManual leaves the choice to
    /// the user.
    /// </summary>
    Keep,
    Repair,
    WarnManual
}

public enum RadioEndpointStatusKind
{
    NotSelected,
    UsbAudioActive,
    Ft710Verified,
    /// <summary>A probable match by name alone, with no device identity: never drives audio.</summary>
    Unverified
}

public enum RemoteAudioQuality
{
    Standard,
    High,
    Maximum
}
