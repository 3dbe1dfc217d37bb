using System.Diagnostics;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Notes the program's memory in the session log once a minute when it has grown by another
/// 256 MB since the last note (and once at the start), so a report after a slow leak shows how
/// memory climbed without filling the log when nothing changes.
/// </summary>
public static class MemoryWatch
{
    private const long StepBytes = 256L << 20;
    private static Timer? _timer;
    private static long _noted;

    public static void Start() => _timer ??= new Timer(_ => Check(), null, TimeSpan.Zero, TimeSpan.FromMinutes(1));

    private static void Check()
    {
        using var process = Process.GetCurrentProcess();
        long bytes = process.PrivateMemorySize64;
        if (_noted != 0 && bytes - _noted < StepBytes)
        {
            return;
        }
        _noted = bytes;
        SessionRecorder.Log($"memory: private {bytes >> 20} MB, managed {GC.GetTotalMemory(false) >> 20} MB, handles {process.HandleCount}, threads {process.Threads.Count}");
    }
}
