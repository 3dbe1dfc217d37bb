/*
 * Meter skin contract: Render draws the given DigitalMeterControl into a WPF DrawingContext.
 */
using System.Windows;
using System.Windows.Media;

namespace FT710Remote.Scope.Meters
{
    internal interface IMeterSkin
    {
        bool UsesGpuNeedle { get; }
        void Render(DigitalMeterControl meter, DrawingContext dc);
    }
}
