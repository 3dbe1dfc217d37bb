namespace FT710Remote.Protocol;

/// <summary>The relay's or the direct host's refusal of a request, in words for the operator.</summary>
public sealed record ErrorMessage(string Message);
