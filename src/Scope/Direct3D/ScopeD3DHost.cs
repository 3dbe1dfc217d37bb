/*
 * Shows the scope in a Win32 child window that a dedicated background thread draws into with
 * ScopeD3DRenderer, and passes mouse input back to the owning control. The UI thread stores a
 * render-state snapshot, the pixel size and visibility under _gate through Update. The render
 * thread copies these each loop, idles while hidden or while there is no span, limits itself to
 * about 30 fps when that is set, renders, and publishes frame statistics. Capture hands out a task
 * that the next rendered frame's pixel readback completes. A render failure or window destruction
 * faults that task instead. WndProc converts client-pixel mouse positions to DIPs and calls the
 * owner's pointer and hover methods.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace FT710Remote.Scope.Direct3D;

/// <summary>Child HWND that presents the scope from a render thread and forwards
/// pointer input to the owning control.</summary>
internal sealed class ScopeD3DHost : HwndHost
{
    private static readonly nint SizeNsCursor = LoadCursor(0, 32645); // IDC_SIZENS: resize up/down

    /// <summary>
    /// Guards _state, _width, _height, _renderable and _capture, which both the UI thread and the
    /// render thread use.
    /// </summary>
    private readonly object _gate = new();
    private readonly WaterfallControl _owner;
    private ScopeRenderState _state;
    private uint _width = 1, _height = 1;
    private volatile bool _stop;
    private bool _renderable;
    private volatile int _presentationFps = 60; // 30 trims GPU load
    private Thread? _thread;
    private long _presented;
    private double _latency;

    private bool _trackingMouseLeave;

    public int PresentationFps
    {
        get => _presentationFps;
        // The render loop reads the normalized value and only throttles itself when it equals 30.
        set => _presentationFps = RenderFrameRateSetting.Normalize(value);
    }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit counter read atomic even in a 32-bit process.
    /// </summary>
    public long PresentedFrames => Interlocked.Read(ref _presented);
    public bool FirstFramePresented => _firstFramePresented;
    public double UploadLatencyMs => Volatile.Read(ref _latency);
    public string? LayeredError => _layeredError;

    private volatile bool _firstFramePresented;
    private volatile string? _layeredError;

    /// <summary>
    /// Calls made before the next frame share one pending task. Continuations run asynchronously,
    /// so awaiting code does not run on the render thread inside TrySetResult.
    /// </summary>
    public Task<(int Width, int Height, byte[] Pixels)> Capture()
    {
        lock (_gate)
        {
            _capture ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
            return _capture.Task;
        }
    }

    public ScopeD3DHost(WaterfallControl owner) => _owner = owner;

    /// <summary>
    /// Converts the DIP size to physical pixels for the renderer, truncated and at least 1. For
    /// example, 400x300 DIPs at 1.25 gives 500x375. Rendering stops while the owner is hidden or
    /// its window is minimized.
    /// </summary>
    public void Update(ScopeRenderState state)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        lock (_gate)
        {
            _state = state;
            _width = (uint)Math.Max(1, ActualWidth * dpi.DpiScaleX);
            _height = (uint)Math.Max(1, ActualHeight * dpi.DpiScaleY);
            _renderable = _owner.IsVisible && Window.GetWindow(_owner) is not { WindowState: WindowState.Minimized };
        }
    }

    protected override HandleRef BuildWindowCore(HandleRef parent)
    {
        var handle = CreateWindowEx(0, "STATIC", "", WsChild | WsVisible | WsClipsiblings | SsNotify, 0, 0, 1, 1, parent.Handle, 0, 0, 0);
        if (handle == 0) throw new System.ComponentModel.Win32Exception();
        // _stop is cleared here so that a rebuilt window starts a fresh render loop.
        _stop = false;
        _thread = new Thread(() => Run(handle)) { IsBackground = true, Name = "FT710 scope GPU" };
        _thread.Start();
        return new(this, handle);
    }

    private void Run(nint handle)
    {
        try
        {
            // The renderer is created on the render thread at 1x1, resized before use, and
            // disposed when the loop ends.
            using var renderer = new ScopeD3DRenderer(handle, 1, 1);
            long previousFrame = 0;
            bool presented = false;
            while (!_stop)
            {
                ScopeRenderState state;
                uint width, height;
                bool renderable;
                // All four values are copied under one lock, so the size and the state always come
                // from the same Update call.
                lock (_gate) { state = _state; width = _width; height = _height; renderable = _renderable; }
                if (!renderable)
                {
                    Thread.Sleep(100);
                    continue;
                }
                // On the first renderable pass, the surface is sized and presented once as a
                // clear, before any spectrum data exists.
                if (!presented) { renderer.Resize(width, height); renderer.PresentClear(); presented = true; }
                // A span of zero or less means there is nothing to draw yet, so the loop polls
                // about every 16 ms.
                if (state.DisplaySpanHz <= 0)
                {
                    Thread.Sleep(16);
                    continue;
                }
                var now = Stopwatch.GetTimestamp();
                // At 30 fps a frame is skipped until the interval minus 2 ms (Frequency/500) has
                // passed. With a 33.3 ms interval, for example, frames render after about 31.3 ms,
                // and the slack absorbs the coarseness of Sleep(1). At other rates the loop does
                // no pacing itself. A previousFrame of 0 marks the first frame.
                if (PresentationFps is 30 && previousFrame != 0
                    && unchecked(now - previousFrame) < RenderFrameRateSetting.IntervalTicks(30) - Stopwatch.Frequency / 500)
                {
                    Thread.Sleep(1);
                    continue;
                }
                previousFrame = now;
                renderer.Resize(width, height);
                // The observer takes and clears the pending capture under the lock, so each task
                // is completed by exactly one frame.
                renderer.PixelObserver = (w, h, pixels) =>
                {
                    TaskCompletionSource<(int Width, int Height, byte[] Pixels)>? pending;
                    lock (_gate) { pending = _capture; _capture = null; }
                    pending?.TrySetResult((w, h, pixels));
                };
                // Skip the pixel readback on frames no one is capturing.
                lock (_gate) { if (_capture is null) renderer.PixelObserver = null; }
                renderer.Render(state, _owner.History);
                Interlocked.Increment(ref _presented);
                _firstFramePresented = true;
                Volatile.Write(ref _latency, renderer.UploadLatencyMs);
                _layeredError = renderer.LayeredError;
            }
        }
        catch (Exception ex)
        {
            lock (_gate) _capture?.TrySetException(ex);
            // A pending capture is faulted with the error. The owner hears of the failure on the
            // UI thread, but only when the failure did not happen while stopping.
            if (!_stop) Dispatcher.BeginInvoke(() => _owner.GpuFailed(ex));
        }
    }

    protected override void DestroyWindowCore(HandleRef window)
    {
        _stop = true;
        // Wait briefly for the render thread; a stuck thread is abandoned rather than
        // blocking the UI thread on close.
        var t = _thread; if (t is not null && !t.Join(TimeSpan.FromSeconds(1))) ScopeGpuLog.Write("GPU scope thread did not stop within 1 s; abandoned");
        // Any capture still pending is faulted, so callers awaiting it do not wait forever.
        lock (_gate) { _capture?.TrySetException(new ObjectDisposedException(nameof(ScopeD3DHost))); _capture = null; }
        DestroyWindow(window.Handle);
    }

    // Child-window interaction -----------------------------------------------------------
    private TaskCompletionSource<(int Width, int Height, byte[] Pixels)>? _capture;

    // parent-HWND messages carry physical pixels; the control's layout path is DIPs
    internal static (double X, double Y) ClientToDip(int px, int py, int clientWidth, int clientHeight,
        double dipWidth, double dipHeight, double dpiScaleX, double dpiScaleY) =>
        (clientWidth > 0 && dipWidth > 0 ? px * dipWidth / clientWidth : px / dpiScaleX,
         clientHeight > 0 && dipHeight > 0 ? py * dipHeight / clientHeight : py / dpiScaleY);

    /// <summary>
    /// The low and high words of lParam are cast to short to keep the sign, because positions can
    /// be negative while the mouse is captured outside the window. The position is computed for
    /// every message but used only by the mouse cases.
    /// </summary>
    protected override nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        GetClientRect(hwnd, out var rcPx);
        var (x, y) = ClientToDip((short)(lParam & 0xffff), (short)((lParam >> 16) & 0xffff),
            rcPx.Right - rcPx.Left, rcPx.Bottom - rcPx.Top, ActualWidth, ActualHeight,
            dpi.DpiScaleX, dpi.DpiScaleY);
        switch (message)
        {
            case WmEraseBkgnd:
                if (GetClientRect(hwnd, out var rectangle)) FillRect(wParam, ref rectangle, GetStockObject(4));
                // Returning 1 tells Windows the background has been erased.
                handled = true; return 1;
            // The whole window counts as client area for hit testing.
            case WmNcHitTest: handled = true; return HtClient;
            case WmSetCursor:
                // over the spectrum/waterfall divider the pointer shows the resize arrow
                SetCursor(_owner.OverSeam ? SizeNsCursor : ScopeCrosshairCursor.NativeHandle); handled = true; return 1;
            // Capture keeps move and button-up messages coming when the drag leaves the window.
            case WmLButtonDown: _owner.HoverLeave(); SetCapture(hwnd); _owner.PointerDown(x, y); handled = true; break;
            case WmMouseMove:
                // request a WM_MOUSELEAVE once per hover
                if (!_trackingMouseLeave)
                {
                    var tracking = new TRACKMOUSEEVENT
                    { Size = Marshal.SizeOf<TRACKMOUSEEVENT>(), Flags = TmeLeave, Window = hwnd };
                    // The result is stored, so a failed request is tried again on the next move.
                    _trackingMouseLeave = TrackMouseEvent(ref tracking);
                }
                // MK_LBUTTON: a drag is in progress; hover is cleared unless the seam is being dragged
                if ((wParam & 1) != 0)
                {
                    if (!_owner.SeamDragging) _owner.HoverLeave();
                    _owner.PointerMove(x, y);
                }
                else _owner.HoverMove(x, y);
                handled = true; break;
            // ReleaseCapture sends WM_CAPTURECHANGED, so PointerCancel and HoverLeave also run
            // right after PointerUp.
            case WmLButtonUp: _owner.PointerUp(x, y); ReleaseCapture(); handled = true; break;
            case WmMouseLeave: _trackingMouseLeave = false; _owner.HoverLeave(); handled = true; break;
            // handled is left false here, so default processing continues.
            case WmCaptureChanged: _owner.PointerCancel(); _owner.HoverLeave(); break;
            case WmMouseWheel:
                // forward the wheel to the control's existing handler
                _owner.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, (short)((wParam >> 16) & 0xffff)) { RoutedEvent = Mouse.PreviewMouseWheelEvent });
                handled = true; break;
        }
        // Cases that break out of the switch still reach base.WndProc, with handled already set.
        return base.WndProc(hwnd, message, wParam, lParam, ref handled);
    }

    private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipsiblings = 0x04000000, SsNotify = 0x0100;
    private const int WmEraseBkgnd = 0x0014, WmNcHitTest = 0x0084, WmSetCursor = 0x0020, WmLButtonDown = 0x0201, WmLButtonUp = 0x0202, WmMouseMove = 0x0200, WmMouseLeave = 0x02A3, WmCaptureChanged = 0x0215, WmMouseWheel = 0x020A;
    private const nint HtClient = 1;
    private const int TmeLeave = 0x02;
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct TRACKMOUSEEVENT { public int Size, Flags; public nint Window; public int HoverTime; }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(int extended, string className, string name, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);

    [DllImport("user32.dll", SetLastError = true)] private static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll")] private static extern nint SetCapture(nint window);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SetCursor(nint cursor);
    [DllImport("user32.dll")] private static extern nint LoadCursor(nint instance, nint name);
    [DllImport("user32.dll")] private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT tracking);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out RECT rect);
    [DllImport("user32.dll")] private static extern int FillRect(nint hdc, ref RECT rect, nint brush);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int index);
}
