/*
 * Keeps the user's UI font and size percentage in static state, read from and written to a small
 * JSON file under local application data, and applies them to WPF windows and controls. Set and
 * Reset update that state and raise Changed. UiTypography listens for Changed, theme changes and
 * every FrameworkElement's Loaded event. It publishes the UiFont and UiFontScale application
 * resources and rescales explicit font sizes. Load raises no event, so it has to run before
 * Initialize for the first published resources to reflect saved preferences.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FT710Remote.Themes;

namespace FT710Remote.Infrastructure;

public static class UiFontSetting
{
    public const string DefaultFont = "Segoe UI";
    public const double DefaultSizePercent = 100;

    public static readonly IReadOnlyList<string> FontChoices = ["Segoe UI", "Arial", "Calibri", "Consolas", "Bahnschrift", "Trebuchet MS"];

    private static string _selectedFont = DefaultFont;
    private static string _resolvedFont = DefaultFont;
    private static double _sizePercent = DefaultSizePercent;
    /// <summary>
    /// True while no saved preference is in effect; ApplyFontResource then removes the UiFont
    /// resource so the theme's own font shows.
    /// </summary>
    private static bool _publishedDefault = true;

    internal static string SettingsPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "ui-font.json");

    public static event Action? Changed;
    public static string SelectedFont => _selectedFont;
    public static string ResolvedFont => _resolvedFont;
    public static double SizePercent => _sizePercent;
    /// <summary>
    /// For example, 115 percent gives a scale of 1.15.
    /// </summary>
    public static double Scale => _sizePercent / DefaultSizePercent;
    internal static bool UsesPublishedDefault => _publishedDefault;

    private sealed record Preferences(string Font, double SizePercent);

    public static void Load()
    {
        // Defaults come first so that an early return or a caught failure leaves default state.
        _selectedFont = DefaultFont;
        _resolvedFont = DefaultFont;
        _sizePercent = DefaultSizePercent;
        _publishedDefault = true;
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return;
            }

            var value = System.Text.Json.JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath));
            if (value is null)
            {
                return;
            }
            _selectedFont = string.IsNullOrWhiteSpace(value.Font) ? DefaultFont : value.Font.Trim();
            // Unlike Set, Load keeps any saved name, but it resolves to that name only if the font
            // is installed.
            _resolvedFont = ResolveFont(_selectedFont, Fonts.SystemFontFamilies.Select(static f => f.Source));
            _sizePercent = NormalizeSize(value.SizePercent);
            // Only a file that was read and parsed marks a preference as in effect.
            _publishedDefault = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _selectedFont = _resolvedFont = DefaultFont;
            _sizePercent = DefaultSizePercent;
            _publishedDefault = true;
        }
    }

    public static void Set(string font, double sizePercent)
    {
        // Only names in FontChoices are accepted, matched case-insensitively and stored with the
        // list's casing; anything else becomes the default.
        var requested = FontChoices.FirstOrDefault(f => string.Equals(f, font, StringComparison.OrdinalIgnoreCase)) ?? DefaultFont;
        _selectedFont = requested;
        _resolvedFont = ResolveFont(requested, Fonts.SystemFontFamilies.Select(static f => f.Source));
        _sizePercent = NormalizeSize(sizePercent);
        _publishedDefault = false;
        // Save swallows file errors, so Changed is still raised even when nothing was written.
        Save();
        Changed?.Invoke();
    }

    public static void Reset()
    {
        _selectedFont = _resolvedFont = DefaultFont;
        _sizePercent = DefaultSizePercent;
        _publishedDefault = true;
        // Removing the file makes the next Load return defaults.
        try { if (File.Exists(SettingsPath)) { File.Delete(SettingsPath); } }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Changed?.Invoke();
    }

    internal static string ResolveFont(string requested, IEnumerable<string> installedFonts) =>
        installedFonts.Any(f => string.Equals(f, requested, StringComparison.OrdinalIgnoreCase)) ? requested : DefaultFont;

    internal static double NormalizeSize(double value) =>
        double.IsFinite(value) ? Math.Clamp(Math.Round(value / 5) * 5, 80, 130) : DefaultSizePercent;

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(new Preferences(_selectedFont, _sizePercent)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal static void ResetForTests(string settingsPath)
    {
        SettingsPath = settingsPath;
        _selectedFont = _resolvedFont = DefaultFont;
        _sizePercent = DefaultSizePercent;
        _publishedDefault = true;
    }
}

public static class UiTypography
{
    /// <summary>
    /// Inherits lets a container exclude all of its descendants.
    /// </summary>
    public static readonly DependencyProperty IsExcludedProperty = DependencyProperty.RegisterAttached(
        "IsExcluded", typeof(bool), typeof(UiTypography), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static void SetIsExcluded(DependencyObject element, bool value) => element.SetValue(IsExcludedProperty, value);
    public static bool GetIsExcluded(DependencyObject element) => (bool)element.GetValue(IsExcludedProperty);

    /// <summary>
    /// Remembers each element's unscaled size without keeping the element alive, so every later
    /// Apply scales from the original value instead of compounding.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, BaseSize> BaseSizes = new();
    private static bool _initialized;
    private sealed class BaseSize(double value) { public double Value { get; } = value; }

    public static void Initialize()
    {
        if (_initialized) { return; }
        _initialized = true;
        // Passing true means the handler also runs for Loaded events already marked handled.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => ApplyElement((FrameworkElement)sender)), true);
        UiFontSetting.Changed += Apply;
        // A theme switch can change ThemeOwnsUiFont, so the font resource is published again.
        ThemeManager.StaticPropertyChanged += (_, _) => ApplyFontResource();
        ApplyFontResource();
    }

    public static void Apply()
    {
        ApplyFontResource();
        if (Application.Current is null) { return; }
        foreach (Window window in Application.Current.Windows) { ApplyTree(window); }
    }

    private static void ApplyFontResource()
    {
        if (Application.Current is null) { return; }
        Application.Current.Resources["UiFontScale"] = UiFontSetting.Scale;
        // With no saved preference, or with a theme that claims the font, the override is dropped
        // rather than set.
        if (UiFontSetting.UsesPublishedDefault || Application.Current.TryFindResource("ThemeOwnsUiFont") is true)
        {
            Application.Current.Resources.Remove("UiFont");
            return;
        }
        Application.Current.Resources["UiFont"] = new FontFamily(UiFontSetting.ResolvedFont);
    }

    private static void ApplyTree(DependencyObject? root)
    {
        if (root is null) { return; }
        if (root is FrameworkElement element) { ApplyElement(element); }
        int count = VisualTreeHelper.GetChildrenCount(root);
        // Walks the whole visual tree so that elements already loaded pick up a new scale.
        for (int i = 0; i < count; i++) { ApplyTree(VisualTreeHelper.GetChild(root, i)); }
    }

    private static void ApplyElement(FrameworkElement element)
    {
        // Only windows, text blocks and controls are scaled.
        if (element is not (Window or TextBlock or Control)) { return; }
        bool excluded = GetIsExcluded(element)
            || element.GetType().Namespace?.StartsWith("FT710Remote.Scope", StringComparison.Ordinal) == true
            || !UsesNormalUiFont(element);
        // An element seen before is recomputed from its base size, and exclusion restores that
        // base size.
        if (BaseSizes.TryGetValue(element, out var baseSize))
        {
            element.SetCurrentValue(TextElement.FontSizeProperty, excluded ? baseSize.Value : baseSize.Value * UiFontSetting.Scale);
            return;
        }
        if (excluded) { return; }
        // An inherited size already carries the ancestor's scaling, so it is left to inheritance.
        if (DependencyPropertyHelper.GetValueSource(element, TextElement.FontSizeProperty).BaseValueSource == BaseValueSource.Inherited) { return; }
        var value = (double)element.GetValue(TextElement.FontSizeProperty);
        // Unusable sizes are left alone and never recorded.
        if (!double.IsFinite(value) || value <= 0) { return; }
        BaseSizes.Add(element, new BaseSize(value));
        element.SetCurrentValue(TextElement.FontSizeProperty, value * UiFontSetting.Scale);
    }

    private static bool UsesNormalUiFont(FrameworkElement element)
    {
        var source = DependencyPropertyHelper.GetValueSource(element, TextElement.FontFamilyProperty);
        // A default or inherited family counts as the normal UI font. Any other family counts only
        // when it equals the current UiFont resource.
        if (source.BaseValueSource is BaseValueSource.Default or BaseValueSource.Inherited) { return true; }
        if (Application.Current?.TryFindResource("UiFont") is not FontFamily family) { return false; }
        return element.GetValue(TextElement.FontFamilyProperty) is FontFamily current
            && string.Equals(current.Source, family.Source, StringComparison.OrdinalIgnoreCase);
    }
}
