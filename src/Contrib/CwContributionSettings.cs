/*
 * Keeps the local opt-in state. Load reads the JSON file and falls back to a default instance when
 * the file is missing, unreadable or not valid JSON, then ensures a well-formed install id,
 * generating and saving one when it is not. Save writes to a ".tmp" file, then moves it over the
 * target and swallows any error, so a failed save leaves only the in-memory state.
 */
using System.IO;
using System.Text.Json;

namespace FT710Remote.Contrib;

/// <summary>
/// Local opt-in state for the CW contribution program, persisted as JSON under the local
/// application data folder.
/// </summary>
public sealed class CwContributionSettings
{
    public const int CurrentConsentVersion = 1;

    public const bool PublicBuildsEnabled = true;

    public int ConsentVersion { get; set; }
    public DateTime? ConsentUtc { get; set; }
    public bool AppealOptOut { get; set; }
    public string InstallId { get; set; } = "";

    /// <summary>
    /// Raising CurrentConsentVersion invalidates older consent: a stored 0, the default, gives
    /// false, and a stored 1 gives true.
    /// </summary>
    public bool HasConsent => ConsentVersion >= CurrentConsentVersion;

    /// <summary>True when the feature is compiled in.</summary>
    public static bool Available => PublicBuildsEnabled;

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FT710Remote", "cw-contribution.json");

    public bool ShouldShowAppeal => !AppealOptOut;

    public static CwContributionSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        CwContributionSettings settings;
        try
        {
            // The default serializer options match property names case-sensitively against the
            // PascalCase names that Save writes.
            settings = File.Exists(path)
                ? JsonSerializer.Deserialize<CwContributionSettings>(File.ReadAllText(path)) ?? new()
                : new();
        }
        catch { settings = new(); }
        // An empty, malformed or uppercase id is replaced and the file is rewritten immediately.
        if (!IsValidInstallId(settings.InstallId))
        {
            settings.InstallId = NewInstallId();
            settings.Save(path);
        }
        return settings;
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
            // Overwriting by move means the target file is replaced in one step by a fully written
            // file.
            File.Move(temp, path, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// The "N" format gives 32 lowercase hex digits, and with the 3-character prefix that makes 35
    /// characters, which is exactly what IsValidInstallId requires.
    /// </summary>
    public static string NewInstallId() => "c1-" + Guid.NewGuid().ToString("N");

    public static bool IsValidInstallId(string id) =>
        id != null && id.Length == 35 && id.StartsWith("c1-", StringComparison.Ordinal)
        && id.Skip(3).All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
