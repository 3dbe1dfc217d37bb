using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace FT710Remote.Infrastructure;

/// <summary>
/// A text time-log of the startup sequence, for when the window never appears and the crash log
/// has no exception to report (a WebView2 child process hung, a process double-launching...).
///
/// In-process, not ETW, so it sees managed steps as well as process creation, and a hung UI
/// thread must not silence it: the log lives in a plain file, and the watchdog's evidence is a
/// full managed stack dump of every thread.
/// </summary>
public static class StartupTrace
{
    private static readonly object Gate = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static string? _path;
    private static string _lastStep = "(none)";

    public static string LogPath
    {
        get => _path ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FT710Remote", "startup.log");
        internal set => _path = value;
    }

    public static void Begin()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // WriteAllText replaces the previous run's log, so each file holds exactly one
            // startup.
            File.WriteAllText(
                LogPath,
                $"710 Console {typeof(StartupTrace).Assembly.GetName().Version} startup {DateTime.Now:O}\r\n" +
                $"OS {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")}), " +
                $"CLR {Environment.Version}\r\n");
        }
        catch
        {
        }
    }

    public static void Mark(string step)
    {
        _lastStep = step;
        long memory;
        using (var process = Process.GetCurrentProcess())
        {
            // Shifting right by 20 turns bytes into whole MiB, rounded down: 157,286,400 bytes
            // becomes 150.
            memory = process.PrivateMemorySize64 >> 20;
        }
        Write($"{Clock.ElapsedMilliseconds,7} ms  {memory,5} MB  {step}");
    }

    /// <summary>
    /// Watches the dispatcher from a thread that is not part of it. A responsive UI thread
    /// pongs every pass; once it has been silent for <paramref name="hangAfter"/>, the last step
    /// and every thread's stack are written to the log, once, and the watch ends.
    /// </summary>
    public static void StartWatchdog(Dispatcher dispatcher, TimeSpan hangAfter, TimeSpan watchFor)
    {
        var thread = new Thread(() =>
        {
            var end = Clock.Elapsed + watchFor;
            while (Clock.Elapsed < end && !_dumped)
            {
                // Highest priority: the pong waits only for whatever the UI thread is doing now.
                try
                {
                    dispatcher.BeginInvoke(
                        DispatcherPriority.Send,
                        (Func<long>?)(() => Interlocked.Exchange(ref _lastPongTicks, Clock.ElapsedTicks)));
                }
                catch
                {
                    break; // The dispatcher is gone: the application has exited.
                }
                // The UI thread gets this pause to answer the ping. Any silence measured therefore
                // includes up to 500 ms of this wait.
                Thread.Sleep(500);

                // These are Stopwatch ticks, so they are divided by Stopwatch.Frequency and not by
                // TimeSpan.TicksPerSecond.
                var silence = TimeSpan.FromSeconds(
                    (Clock.ElapsedTicks - Interlocked.Read(ref _lastPongTicks)) / (double)Stopwatch.Frequency);
                if (silence >= hangAfter)
                {
                    _dumped = true; // The first hang's state is what is actionable; do not flood the file.
                    Write($"{Clock.ElapsedMilliseconds,7} ms  UI THREAD NOT RESPONDING for {silence.TotalSeconds:0.0} s; last step: {_lastStep}");
                    Write(DumpStacks());
                }
            }
        })
        {
            // As a background thread, the watchdog never keeps the process alive after the window
            // closes.
            IsBackground = true,
            Name = "StartupWatchdog",
        };
        // The pong is seeded before the thread starts. Otherwise the first check would measure
        // silence from the Stopwatch's start and could report a hang that never happened.
        Interlocked.Exchange(ref _lastPongTicks, Clock.ElapsedTicks);
        thread.Start();
    }

    private static long _lastPongTicks;
    private static bool _dumped;

    /// <summary>
    /// Every thread's current managed stack, from a snapshot attached to this very process, so
    /// no debugger and no PATH tool is needed to read a hang's cause afterwards.
    /// </summary>
    private static string DumpStacks()
    {
        var builder = new StringBuilder("---- managed thread stacks ----\r\n");
        try
        {
            using var target = Microsoft.Diagnostics.Runtime.DataTarget.CreateSnapshotAndAttach(Environment.ProcessId);
            // The first loaded runtime is the one inspected; if none can be read, the catch below
            // records why.
            using var runtime = target.ClrVersions[0].CreateRuntime();
            foreach (var thread in runtime.Threads)
            {
                if (!thread.IsAlive)
                {
                    continue;
                }
                builder.Append($"Thread managed={thread.ManagedThreadId} os=0x{thread.OSThreadId:x}\r\n");
                var frames = 0;
                foreach (var frame in thread.EnumerateStackTrace(false))
                {
                    builder.Append("    ").Append(frame).Append("\r\n");
                    // At most 80 frames per thread, so one deep recursion cannot swamp the log.
                    if (++frames == 80)
                    {
                        builder.Append("    ...\r\n");
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            builder.Append($"stack capture failed: {ex}\r\n");
        }
        return builder.ToString();
    }

    private static void Write(string line)
    {
        // Marks from the UI thread and the watchdog's dump both append here; the lock keeps their
        // lines whole.
        lock (Gate)
        {
            try
            {
                File.AppendAllText(LogPath, line + "\r\n");
            }
            catch
            {
            }
        }
    }
}
