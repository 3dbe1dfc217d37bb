using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace FT710Remote.Themes;

/// <summary>
/// Application skin selector. One theme is active at a time. Index 0 is the base look defined in App.xaml.
/// Every other index merges one theme resource dictionary over it.
///
/// The active index persists to <c>%LOCALAPPDATA%\FT710Remote\theme.json</c>.
/// </summary>
public static class ThemeManager
{
    // Legacy development token, read back as INSTRUMENT BLUE.
    internal const string LegacyDevName = "flexblue";

    // Retired public token, read back as INSTRUMENT BLUE and still accepted as a saved base theme.
    internal const string RetiredGreyBlueName = "greyblue";

    internal const string InstrumentBlueName = "instrumentblue";
    /// <summary>
    /// This is the name of index 5. It is also the default base theme written next to an
    /// experimental selection.
    /// </summary>
    internal const string InstrumentBlueFallback = "matrix";

    internal const string TsBlackName = "tsblack";
    internal const string Dx101BlackName = "101black";
    internal const string ObsidianName = "obsidian";

    /// <summary>
    /// 0 = base, 1 = Gold, 2 = SCU, 3 = Light, 4 = Mono, 5 = Matrix, 7 = Instrument Blue, 8 = TS Black,
    /// 9 = 101 Black, 10 = Obsidian. Index 6 is retired and maps to 7.
    /// </summary>
    public static int Index => _index;

    public static bool IsGold => Index == 1;
    public static bool IsScu => Index == 2;
    public static bool IsLight => Index == 3;
    public static bool IsMono => Index == 4;
    public static bool IsMatrix => Index == 5;
    public static bool IsMonoStyle => IsMono || IsMatrix;
    public static bool IsInstrumentBlue => Index == 7;
    public static bool IsTsBlack => Index == 8;
    public static bool IsDx101Black => Index == 9;
    /// <summary>
    /// This depends on Obsidian staying the highest index. Adding a theme above 10 changes it.
    /// </summary>
    public static bool IsObsidian => Index == MaxIndex;
    public static bool UsesObsidianType => Index is 9 or 10;
    public static bool UsesRxTxBadge => Index is 8 or 9;
    public static bool Uses101Layout => Index is 9 or 10;
    public static bool UsesTsScope => Index is 8 or 9 or 10;
    public static bool UsesBlueInk => Index is 1 or 2 or 3 or 7;
    public static bool IsBlue => Index is 2 or 3;

    /// <summary>Serialized name to stable index; unknown names are the base theme.</summary>
    internal static int IndexOf(string theme) => theme switch
    {
        "gold" => 1,
        "scu" => 2,
        "light" => 3,
        "mono" => 4,
        InstrumentBlueFallback => 5,
        InstrumentBlueName or RetiredGreyBlueName => 7,
        TsBlackName => 8,
        Dx101BlackName => 9,
        ObsidianName => MaxIndex,
        _ => 0,
    };

    /// <summary>
    /// Indexes 6 and 7 both save as instrumentblue, so the retired index reads back as 7. "cyan" is
    /// not known to IndexOf, which reads it back as 0.
    /// </summary>
    internal static string NameOf(int index) => index switch
    {
        1 => "gold",
        2 => "scu",
        3 => "light",
        4 => "mono",
        5 => InstrumentBlueFallback,
        6 or 7 => InstrumentBlueName,
        8 => TsBlackName,
        9 => Dx101BlackName,
        10 => ObsidianName,
        _ => "cyan",
    };

    /// <summary>
    /// Only these names can be kept as a base theme. "cyan" is not among them, so a base of index 0
    /// is saved as the fallback.
    /// </summary>
    private static bool IsBaseName(string theme) =>
        theme is "gold" or "scu" or "light" or "mono" or InstrumentBlueFallback or RetiredGreyBlueName;

    /// <summary>
    /// Experimental is left out of the JSON when null, so non-experimental saves write only Theme.
    /// </summary>
    private sealed record Preferences(
        string Theme,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Experimental = null);

    /// <summary>
    /// A recognised Experimental field wins; otherwise the saved base theme decides.
    /// </summary>
    internal static int ParsePreferences(string json)
    {
        // A JSON literal null yields no record. IndexOf then receives null, matches no name and
        // returns 0.
        var preferences = JsonSerializer.Deserialize<Preferences>(json);
        // The legacy "flexblue" token is accepted only here, never as Theme.
        if (preferences?.Experimental is InstrumentBlueName or LegacyDevName) return 7;
        if (preferences?.Experimental == TsBlackName) return 8;
        if (preferences?.Experimental == Dx101BlackName) return 9;
        if (preferences?.Experimental == ObsidianName) return MaxIndex;
        return IndexOf(preferences?.Theme!);
    }

    internal static string SerializePreferences(int index, string baseTheme = InstrumentBlueFallback)
    {
        // Indexes 7 to 10 are written as Experimental next to a base theme. Index 8 with base
        // "gold" gives {"Theme":"gold","Experimental":"tsblack"}.
        bool experimental = index is >= 7 and <= 10;
        var preferences = experimental
            ? new Preferences(IsBaseName(baseTheme) ? baseTheme : InstrumentBlueFallback, NameOf(index))
            : new Preferences(NameOf(index));
        return JsonSerializer.Serialize(preferences);
    }

    /// <summary>
    /// Absent or invalid settings apply the base theme. The saved base theme is remembered so that
    /// an experimental selection keeps it on the next save.
    /// </summary>
    public static void Load()
    {
        try
        {
            string json = File.ReadAllText(SettingsPath);
            string? theme = JsonSerializer.Deserialize<Preferences>(json)?.Theme;
            // _baseTheme is set before Apply so a later save of an experimental theme keeps this
            // base. save: false avoids rewriting the file on startup.
            if (theme is not null && IsBaseName(theme))
            {
                _baseTheme = theme;
            }
            Apply(ParsePreferences(json), save: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors fall back to the base theme; any other exception
            // propagates.
            Apply(false, save: false);
        }
    }

    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

    internal static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "theme.json");

    private static string _baseTheme = InstrumentBlueFallback;

    /// <summary>Legacy Boolean entry point: true is Gold, false is the base theme.</summary>
    public static void Apply(bool gold, bool save = true) => Apply(gold ? 1 : 0, save);

    public static string ThemeUri(int index, string assemblyName)
    {
        // Mono loads Cyan.xaml. SCU and any unlisted index fall to Scu.xaml.
        string name = index switch
        {
            1 => "Gold",
            3 => "Light",
            4 => "Cyan",
            5 => "Matrix",
            6 or 7 => "InstrumentBlue",
            8 => "TsBlack",
            9 => "Black101",
            10 => "Obsidian",
            _ => "Scu",
        };
        return $"/{assemblyName};component/Themes/{name}.xaml";
    }

    /// <summary>
    /// Switch theme and optionally persist it. Startup restore passes save:false. A theme dictionary that
    /// cannot be loaded falls back to the base theme, and a disk-write failure never aborts a visual switch.
    /// </summary>
    public static void Apply(int index, bool save = true)
    {
        index = Math.Clamp(index, 0, MaxIndex);
        // Index 6 is remapped after clamping, so out-of-range values never reach it.
        if (index == 6) index = 7; // Retired index maps to Instrument Blue

        ResourceDictionary resources = Application.Current.Resources;

        // The previous overlay is removed first so only one theme dictionary is ever merged over
        // the base.
        if (_overlay is not null)
        {
            resources.MergedDictionaries.Remove(_overlay);
            _overlay = null;
        }
        if (index != 0)
        {
            try
            {
                string? name = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                _overlay = new ResourceDictionary { Source = new Uri(ThemeUri(index, name ?? "FT710Remote"), UriKind.Relative) };
                resources.MergedDictionaries.Add(_overlay);
            }
            catch
            {
                _overlay = null;
                // The old overlay is already removed at this point, so the base look is fully
                // restored.
                index = 0; // Theme resources are unreadable, so fall back to the base theme
            }
        }

        _index = index;
        // Only base themes 1 to 5 replace the remembered base. Index 0 and the experimental themes
        // keep it.
        if (index is > 0 and < 6)
        {
            _baseTheme = NameOf(index);
        }

        // Only these three properties are announced. Bindings to the other flags are not refreshed
        // by this event.
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(IsObsidian)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(UsesObsidianType)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(UsesRxTxBadge)));

        if (!save) return;

        try
        {
            // The folder may not exist on first save. I/O and access failures are ignored so the
            // visual switch still stands.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, SerializePreferences(index, _baseTheme));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static volatile int _index;
    private static ResourceDictionary? _overlay;
    internal const int MaxIndex = 10;
}
