using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Installs the USB drivers that ship beside the program (Drivers\*.inf: the radio's COM port
/// driver and the FTDI driver of its scope) with Windows' pnputil, which asks for administrator rights.
/// pnputil's own output goes to LogPath.
/// </summary>
public static class DriverInstaller
{
    private const int ErrorCancelled = 1223, RebootRequired = 3010;

    private static readonly string DriverFolder = Path.Combine(AppContext.BaseDirectory, "Drivers");

    public static string LogPath { get; } = Path.Combine(Path.GetTempPath(), "710Console-driver-install.log");

    public static DriverInstallOutcome Run()
    {
        if (!Directory.Exists(DriverFolder) || Directory.GetFiles(DriverFolder, "*.inf", SearchOption.AllDirectories).Length == 0)
        {
            return DriverInstallOutcome.Missing;
        }
        try
        {
            using var process = Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c pnputil /add-driver \"{Path.Combine(DriverFolder, "*.inf")}\" /subdirs /install > \"{LogPath}\" 2>&1")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            })!;
            process.WaitForExit();
            return process.ExitCode is 0 or RebootRequired ? DriverInstallOutcome.Installed : DriverInstallOutcome.Failed;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return DriverInstallOutcome.Declined;
        }
        catch (Exception ex)
        {
            try { File.WriteAllText(LogPath, ex.ToString()); } catch (IOException) { }
            return DriverInstallOutcome.Failed;
        }
    }
}
