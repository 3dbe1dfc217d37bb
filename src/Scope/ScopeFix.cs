/*
 * Names scope remedies; None is zero, so default(ScopeFix) is None.
 */
using System.Collections.Concurrent;

namespace FT710Remote.Scope
{
    public enum ScopeFix
    {
        None,
        ReinstallDrivers,
        RestartScope,
        TurnOnScopeOutput
    }
}
