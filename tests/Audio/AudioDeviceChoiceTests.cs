/*
 * Checks that capture endpoints named as microphones are classified, that the radio's codec input
 * and output are detected as a ready pair while the PC microphone stays apart, and that a saved
 * microphone choice is found again by its container when its endpoint id has changed. Preferences
 * go to a temporary folder that Dispose deletes.
 */
using FT710Remote.Audio;

namespace FT710Remote.Tests.Audio;

public sealed class AudioDeviceChoiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("audio-prefs-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void TheRadioCodecAndThePcMicrophoneAreToldApartAndTheChoiceIsKept()
    {
        // The name filter drops "Stereo Mix", as the id assertion below shows. The radio input
        // carries a USB hardware instance id, while the Yeti has only a container id.
        var captures = new[]
        {
            new AudioEndpointInfo("{radio-in}", "Microphone (USB Audio CODEC)",
                DeviceInstanceId: @"{1}.USB\VID_0D8C&PID_0013&MI_00\7&2A", ContainerId: "c-radio"),
            new AudioEndpointInfo("{yeti-new}", "Microphone (Yeti Stereo Microphone)", ContainerId: "c-yeti"),
            new AudioEndpointInfo("{mix}", "Stereo Mix (Realtek High Definition Audio)"),
        }.Where(device => PcMicrophone.IsMicrophone(device.Name))
         .Select(device => AudioDeviceCatalog.ClassifyEndpoint(device))
         .ToArray();
        var output = AudioDeviceCatalog.ClassifyEndpoint(
            new AudioEndpointInfo("{radio-out}", "Speakers (USB Audio CODEC)", ContainerId: "c-radio"));

        Assert.Equal(["{radio-in}", "{yeti-new}"], captures.Select(device => device.Id));
        // The input is matched by its hardware id. The output has no hardware id and is tied to
        // the input only by the shared "c-radio" container.
        var radio = AudioDeviceCatalog.DetectFt710(captures, [output]);
        Assert.Equal(Ft710AudioDetectionKind.Ready, radio.Kind);
        Assert.Equal(AudioEndpointMatchKind.ExactHardware, radio.Input!.MatchKind);
        Assert.Equal("{radio-out}", radio.Output!.Id);
        Assert.Equal(AudioEndpointMatchKind.CorrelatedContainer, radio.Output.MatchKind);

        var path = Path.Combine(_folder, "audio.json");
        // Loading a path where no file exists yet still gives preferences that Save then writes
        // there. The saved id "{yeti-old}" is absent from the captures on purpose.
        var saved = AudioDevicePreferences.Load(path);
        saved.MicrophoneId = "{yeti-old}";
        saved.MicrophoneName = "Microphone (Yeti Stereo Microphone)";
        saved.MicrophoneContainerId = "c-yeti";
        saved.RadioInputId = radio.Input.Id;
        saved.Save();

        var loaded = AudioDevicePreferences.Load(path);
        Assert.Equal("{radio-in}", loaded.RadioInputId);
        // Windows gave the microphone a new endpoint id; its container still names it.
        var microphone = AudioDeviceCatalog.ResolveUserMicrophone(captures, loaded.MicrophoneId,
            loaded.MicrophoneName, loaded.MicrophoneContainerId);
        // The stale id misses, yet the container "c-yeti" leads to "{yeti-new}", and the result is
        // reported as StableIdentity and available.
        Assert.Equal(PcMicrophoneResolutionKind.StableIdentity, microphone.Kind);
        Assert.Equal("{yeti-new}", microphone.Endpoint!.Id);
        Assert.True(microphone.Available);
    }
}
