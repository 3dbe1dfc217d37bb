using FT710Remote.Audio;

namespace FT710Remote.Remote;

/// <summary>What the remote audio qualities mean: their Opus bit rates, and reading a saved or sent name.</summary>
public static class RemoteAudioQualityInfo
{
    /// <summary>The quality named (any case); Maximum for a missing or unknown name.</summary>
    public static RemoteAudioQuality Parse(string? value) =>
        Enum.TryParse<RemoteAudioQuality>(value, true, out var quality) && Enum.IsDefined(quality)
            ? quality
            : RemoteAudioQuality.Maximum;

    /// <summary>Bits per second of the 48 kHz mono Opus stream.</summary>
    public static int Bitrate(RemoteAudioQuality quality) => quality switch
    {
        RemoteAudioQuality.Standard => 16_000,
        RemoteAudioQuality.High => 32_000,
        _ => 64_000,
    };
}
