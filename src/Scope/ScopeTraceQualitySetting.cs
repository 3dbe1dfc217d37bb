/*
 * Holds the process-wide trace drawing options as one immutable record that is swapped as a whole,
 * so a reader on any thread sees a matching set of values.
 */
using System.Threading;

namespace FT710Remote.Scope;

public static class ScopeTraceQualitySetting
{
    public sealed record Values(bool TraceAntiAlias, float CoreWidthPx, bool ColourDither);
    public static readonly Values Defaults = new(true, 1f, true);
    private static Values _current = Defaults;
    public static Values Current => Volatile.Read(ref _current);
    public static void Set(bool traceAntiAlias, float coreWidthPx, bool colourDither)
        => Volatile.Write(ref _current, new Values(traceAntiAlias, Math.Clamp(coreWidthPx, .75f, 1.5f), colourDither));
    internal static void ResetForTests() => Volatile.Write(ref _current, Defaults);
}
