using System.Runtime.InteropServices;
using System.Windows.Input;

namespace FT710Remote.Scope;

/// <summary>The crosshair the scope shows under the pointer: as a WPF cursor, and as the Win32 handle the GPU child window sets.</summary>
public static class ScopeCrosshairCursor
{
    private const int IdcCross = 32515;
    private static nint _handle;

    public static Cursor Cursor => Cursors.Cross;

    /// <summary>The system crosshair's handle, loaded once.</summary>
    public static nint NativeHandle => _handle != 0 ? _handle : _handle = LoadCursor(0, IdcCross);

    [DllImport("user32.dll")] private static extern nint LoadCursor(nint instance, nint cursorName);
}
