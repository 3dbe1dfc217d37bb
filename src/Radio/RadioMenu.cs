using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FT710Remote.Radio;

/// <summary>
/// One addressed radio menu setting: its value shape (choice list, bounded number or free text),
/// how a raw reply is shown, and how user input is checked before it is written back.
/// Settings with a <see cref="ReadOnlyReason"/> can be shown but not written.
/// </summary>
public sealed class RadioMenuItem
{
    public required string Address { get; init; }
    public required string Name { get; init; }
    public RadioMenuKind Kind { get; init; }
    public IReadOnlyList<RadioMenuOption> Options { get; init; } = Array.Empty<RadioMenuOption>();
    public int Digits { get; init; }
    public int Min { get; init; }
    public int Max { get; init; }
    public int Step { get; init; } = 1;
    public string Unit { get; init; } = "";
    public string? ReadOnlyReason { get; init; }

    public bool IsReadOnly => ReadOnlyReason != null;
    /// <summary>
    /// Address must be at least four characters or the range slicing throws; "010203" becomes
    /// "01-02-03".
    /// </summary>
    public string Code => $"{Address[..2]}-{Address[2..4]}-{Address[4..]}";

    /// <summary>Human rendering of a raw answer.</summary>
    public string Describe(string? raw)
    {
        if (raw == null) return "—";
        var v = raw.Trim();
        switch (Kind)
        {
            case RadioMenuKind.Choice:
                // An unknown value is shown as the trimmed raw reply.
                return FindOption(v)?.Label ?? v;
            case RadioMenuKind.Number:
                return int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)
                    ? n.ToString(CultureInfo.InvariantCulture) + (Unit.Length > 0 ? " " + Unit : "")
                    : v;
            default:
                return v;
        }
    }

    /// <summary>
    /// Finds the option whose raw value matches the reply exactly, or else numerically.
    /// </summary>
    public RadioMenuOption? FindOption(string? raw)
    {
        if (raw == null) return null;
        var v = raw.Trim();
        foreach (var o in Options)
            if (o.Raw == v) return o;
        // Replies may be zero-padded ("0040"), so fall back to a numeric comparison.
        if (!int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n))
            return null;
        // When several options are numerically equal, the first listed wins.
        foreach (var o in Options)
            if (int.TryParse(o.Raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var m) && m == n)
                return o;
        return null;
    }

    /// <summary>
    /// User input → the value field to write. Untrusted, so this is the one place the
    /// <see cref="ReadOnlyReason"/> is actually enforced; returns null with a reason rather than
    /// throwing because the caller is a dialog.
    /// </summary>
    public string? Encode(string? input, out string? error)
    {
        error = null;
        // The read-only check comes before any parsing, so the error is always the stated reason.
        if (IsReadOnly) { error = ReadOnlyReason; return null; }
        var v = (input ?? "").Trim();
        switch (Kind)
        {
            case RadioMenuKind.Choice:
                // Only an exact raw match is accepted here, with no numeric fallback as in
                // FindOption, so "40" does not match an option "0040".
                if (Options.Any(o => o.Raw == v)) return v;
                error = "Pick one of the listed values.";
                return null;
            case RadioMenuKind.Number:
                if (!int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)
                    || n < Min || n > Max || (n - Min) % Step != 0)
                {
                    error = Step > 1 ? $"Enter {Min}–{Max} in steps of {Step}." : $"Enter {Min}–{Max}.";
                    return null;
                }
                // Pads to Digits with leading zeros: Digits 4 and 40 give "0040". Digits 0 gives
                // an empty format and plain "40".
                return n.ToString(new string('0', Digits), CultureInfo.InvariantCulture);
            default:
                // Uppercasing comes before the checks, and Digits is the maximum text length.
                v = v.ToUpperInvariant();
                if (v.Length > Digits || v.Any(c => !char.IsAsciiLetterOrDigit(c) && c != ' ' && c != '-' && c != '/'))
                {
                    error = $"Use up to {Digits} letters, numbers, / or -.";
                    return null;
                }
                return v;
        }
    }
}

/// <summary>
/// A panel section plus a submenu title and its settings, shown as "Section › Title".
/// </summary>
public sealed record RadioMenuGroup(string Section, string Title, IReadOnlyList<RadioMenuItem> Items)
{
    public string Display => Section + " › " + Title;
    public override string ToString() => Display;
}
