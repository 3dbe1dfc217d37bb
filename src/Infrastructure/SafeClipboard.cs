using System.Runtime.InteropServices;
using System.Windows;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Puts text on the clipboard without throwing when another program holds it open.
/// </summary>
public static class SafeClipboard
{
    /// <summary>True when the text is on the clipboard; false when the clipboard was busy.</summary>
    public static bool TrySetText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }
}
