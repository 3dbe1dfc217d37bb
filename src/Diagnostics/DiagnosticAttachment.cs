namespace FT710Remote.Diagnostics;

/// <summary>A file handed to the report as it is, such as a picture of the window.</summary>
public sealed record DiagnosticAttachment(string FileName, byte[] Content);
