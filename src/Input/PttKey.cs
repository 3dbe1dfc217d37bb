using System.IO;
using System.Text.Json;
using System.Windows.Input;

namespace FT710Remote.Input;

/// <summary>
/// The keyboard push-to-talk key, saved per user.
/// </summary>
public static class PttKey
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "input.json");

    // The PTT key. Modifiers are stored as their left-hand key and match
    // either side.
    private static Key _key = Key.LeftShift;
    public static Key Current => _key;

    public static string Label => _key switch
    {
        Key.LeftShift or Key.RightShift => "Shift",
        Key.LeftCtrl or Key.RightCtrl => "Ctrl",
        Key.LeftAlt or Key.RightAlt => "Alt",
        Key.Space => "Space",
        _ => _key.ToString(),
    };

    public static bool IsCtrl => _key is Key.LeftCtrl or Key.RightCtrl;
    public static bool IsAlt => _key is Key.LeftAlt or Key.RightAlt;

    /// <summary>
    /// Because the stored key is always the left-hand modifier, either side of Shift, Ctrl or Alt
    /// matches.
    /// </summary>
    public static bool Matches(Key key) =>
        key == _key
        || _key switch
        {
            Key.LeftShift => key == Key.RightShift,
            Key.LeftCtrl => key == Key.RightCtrl,
            Key.LeftAlt => key == Key.RightAlt,
            _ => false,
        };

    /// <summary>Whether a key can be programmed as the PTT key.</summary>
    public static bool IsUsable(Key key) => !(key switch
    {
        Key.None or Key.Tab or Key.Enter or Key.CapsLock or Key.Escape
        or Key.LWin or Key.RWin or Key.Apps
        or Key.NumLock
        or Key.ImeProcessed or Key.System => true,
        _ => false,
    });

    public static void Load()
    {
        try
        {
            var text = File.ReadAllText(SettingsPath);
            var prefs = JsonSerializer.Deserialize<Preferences>(text);
            // An unknown or unusable saved name keeps the LeftShift default; a missing or
            // unreadable file is ignored the same way.
            if (Enum.TryParse(prefs?.PttKey, out Key saved) && IsUsable(saved))
                _key = Normalise(saved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException)
        {
        }
    }

    /// <summary>
    /// Programs and saves the PTT key. Unusable keys are ignored, and a
    /// right-hand modifier is stored as its left-hand key.
    /// </summary>
    public static void Set(Key key)
    {
        if (!IsUsable(key))
            return;
        // The key takes effect in memory even when saving fails, so it lasts for this session
        // only.
        _key = Normalise(key);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath,
                JsonSerializer.Serialize(new Preferences(_key.ToString())));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static Key Normalise(Key key) => key switch
    {
        Key.RightShift => Key.LeftShift,
        Key.RightCtrl => Key.LeftCtrl,
        Key.RightAlt => Key.LeftAlt,
        _ => key,
    };

    private sealed record Preferences(string PttKey);
}
