/*
 * Draws a meter face with Direct2D into a Win32 child window, using the owning meter control for
 * the meter kind, scale, palette and display flags. BuildWindowCore creates the window and the
 * Direct2D and DirectWrite objects. If that fails, the objects are released, the owner is told
 * later on the dispatcher, and Ready stays false. Render is called from outside for each frame: it
 * resizes the target when needed, then draws the rim, arc track, ticks, labels, needle, pivot,
 * title and reading, in that order. DestroyWindowCore releases the graphics objects before it
 * destroys the window.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using FT710Remote.Scope.Meters;
using FT710Remote.Scope;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DCommon;
using Vortice.Mathematics;
using FactoryType = Vortice.Direct2D1.FactoryType;

namespace FT710Remote.Scope.Direct3D;

/// <summary>GPU meter scene backed by Direct2D. The owning WPF control remains the
/// state and layout source.</summary>
internal sealed class MeterD2DHost : HwndHost
{
    private readonly DigitalMeterControl _owner;
    private ID2D1Factory? _factory;
    private ID2D1HwndRenderTarget? _target;
    private IDWriteFactory? _write;
    private IDWriteTextFormat? _small, _title, _value;
    private ID2D1SolidColorBrush? _brush;
    private System.Windows.Size _size;
    private double _dpi;
    private MeterKind _kind;
    /// <summary>
    /// Cached (fraction, label) pairs from the owner's ArcScale; both the tick and label loops read
    /// this copy, not the owner.
    /// </summary>
    private (double Frac, string Label)[] _scale = [];

    /// <summary>
    /// The host is excluded from WPF hit testing, so pointer input goes to the owning control.
    /// </summary>
    public MeterD2DHost(DigitalMeterControl owner) { _owner = owner; IsHitTestVisible = false; }
    public bool Ready => _target is not null;
    public long Frames { get; private set; }

    protected override HandleRef BuildWindowCore(HandleRef parent)
    {
        // The window starts at 1x1; HwndHost layout sizes it, and Render sizes the render target
        // to match.
        var window = CreateWindowEx(0, "STATIC", "", WsChildVisible, 0, 0, 1, 1, parent.Handle, 0, 0, 0);
        if (window == 0) throw new System.ComponentModel.Win32Exception();
        try
        {
            // A single-threaded factory means the factory and the resources made from it must be
            // used on one thread only.
            _factory = D2D1.D2D1CreateFactory<ID2D1Factory>(FactoryType.SingleThreaded);
            // The target starts at 96 DPI and 1x1 pixels; the first Render call sets the real size
            // and DPI.
            _target = _factory.CreateHwndRenderTarget(
                new RenderTargetProperties(
                    RenderTargetType.Hardware,
                    new PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, AlphaMode.Ignore),
                    96, 96, RenderTargetUsage.None, FeatureLevel.Default),
                new HwndRenderTargetProperties
                {
                    Hwnd = window,
                    PixelSize = new SizeI(1, 1),
                    PresentOptions = PresentOptions.Immediately
                });
            _write = DWrite.DWriteCreateFactory<IDWriteFactory>();
            // The brush's starting colour never shows, because every draw sets its Color first.
            _brush = _target.CreateSolidColorBrush(new Color4(0, 1, 1, 1));
        }
        catch (Exception error)
        {
            ReleaseGraphics();
            // The window handle is still returned, so WPF keeps a window. The owner is notified
            // after BuildWindowCore returns, and Render does nothing because _target is null.
            _ = Dispatcher.BeginInvoke(() => _owner.MeterGpuFailed(error));
        }
        return new HandleRef(this, window);
    }

    /// <summary>
    /// Resources made by the target or the DirectWrite factory are disposed before their factories.
    /// Each field is set to null, so a second call, such as from DestroyWindowCore after a failed
    /// build, does nothing.
    /// </summary>
    private void ReleaseGraphics()
    {
        _small?.Dispose(); _title?.Dispose(); _value?.Dispose();
        _small = _title = _value = null;
        _brush?.Dispose(); _brush = null;
        _target?.Dispose(); _target = null;
        _write?.Dispose(); _write = null;
        _factory?.Dispose(); _factory = null;
    }

    protected override void DestroyWindowCore(HandleRef window) { ReleaseGraphics(); DestroyWindow(window.Handle); }

    public void Render(double fraction, double peak, bool active, string reading, string alert)
    {
        // Returns with no drawing when graphics failed or the host has no area yet.
        if (_target is null || ActualWidth < 1 || ActualHeight < 1) return;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Runs on the first frame (no formats yet) and whenever the layout size or DPI changes.
        // For example, 200x100 DIPs at 1.5 gives a 300x150 pixel target with DPI set to 144, so
        // drawing coordinates stay in DIPs.
        if (_size != RenderSize || _dpi != dpi || _small is null)
        {
            _size = RenderSize;
            _dpi = dpi;
            _target.Resize(new SizeI(Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi)), Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi))));
            _target.SetDpi((float)(96 * dpi), (float)(96 * dpi));
            _small?.Dispose(); _title?.Dispose(); _value?.Dispose();
            _small = Format("Segoe UI", 30, FontWeight.SemiBold);
            _title = Format("Segoe UI", 46, FontWeight.Bold);
            _title.ParagraphAlignment = ParagraphAlignment.Near;
            _value = Format("Consolas", 58);
        }
        // refresh the scale only when the meter kind changes
        if (_scale.Length == 0 || _kind != _owner.Kind) { _kind = _owner.Kind; _scale = _owner.ArcScale; }

        _target.BeginDraw();
        var palette = _owner.Palette;
        _target.Clear(ToColor4(palette.GpuFaceClear));
        // Fit returns a uniform scale and offset. The transform maps the fixed design space (a
        // 780x366 face inset by 2) into the actual size, so all later coordinates are design
        // units.
        var (scale, x, y) = MeterFaceLayout.Fit(ActualWidth, ActualHeight);
        _target.Transform = new Matrix3x2((float)scale, 0, 0, (float)scale, (float)x, (float)y);
        _brush!.Color = ToColor4(palette.GpuFaceFill);
        _target.FillRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(2, 2, 780, 366), 12, 12), _brush);
        _brush.Color = ToColor4(palette.GpuFaceRim);
        _target.DrawRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(2, 2, 780, 366), 12, 12), _brush, 4);

        var low = ToColor4(palette.GpuArcLow); var text = ToColor4(palette.GpuScaleText); var accent = ToColor4(palette.GpuArcAccent);
        var blueRangeStart = _owner.BlueRangeStart;
        // The whole arc is drawn in the low colour, then the part from blueRangeStart to 1 is
        // drawn over it, one unit wider, in the accent colour.
        Track(0, 1, low, 5);
        Track(blueRangeStart, 1, accent, 6);
        if (_owner.ShowTicks)
        {
            // Minor ticks sit halfway between neighbouring labels in arc position, not in
            // fraction, so they look centred even on a nonlinear scale. A minor tick is
            // accent-coloured when its position lies past the position of blueRangeStart.
            for (int i = 1; i < _scale.Length; i++)
            {
                double mp = (MeterFaceLayout.Position(_kind, _scale[i - 1].Frac) + MeterFaceLayout.Position(_kind, _scale[i].Frac)) / 2;
                Line(VisualPoint(mp), VisualPoint(mp, 12), mp > MeterFaceLayout.Position(_kind, blueRangeStart) ? accent : low, 3);
            }
            // Major ticks are 20 units long and sit at each scale fraction.
            foreach (var (frac, _) in _scale)
                Line(Point(frac), Point(frac, 20), frac > blueRangeStart ? accent : low, 5);
        }
        if (_owner.ShowScaleLabels)
        {
            foreach (var (frac, label) in _scale)
            {
                var at = Point(frac, 42);
                // Labels are centred in a 100x44 box 42 units off the arc. Only the SWR meter
                // colours labels past blueRangeStart with the accent.
                Text(label, _small, new Rect(at.X - 50, at.Y - 22, 100, 44), _kind == MeterKind.SWR && frac > blueRangeStart ? accent : text);
            }
        }
        var readoutAccent = ToColor4(palette.GpuAccent);
        // The alert string picks the reading colour; any value other than the three named ones
        // uses the normal accent.
        var readout = alert == "Critical" ? ToColor4(palette.GpuCritical) : alert == "Warning" ? ToColor4(palette.GpuWarning) : alert == "Hot" ? ToColor4(palette.GpuHot) : readoutAccent;
        var pivot = new Vector2((float)MeterFaceLayout.Pivot.X, (float)MeterFaceLayout.Pivot.Y);
        // When inactive, the needle rests at fraction 0. The SWR meter uses a separate needle
        // colour.
        Line(pivot, Point(active ? fraction : 0, 10), ToColor4(_kind == MeterKind.SWR ? palette.GpuSignalNeedle : palette.GpuNeedle), 5);
        var pivotDisc = new Ellipse(pivot, 11, 11);
        _brush.Color = ToColor4(palette.GpuPivotFill); _target.FillEllipse(pivotDisc, _brush);
        _brush.Color = ToColor4(palette.GpuPivotRim); _target.DrawEllipse(pivotDisc, _brush, 3);
        // The title format is created centred, so the title alignment is set to leading before
        // each draw.
        _title!.TextAlignment = TextAlignment.Leading;
        Text(_kind.ToString(), _title, new Rect(24, 14, 730, 64), text);
        Text(reading, _value, new Rect(0, 282, 784, 84), active ? readout : ToColor4(palette.GpuInactive));
        // The transform is reset before EndDraw. CheckError throws when the draw failed, so Frames
        // counts only frames that finished.
        _target.Transform = Matrix3x2.Identity;
        _target.EndDraw().CheckError();
        Frames++;
    }

    /// <summary>
    /// Each format is centred on both axes and does not wrap. It needs _write, so it is only called
    /// after a successful build.
    /// </summary>
    private IDWriteTextFormat Format(string family, float size, FontWeight weight = FontWeight.Normal)
    {
        var format = _write!.CreateTextFormat(family, null, weight, FontStyle.Normal, FontStretch.Normal, size, "en-us");
        format.TextAlignment = TextAlignment.Center; format.ParagraphAlignment = ParagraphAlignment.Center; format.WordWrapping = WordWrapping.NoWrap; return format;
    }
    /// <summary>
    /// Converts a scale fraction to an arc position for the current kind, then to a point on the
    /// arc. VisualPoint takes a position that is already converted.
    /// </summary>
    private Vector2 Point(double fraction, double offset = 0) => VisualPoint(MeterFaceLayout.Position(_kind, fraction), offset);
    private static Vector2 VisualPoint(double position, double offset = 0)
    { var p = MeterFaceLayout.PointAt(position, offset); return new Vector2((float)p.X, (float)p.Y); }
    private void Track(double from, double to, Color4 color, float w)
    {
        // The arc is drawn as straight pieces, about 80 per full span. For example, 0.6 to 1 gives
        // ceil(32) = 32 pieces, and an empty span still draws one piece of zero length.
        int segments = Math.Max(1, (int)Math.Ceiling((to - from) * 80));
        var previous = Point(from);
        for (int i = 1; i <= segments; i++)
        {
            var next = Point(from + (to - from) * i / segments);
            Line(previous, next, color, w);
            previous = next;
        }
    }
    private void Line(Vector2 a, Vector2 b, Color4 color, float w) { _brush!.Color = color; _target!.DrawLine(a, b, _brush, w); }
    private void Text(string s, IDWriteTextFormat? format, Rect r, Color4 color) { _brush!.Color = color; _target!.DrawText(s, format, r, _brush); }
    /// <summary>
    /// Palette colours carry no alpha, so every colour is drawn opaque.
    /// </summary>
    internal static Color4 ToColor4((float R, float G, float B) c) => new(c.R, c.G, c.B, 1);

    private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipSiblings = 0x04000000, WsChildVisible = WsChild | WsVisible | WsClipSiblings;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint CreateWindowEx(int exStyle, string className, string title, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
}
