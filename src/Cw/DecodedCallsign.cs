using System.Text.RegularExpressions;

namespace FT710Remote.Cw;

/// <summary>Picks the callsign out of decoded CW text at a clicked position.</summary>
public static class DecodedCallsign
{
    /// <summary>
    /// An optional prefix and slash, a prefix ending in a letter, one or two digits, a
    /// one-to-four-letter suffix and an optional slash suffix: K1ABC, 2E0XYZ, DL/G4ABC, W1AW/P.
    /// Reports such as 5NN or 599 are not calls.
    /// </summary>
    private static readonly Regex Call = new(@"^(?:[A-Z0-9]{1,4}/)?[A-Z0-9]{0,2}[A-Z][0-9]{1,2}[A-Z]{1,4}(?:/[A-Z0-9]{1,4})?$",
        RegexOptions.Compiled);

    /// <summary>The callsign of the word at <paramref name="index"/>, upper case, or null.</summary>
    public static string? At(string text, int index)
    {
        if (index < 0 || index >= text.Length || !IsCallChar(text[index])) return null;
        var start = index;
        while (start > 0 && IsCallChar(text[start - 1])) start--;
        var end = index;
        while (end < text.Length - 1 && IsCallChar(text[end + 1])) end++;
        var word = text[start..(end + 1)].Trim('/').ToUpperInvariant();
        return Call.IsMatch(word) ? word : null;
    }

    private static bool IsCallChar(char c) => char.IsAsciiLetterOrDigit(c) || c == '/';
}
