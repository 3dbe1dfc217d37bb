namespace FT710Remote.Radio;

/// <summary>
/// The panel's typed-in half of a logged contact.
/// </summary>
public sealed record LogDraft(string? Call, string? Sent, string? Received, string? Notes);
