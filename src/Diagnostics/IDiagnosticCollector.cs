/*
 * Each collector turns one diagnostic snapshot into one report section.
 */
namespace FT710Remote.Diagnostics;

public interface IDiagnosticCollector
{
    DiagnosticSection Collect(DiagnosticSnapshot snapshot);
}
