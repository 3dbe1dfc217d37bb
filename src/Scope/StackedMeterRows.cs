/*
 * Each meter row is one bit, so All ORs the five into 31.
 */
using System;

namespace FT710Remote.Scope
{
    [Flags]
    public enum StackedMeterRows
    {
        None = 0,
        S    = 1,
        PO   = 2,
        SWR  = 4,
        ALC  = 8,
        COMP = 16,
        All  = S | PO | SWR | ALC | COMP
    }
}
