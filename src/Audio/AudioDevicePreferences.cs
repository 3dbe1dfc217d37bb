using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Audio;

/// <summary>Persisted radio/PC audio device choices and feature state.</summary>
public sealed class AudioDevicePreferences
{
    /// <summary>
    /// Per-user, per-machine file under LocalApplicationData, so settings do not roam between PCs.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "audio.json");

    /// <summary>
    /// Ignored by JSON so the file's own location is never written into it; Load always sets it, so
    /// Save writes back where the data came from.
    /// </summary>
    [JsonIgnore] internal string PathName { get; private set; } = SettingsPath;

    public string? MicrophoneId { get; set; }
    public string? MicrophoneName { get; set; }
    public string? MicrophoneContainerId { get; set; }
    public string? MicrophoneDeviceInstanceId { get; set; }
    public string? MicrophoneHardwareDeviceId { get; set; }
    public string? SpeakerId { get; set; }
    public string? SpeakerName { get; set; }
    public string? RadioInputId { get; set; }
    public string? RadioInputName { get; set; }
    public string? RadioOutputId { get; set; }
    public string? RadioOutputName { get; set; }
    public string? RadioHardwareContainerId { get; set; }
    public string? RadioHardwareDeviceId { get; set; }
    public bool SetupComplete { get; set; }
    public bool RadioInputManual { get; set; }
    public bool RadioOutputManual { get; set; }
    public bool PcMicrophoneEnabled { get; set; }
    public bool RadioMicEnabled { get; set; }
    public bool UsbAudioCompatibilityMode { get; set; }
    public string? LastSsbVoiceProfile { get; set; }
    /// <summary>
    /// Defaults apply only when the saved file omits the property; an explicit value in the file
    /// overrides them.
    /// </summary>
    public int UsbModGain { get; set; } = 50;
    public int FmUsbModGain { get; set; } = 100;
    public bool ListenOnRadio { get; set; }
    public bool TxVoiceChainEnabled { get; set; }
    public TxVoiceParams? TxVoiceParams { get; set; }
    public TxVoiceParams? TxVoiceProfile1 { get; set; }
    public TxVoiceParams? TxVoiceProfile2 { get; set; }

    /// <summary>
    /// Retired MIC-monitor setting, kept only so old settings files still deserialise
    /// instead of failing to load.  It has no effect: monitoring the radio's own mic
    /// is never offered, because it duplicates Listen-on-radio into a feedback loop
    /// (the operator only ever wants the PC microphone monitored).
    /// </summary>
    public bool MicMonitorEnabled
    {
        // Always reads false, so every save writes false and the retired flag cannot be switched
        // back on.
        get => false;
        set { }
    }
    public int? PcMicLevel { get; set; }
    /// <summary>Remote audio stream quality setting.</summary>
    public string? RemoteAudioQuality { get; set; }

    public static AudioDevicePreferences Load(string? path = null)
    {
        string settingsPath = path ?? SettingsPath;
        try
        {
            string json = File.ReadAllText(settingsPath);
            // A file holding the JSON literal null deserialises to null, so fall back to defaults
            // rather than fail.
            var settings = JsonSerializer.Deserialize<AudioDevicePreferences>(json) ?? new();
            settings.PathName = settingsPath;
            // A file still holding the retired flag as true is rewritten once, so later loads skip
            // this rewrite.
            if (MonitorWasOn(json))
            {
                settings.Save();
            }

            return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing, locked or malformed file yields defaults bound to the same path, so the
            // next Save replaces it.
            return new AudioDevicePreferences { PathName = settingsPath };
        }
    }

    /// <summary>True when the raw settings text still carries the retired enabled flag.</summary>
    private static bool MonitorWasOn(string json)
    {
        // Only JsonException is caught; the text already deserialised above, so a parse failure
        // here is not expected.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // A non-object root, such as an array, has no properties to inspect.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("MicMonitorEnabled", out JsonElement flag)
                   && flag.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public void Save()
    {
        try
        {
            // The non-null assertion holds because the path always includes a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            // Writes the whole file in one call; a failed write is swallowed below, leaving
            // whatever the file held.
            File.WriteAllText(PathName, JsonSerializer.Serialize(
                this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A settings file that cannot be written must not break the caller.
        }
    }
}
