/*
 * Turns a bare font family name in XAML into a FontFamily loaded from the Assets/Fonts folder
 * under the application's base directory, building each family once and reusing it from a shared
 * cache. ProvideValue and the static Get share that cache, so markup and code get the same
 * instance for the same name.
 */
using System.IO;
using System.Windows.Markup;
using System.Windows.Media;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Resolves a bare family name, such as <c>{local:AppFont Family=Inter}</c>,
/// against the Assets/Fonts folder beside the application.
/// </summary>
[MarkupExtensionReturnType(typeof(FontFamily))]
public sealed class AppFontExtension : MarkupExtension
{
    /// <summary>
    /// The trailing separator makes the URI name a folder, so a relative "./#Family" location
    /// resolves inside Fonts rather than beside it.
    /// </summary>
    private static readonly Uri FontsFolder = new(Path.Combine(
        AppContext.BaseDirectory, "Assets", "Fonts") + Path.DirectorySeparatorChar);

    private static readonly Dictionary<string, FontFamily> Families = new();

    [ConstructorArgument("family")]
    public string Family { get; set; } = "";

    public AppFontExtension() { }

    public AppFontExtension(string family) => Family = family;

    public override object ProvideValue(IServiceProvider serviceProvider) => Get(Family);

    public static FontFamily Get(string family)
    {
        // Locking the dictionary serialises lookups from any thread. A name already holding '#' is
        // passed through as a full location; otherwise "Inter", for example, becomes "./#Inter",
        // the family Inter in a font file in the folder.
        lock (Families)
            return Families.TryGetValue(family, out var cached)
                ? cached
                : Families[family] = new FontFamily(FontsFolder, family.Contains('#') ? family : "./#" + family);
    }
}
