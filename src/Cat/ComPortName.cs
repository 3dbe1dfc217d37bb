/*
 * Canonicalises serial port names, so that "com003", "\\.\COM3" and "\\?\com3" all become "COM3".
 * Text that does not match the pattern, or that carries port number 0, comes back trimmed but
 * otherwise unchanged.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FT710Remote.Cat;

public static partial class ComPortName
{
    /// <summary>
    /// Allows an optional \\.\ or \\?\ device prefix, ignores leading zeros, and takes one to five
    /// digits.
    /// </summary>
    [GeneratedRegex(@"^(?:\\\\[.?]\\)?COM0*(\d{1,5})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ComPattern();

    public static string Normalize(string? port)
    {
        var trimmed = port?.Trim() ?? "";
        return TryGetNumber(trimmed, out var number)
            ? "COM" + number.ToString(CultureInfo.InvariantCulture)
            : trimmed;
    }

    public static bool TryGetNumber(string? port, out int number)
    {
        // number stays 0 on any failure, and COM0 is rejected.
        number = 0;
        var match = ComPattern().Match(port?.Trim() ?? "");
        return match.Success &&
               int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number) &&
               number > 0;
    }
}
