using NAudio.CoreAudioApi;

namespace FT710Remote.Audio;

/// <summary>
/// Opens an audio endpoint on trial, in shared mode on its own mix format, and closes it again:
/// a device that can be selected but not opened (in use exclusively, unplugged, disabled) is
/// caught before the console commits to it.
/// </summary>
public static class AudioEndpointValidator
{
    /// <summary>Null when the recording endpoint opened; otherwise why it did not.</summary>
    public static string? ValidateCapture(string endpointId) => Validate(endpointId, DataFlow.Capture);

    /// <summary>Null when the playback endpoint opened; otherwise why it did not.</summary>
    public static string? ValidateRender(string endpointId) => Validate(endpointId, DataFlow.Render);

    private static string? Validate(string endpointId, DataFlow flow)
    {
        if (AudioHardware.Disabled) return AudioHardware.DisabledStatus;
        try
        {
            using var devices = new MMDeviceEnumerator();
            using var device = devices.GetDevice(endpointId);
            if (device.DataFlow != flow)
                return flow == DataFlow.Capture ? "The device is not a recording device." : "The device is not a playback device.";
            using var client = device.AudioClient;
            // 100 ms buffer (in 100 ns units).
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.None, 1_000_000, 0, client.MixFormat, Guid.Empty);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
