using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// One-time switch to the Matrix theme (theme 5) and its green spectrum palette for installed
/// copies, made once per installation like BlackLookDefault: a marker file records it.
/// </summary>
public static class MatrixThemeDefault
{
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "theme-default-matrix.txt");

    /// <summary>True at most once per installation, and never on a Dev build.</summary>
    public static bool TakeOneTimeSwitch(bool isDev, string? path = null) =>
        OneTimeSwitch.Take(isDev, path ?? DefaultPath, "matrix theme default");
}
