using System.Diagnostics;
using System.Windows;

namespace FT710Remote.Infrastructure;

internal static class UpdateInstaller
{
    /// <summary>
    /// Starts the installer, then shuts this build down so its files can be replaced.
    /// <paramref name="prepareForExit"/> runs first, so the caller can release what it holds.
    /// </summary>
    public static void Launch(string installerPath, Action? prepareForExit)
    {
        // A failing cleanup must not stop the installer from starting.
        try { prepareForExit?.Invoke(); } catch { }
        // If this throws, the exception propagates and the app keeps running.
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        Application.Current?.Shutdown();

        // Force the exit if shutdown hasn't finished within a few seconds.
        Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ => Environment.Exit(0));
    }
}
