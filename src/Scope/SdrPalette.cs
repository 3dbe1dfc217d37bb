/*
 * Supplies the scope's shared colours and two helpers that build frozen brushes and pens. Because
 * they are frozen, these objects can sit in static fields and be shared by every renderer, across
 * threads.
 */
using System.Windows.Media;
using FT710Remote.Themes;

namespace FT710Remote.Scope;

internal static class SdrPalette
{
    /// <summary>
    /// Theme flags are checked in order, so blue ink wins over Matrix, then DX101 black, then
    /// Obsidian, with cyan as the fallback; the choice is made on every access, so it follows theme
    /// changes.
    /// </summary>
    internal static Brush AccentBrush => ThemeManager.UsesBlueInk
        ? BlueBrush
        : ThemeManager.IsMatrix
            ? MatrixGreenBrush
            : ThemeManager.IsDx101Black
                ? GreyAccentBrush
                : ThemeManager.IsObsidian
                    ? ObsidianAccentBrush
                    : CyanBrush;

    internal static readonly Color Cyan = Color.FromRgb(25, 216, 216);
    internal static readonly Color Peak = Color.FromRgb(191, 244, 244);
    internal static readonly Brush CyanBrush = Solid(Cyan);
    internal static readonly Brush BlueBrush = Solid(Color.FromRgb(38, 183, 255));
    internal static readonly Color MatrixGreen = Color.FromRgb(43, 240, 125);
    internal static readonly Brush MatrixGreenBrush = Solid(MatrixGreen);
    internal static readonly Brush GreyAccentBrush = Solid(Color.FromRgb(190, 190, 190));
    internal static readonly Brush ObsidianAccentBrush = Solid(Color.FromRgb(91, 157, 255));
    internal static readonly Pen GridPen = Pen(Color.FromArgb(26, 120, 130, 140), 1);
    /// <summary>
    /// The glow and peak pens reuse the Cyan and Peak RGB values with partial alpha, so they blend
    /// over the trace.
    /// </summary>
    internal static readonly Pen TraceGlow = Pen(Color.FromArgb(90, Cyan.R, Cyan.G, Cyan.B), 4);
    internal static readonly Pen PeakPen = Pen(Color.FromArgb(140, Peak.R, Peak.G, Peak.B), 1);

    internal static Brush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    internal static Pen Pen(Color color, double thickness)
    {
        var pen = new Pen(Solid(color), thickness);
        pen.Freeze();
        return pen;
    }
}
