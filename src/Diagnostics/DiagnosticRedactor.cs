using System;
using System.Security.Cryptography;
using System.Text;

namespace FT710Remote.Diagnostics;

/// <summary>
/// Keeps what identifies the person or the computer out of a report: device identifiers become
/// short hashes (the same device always gives the same hash, so two reports can still be
/// compared), and the user's name, profile folder and computer name are replaced in text.
/// </summary>
public static class DiagnosticRedactor
{
    /// <summary>"id-" and the first 12 hex digits of the identifier's SHA-256; null for none.</summary>
    public static string? HashIdentifier(string? identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return null;
        }
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identifier.Trim()));
        return "id-" + Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
    }

    /// <summary>
    /// The profile folder goes first, so a path reads "%USERPROFILE%\..." rather than with the
    /// user's name cut out of it; in JSON its backslashes are doubled. Names shorter than three
    /// letters are left alone: they would match inside ordinary words.
    /// </summary>
    public static string Redact(string text)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length > 3)
        {
            text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase)
                .Replace(profile.Replace(@"\", @"\\"), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }
        if (Environment.UserName.Length >= 3)
        {
            text = text.Replace(Environment.UserName, "<user>", StringComparison.OrdinalIgnoreCase);
        }
        if (Environment.MachineName.Length >= 3)
        {
            text = text.Replace(Environment.MachineName, "<computer>", StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }
}
