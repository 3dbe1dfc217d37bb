using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FT710Remote.Notes;

// The display font for the log and its text size, stored in their own small file.
public sealed class NotesFont
{
    /// <summary>
    /// Family is null in the file whenever the application's own font is chosen, so a missing or
    /// null family restores the default rather than a name.
    /// </summary>
    private sealed record Preferences(string? Family, double Size);

    public const string AppFont = "App font";
    public const double DefaultSize = 13.5;

    /// <summary>
    /// One small file per user, kept apart from the notes so a damaged font file never touches the
    /// log.
    /// </summary>
    internal static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "notes-font.json");

    private static readonly string[] Candidates =
        { "Segoe UI", "Consolas", "Cascadia Mono", "Arial", "Calibri", "Courier New" };

    public static IReadOnlyList<double> Sizes { get; } =
        new double[] { 10, 11, 12, 13.5, 14, 16, 18, 20, 24, 28, 32 };

    private readonly string _path;

    public NotesFont(IReadOnlyCollection<string> installedFonts, string? path = null)
    {
        _path = path ?? DefaultPath;
        // Families must be known before the saved choice is read, because only a name on this
        // machine's list is restored.
        Families = Available(installedFonts);
        try
        {
            if (File.Exists(_path)
                && JsonSerializer.Deserialize<Preferences>(File.ReadAllText(_path)) is { } saved)
            {
                if (saved.Family is { } family
                    && Families.Contains(family, StringComparer.OrdinalIgnoreCase))
                {
                    // Takes the spelling from Families, so the selection matches a list entry even
                    // when the file differs in case.
                    Family = Families.First(f => f.Equals(family, StringComparison.OrdinalIgnoreCase));
                }

                // Only a size from Sizes is taken, compared exactly: 13.5 is restored, 13.4 leaves
                // the default of 13.5.
                if (Sizes.Contains(saved.Size))
                {
                    Size = saved.Size;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable preferences mean the defaults. They are left where they are, so a stray
            // read error neither crashes the application nor costs the operator their font the
            // next time a readable copy shows up.
        }
    }

    public IReadOnlyList<string> Families { get; }
    public string Family { get; private set; } = AppFont;
    public double Size { get; private set; } = DefaultSize;

    // The choices actually offered: the application's own font first, then whichever of the
    // candidates this machine really has, rather than a picker full of names that fail to render.
    internal static IReadOnlyList<string> Available(IReadOnlyCollection<string> installed) =>
        new[] { AppFont }.Concat(Candidates.Where(c => installed.Contains(c, StringComparer.OrdinalIgnoreCase)))
                         .ToList();

    // Falls back to whatever is in effect for a choice this machine cannot render, so the display
    // never turns into a lump of boxes; the size keeps its place the same way.
    public void Set(string? family, double? size)
    {
        // Only a name from Families is accepted; anything else, or null, keeps the current family.
        if (family is not null && Families.Contains(family))
        {
            Family = family;
        }

        // A null size, or one not in Sizes, keeps the current size.
        if (size is { } s && Sizes.Contains(s))
        {
            Size = s;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Both values are written every time, so the file always holds the whole current
            // choice.
            File.WriteAllText(
                _path,
                JsonSerializer.Serialize(new Preferences(Family is AppFont ? null : Family, Size)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unsaved is still in effect for this run: it does not matter to the application.
        }
    }
}
