using NAudio.CoreAudioApi;

namespace FT710Remote.Audio;

/// <summary>
/// The PC microphone: which capture endpoints count as one, and opening the chosen one.
/// </summary>
public static class PcMicrophone
{
    // Capture endpoints that record what the PC plays rather than a voice.
    private static readonly string[] Loopbacks = ["Stereo Mix", "What U Hear", "Wave Out", "Loopback"];

    // Windows names a capture endpoint after its jack: "Microphone (…)", "Line In (…)",
    // "Headset (… Hands-Free)".
    private static readonly string[] Inputs = ["Mic", "Line", "Headset"];

    /// <summary>Microphones and line inputs; mixes and loopbacks are not.</summary>
    public static bool IsMicrophone(string name) =>
        !Loopbacks.Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase)) &&
        Inputs.Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The preferred endpoint while it is active, else the default communications microphone,
    /// else the first active microphone; never the radio's USB codec.
    /// </summary>
    public static MMDevice Select(MMDeviceEnumerator devices, string? preferredId = null) =>
        AudioDeviceCatalog.Select(devices, DataFlow.Capture, preferredId,
            name => IsMicrophone(name) && !AudioDeviceCatalog.IsRadioUsb(name), Role.Communications);

    /// <summary>Opens exactly the endpoint the microphone resolution chose.</summary>
    public static MMDevice SelectResolved(MMDeviceEnumerator devices, string endpointId)
    {
        var device = devices.GetDevice(endpointId);
        if (device.State == DeviceState.Active) return device;
        device.Dispose();
        throw new InvalidOperationException("The selected PC microphone is not active.");
    }
}
