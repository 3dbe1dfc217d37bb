namespace FT710Remote.Diagnostics;

/// <summary>
/// One section of a diagnostic report: <paramref name="Content"/> goes into the report's summary
/// under <paramref name="Title"/>, <paramref name="FileContent"/> into its own file
/// <paramref name="FileName"/> in the zip. A section whose data could not be collected has
/// <paramref name="Available"/> false and is counted among the report's warnings.
/// </summary>
public sealed record DiagnosticSection(string Title, string FileName, string Content, string FileContent, bool Available);
