using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Cw;

/// <summary>
/// On-disk settings for the CW decoder, kept as JSON (human-readable, diffable).
/// </summary>
public sealed class CwDecoderSettings
{
    /// <summary>The classic envelope decoder.</summary>
    public const string Classic = "Classic";

    /// <summary>The neural decoder.</summary>
    public const string Neural = "Neural";

    /// <summary>The neural decoder with its timing adaptation on.</summary>
    public const string NeuralHamSense = "NeuralHamSense";

    /// <summary>An external decoder program.</summary>
    public const string External = "External";

    /// <summary>Runs two decoders together, for A/B comparison.</summary>
    public const string Compare = "Compare";

    public const string DefaultDecoder = Neural;

    /// <remarks>
    /// Files written before this field existed carry no version and are treated as v0.
    /// </remarks>
    private const int CurrentVersion = 2;

    /// <summary>
    /// New settings carry the current version; Load restamps whatever the file had.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;

    public string Decoder { get; set; } = DefaultDecoder;

    /// <summary>Lookahead of the decoder in seconds; one of <see cref="LookaheadChoices"/>.</summary>
    public double LookaheadSeconds { get; set; } = 1;

    /// <summary>Empty until the user picks a model.</summary>
    public string? ModelPath { get; set; }

    /// <summary>The model location in the user's local application data.</summary>
    public static string UserModelPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FT710Remote", "cw-model", "cw-model.onnx");

    /// <summary>The model shipped beside the executable.</summary>
    public static string BundledModelPath =>
        Path.Combine(AppContext.BaseDirectory, "CwModel", "cw-model.onnx");

    /// <summary>
    /// A user model wins. The bundled one is used only when no user copy exists and the bundled
    /// file does; otherwise the user path is returned even if missing.
    /// </summary>
    public static string DefaultModelPath =>
        !File.Exists(UserModelPath) && File.Exists(BundledModelPath) ? BundledModelPath : UserModelPath;

    /// <summary>Either neural choice runs the neural decoder.</summary>
    [JsonIgnore]
    public bool UseNeural => Decoder is Neural or NeuralHamSense;

    [JsonIgnore]
    public bool UseHamSense => Decoder == NeuralHamSense;

    /// <summary>The picked model, or the default one when none is set.</summary>
    [JsonIgnore]
    public string EffectiveModelPath => !string.IsNullOrWhiteSpace(ModelPath) ? ModelPath : DefaultModelPath;

    /// <summary>Where the settings file lives.</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FT710Remote", "cw-decoder.json");

    /// <remarks>
    /// A missing, unreadable or unparsable file gives fresh settings: a settings
    /// file must never be able to take the app down at startup.
    /// </remarks>
    public static CwDecoderSettings Load(string? path)
    {
        try
        {
            if (path == null || !File.Exists(path)) { return new(); }
            var text = File.ReadAllText(path);
            // A JSON null literal deserialises to null, hence the fallback.
            var settings = JsonSerializer.Deserialize<CwDecoderSettings>(text) ?? new();
            // Checked on the raw text, because a missing property would leave the initialiser's
            // current version in place.
            if (!text.Contains("\"Version\"")) { settings.Version = 0; } // written before the version field existed
            // Files before v2 reset a HamSense choice to the plain neural decoder.
            if (settings.Version < 2 && settings.Decoder == NeuralHamSense) { settings.Decoder = Neural; }
            // Stamped so the next Save writes the current version.
            settings.Version = CurrentVersion;
            // Unknown or null decoder names, compared case-sensitively, fall back to the default.
            if (!Known.Contains(settings.Decoder)) { settings.Decoder = DefaultDecoder; }
            // Only an exact 1, 2 or 0 survives; any other lookahead becomes 1.
            if (!LookaheadChoices.Contains(settings.LookaheadSeconds)) { settings.LookaheadSeconds = 1; }
            return settings;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <summary>Best-effort: an unwritable folder loses the next launch's pick, never the running one.</summary>
    public void Save(string? path)
    {
        if (path == null) { return; }
        try
        {
            // The folder is created first, since WriteAllText does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static readonly string[] Known = [Classic, Neural, NeuralHamSense, External, Compare];

    public static readonly double[] LookaheadChoices = [1, 2, 0];
}
