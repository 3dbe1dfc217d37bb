/*
 * Holds one subsystem's diagnostic result as a payload, text summary and attachments; Unavailable
 * builds one with no attachments and the reason repeated in Data and Summary.
 */
using System.Collections.Generic;

namespace FT710Remote.Diagnostics;

/// <summary>
/// Data is untyped; the Unavailable factory fills it with an anonymous object whose unavailable
/// property holds the same text as Summary.
/// </summary>
public sealed record DisplayDiagnosticState(
    object? Data,
    string Summary,
    IReadOnlyList<DiagnosticAttachment> Attachments
)
{
    /// <summary>Convenience factory for an unavailable subsystem.</summary>
    public static DisplayDiagnosticState Unavailable(string reason) =>
        new(
            Data: new { unavailable = $"Unavailable: {reason}" },
            Summary: $"Unavailable: {reason}",
            Attachments: System.Array.Empty<DiagnosticAttachment>()
        );
}
