using System.Collections.Generic;

namespace FT710Remote.Diagnostics;

/// <summary>The report zip written, and one line for each section that had no data to give.</summary>
public sealed record DiagnosticReportResult(string ZipPath, IReadOnlyList<string> Warnings);
