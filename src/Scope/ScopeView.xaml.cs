/*
 * Declares the TS dial face colours, cream or black, and the four TX meter choices PO, SWR, COMP
 * and ALC.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FT710Remote.Scope
{
    public enum TsDialFace
    {
        Cream,
        Black
    }

    public enum TsTxMeter
    {
        PO,
        SWR,
        COMP,
        ALC
    }
}
