// Stands in for the Vortice.Direct2D1 package (Direct2D bindings), which the package feed does not
// serve. It holds only the members that Scope/Direct3D/MeterD2DHost and ScopeD3DRenderer call.
// Its factory throws PlatformNotSupportedException, so the callers' own fallbacks take over: the
// meter draws through WPF and the scope reports its GPU error. On Windows the real package goes
// in its place.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

/// <summary>
/// Whatever factory type and debug level are passed, this always throws, where the real Vortice
/// call returns a Direct2D factory; so none of the interfaces below is ever reached through it.
/// </summary>
public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType factoryType, DebugLevel debugLevel = DebugLevel.None)
        where T : ID2D1Factory =>
        throw new PlatformNotSupportedException("Direct2D is not available: the Vortice.Direct2D1 stand-in is built in.");
}

public enum FactoryType { SingleThreaded, MultiThreaded }
public enum DebugLevel { None, Error, Warning, Information }
public enum DeviceContextOptions { None, EnableMultithreadedOptimizations }
public enum RenderTargetType { Default, Software, Hardware }
public enum RenderTargetUsage { None, ForceBitmapRemoting, GdiCompatible }
public enum FeatureLevel { Default = 0, Level_9 = 0x9100, Level_10 = 0xa000 }
[Flags] public enum PresentOptions { None = 0, RetainContents = 1, Immediately = 2 }
[Flags] public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4, GdiCompatible = 8 }

public readonly record struct RenderTargetProperties(RenderTargetType Type, PixelFormat PixelFormat,
    float DpiX, float DpiY, RenderTargetUsage Usage, FeatureLevel MinLevel);

public struct HwndRenderTargetProperties
{
    public nint Hwnd;
    public SizeI PixelSize;
    public PresentOptions PresentOptions;
}

public readonly record struct BitmapProperties1(PixelFormat PixelFormat, float DpiX, float DpiY, BitmapOptions BitmapOptions);
public readonly record struct RoundedRectangle(System.Drawing.RectangleF Rect, float RadiusX, float RadiusY);
public readonly record struct Ellipse(Vector2 Point, float RadiusX, float RadiusY);

public interface ID2D1Factory : IDisposable
{
    ID2D1HwndRenderTarget CreateHwndRenderTarget(RenderTargetProperties properties, HwndRenderTargetProperties hwndProperties);
}

public interface ID2D1Factory1 : ID2D1Factory
{
    ID2D1Device CreateDevice(IDXGIDevice dxgiDevice);
}

public interface ID2D1Device : IDisposable
{
    ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options);
}

public interface ID2D1Image : IDisposable { }
public interface ID2D1Bitmap1 : ID2D1Image { }
public interface ID2D1Brush : IDisposable { }
public interface ID2D1SolidColorBrush : ID2D1Brush { Color4 Color { get; set; } }

public interface ID2D1RenderTarget : IDisposable
{
    Matrix3x2 Transform { get; set; }
    ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color);
    void BeginDraw();
    Result EndDraw();
    void Clear(Color4 color);
    void DrawLine(Vector2 from, Vector2 to, ID2D1Brush brush, float strokeWidth);
    void FillRectangle(Rect rect, ID2D1Brush brush);
    void FillRoundedRectangle(RoundedRectangle rect, ID2D1Brush brush);
    void DrawRoundedRectangle(RoundedRectangle rect, ID2D1Brush brush, float strokeWidth);
    void FillEllipse(Ellipse ellipse, ID2D1Brush brush);
    void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float strokeWidth);
    void DrawText(string text, IDWriteTextFormat? format, Rect layoutRect, ID2D1Brush brush);
    void SetDpi(float dpiX, float dpiY);
}

public interface ID2D1HwndRenderTarget : ID2D1RenderTarget
{
    void Resize(SizeI pixelSize);
}

public interface ID2D1DeviceContext : ID2D1RenderTarget
{
    ID2D1Image? Target { get; set; }
    ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 properties);
}
