/*
 * Streams the radio's spectrum-scope frames from an FT4222 USB bridge acting as SPI master, and
 * also offers static diagnostics that query the FTDI driver and Windows PnP without opening the
 * device. Start opens the first device whose description starts with "FT4222 A", resets and purges
 * it, sets timeouts, configures SPI, and then launches a background thread running ReadLoop.
 * ReadLoop reads whole frames, checks the trailer, decodes each good frame and raises FrameReady.
 * After repeated short reads or missing trailers it calls RecoverSpi, which reopens the handle.
 * The _handle and _run fields are shared between the caller's thread and the reader thread, and
 * Stop clears _run, waits for the thread, then closes the handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace FT710Remote.Scope;

// FT4222 SPI-master reader for the radio's scope-frame stream.
// Frames are 4096 bytes and end with the fixed trailer FF 01 EE 01.
public sealed class Ft4222ScopeReader : IScopeReader, IDisposable
{
    /// <summary>
    /// OpenElsewhere comes from bit 0 of the D2XX flags word.
    /// </summary>
    public readonly record struct FtdiDevice(string Description, bool OpenElsewhere);

    public readonly record struct PnpDevice(string Name, uint ErrorCode, string Service);

    public sealed record ProbeResult(bool DriverLoaded, bool LibraryLoaded, IReadOnlyList<FtdiDevice> Devices)
    {
        public IReadOnlyList<PnpDevice> PnpDevices { get; init; } = Array.Empty<PnpDevice>();

        /// <summary>
        /// Casting to the nullable type makes FirstOrDefault return null, not a default struct,
        /// when no device matches. This uses Contains, whereas TryOpenFt4222 requires the
        /// description to start with the text.
        /// </summary>
        public FtdiDevice? Ft4222 => Devices.Cast<FtdiDevice?>()
            .FirstOrDefault(d => d.Value.Description.Contains("FT4222 A", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The with-expression attaches the PnP list even when the D2XX probe reports the driver as not
    /// loaded.
    /// </summary>
    public static ProbeResult Probe() => ProbeD2xx() with { PnpDevices = ProbePnp() };

    // Windows' view of the radio's FTDI interfaces (0403:601C), including driver errors.
    private static List<PnpDevice> ProbePnp()
    {
        var list = new List<PnpDevice>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, ConfigManagerErrorCode, Service FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\VID_0403&PID_601C&MI_%'");
            foreach (System.Management.ManagementBaseObject d in searcher.Get())
            {
                string name = d["Name"] as string ?? "(unnamed)";
                // A missing or non-uint error code is reported as 0.
                uint error = d["ConfigManagerErrorCode"] is uint code ? code : 0u;
                list.Add(new PnpDevice(name, error, d["Service"] as string ?? ""));
            }
        }
        catch { }
        return list;
    }

    private static ProbeResult ProbeD2xx()
    {
        // Only reports whether LibFT4222 can be found; the D2XX calls below go through ftd2xx.dll,
        // so DriverLoaded and LibraryLoaded are judged separately.
        bool libraryLoaded = NativeLibrary.TryLoad("LibFT4222-64.dll", typeof(Ft4222ScopeReader).Assembly, null, out _);
        var devices = new List<FtdiDevice>();
        try
        {
            if (FT_CreateDeviceInfoList(out uint count) != 0)
                return new ProbeResult(false, libraryLoaded, devices);

            for (uint i = 0; i < count; i++)
            {
                byte[] serial = new byte[64], desc = new byte[128];
                // Entries whose detail query fails are left out, not listed as unnamed.
                if (FT_GetDeviceInfoDetail(i, out uint flags, out _, out _, out _, serial, desc, out _) != 0) continue;
                string d = System.Text.Encoding.ASCII.GetString(desc).TrimEnd('\0');
                // Flag bit 0: the device is already opened.
                devices.Add(new FtdiDevice(d.Length > 0 ? d : "(unnamed device)", (flags & 1) != 0));
            }
            return new ProbeResult(true, libraryLoaded, devices);
        }
        catch
        {
            // Any exception, such as ftd2xx.dll failing to load, reports the driver as not loaded
            // along with the devices listed so far.
            return new ProbeResult(false, libraryLoaded, devices);
        }
    }

    /// <summary>
    /// Returns a user-facing message, stopping at the first description containing "FT4222 A"; it
    /// never opens a device.
    /// </summary>
    public static string DetectionStatus()
    {
        try
        {
            if (FT_CreateDeviceInfoList(out uint count) != 0)
                return "FT4222 driver not detected";

            var seen = new List<string>();
            for (uint i = 0; i < count; i++)
            {
                byte[] serial = new byte[64], desc = new byte[128];
                if (FT_GetDeviceInfoDetail(i, out _, out _, out _, out _, serial, desc, out _) != 0) continue;
                string d = System.Text.Encoding.ASCII.GetString(desc).TrimEnd('\0');
                if (d.Contains("FT4222 A", StringComparison.OrdinalIgnoreCase))
                    return "FT4222 spectrum interface detected";
                if (d.Length > 0) seen.Add(d);
            }
            // An empty list means the driver enumerated nothing usable, so the message suggests
            // replugging; otherwise it names what was seen.
            return seen.Count == 0
                ? "FT4222 spectrum interface not detected - the FTDI driver is installed but sees no devices. Unplug the radio's USB cable and plug it back in, or restart the PC."
                : "FT4222 spectrum interface not detected - the FTDI driver sees: " + string.Join(", ", seen) + ".";
        }
        catch (DllNotFoundException)
        {
            return "FT4222 application library is missing";
        }
        catch (BadImageFormatException)
        {
            return "FT4222 application library has the wrong architecture";
        }
        catch
        {
            return "FT4222 driver not detected";
        }
    }

    public event Action<ScopeFrameData>? FrameReady;

    /// <summary>
    /// Written by both the caller's thread and the reader thread.
    /// </summary>
    public string Status { get; private set; } = "idle";
    public bool IsStreaming { get; private set; }
    public long FrameCount { get; private set; }

    private Thread? _thread;
    /// <summary>
    /// Volatile so the reader thread sees Stop clearing it without caching.
    /// </summary>
    private volatile bool _run;
    private IntPtr _handle = IntPtr.Zero;
    /// <summary>
    /// Reset on every good frame. _portCycleAttempted is never reset, so a given instance cycles
    /// the USB port at most once.
    /// </summary>
    private int _recoveryAttempts;
    private bool _portCycleAttempted;
    /// <summary>
    /// Also passed as the ushort byte count to SingleRead, so it must stay at or below 65535.
    /// </summary>
    private const int FrameBytes = 4096;

    // D2XX constants.
    private const uint FT_OPEN_BY_DESCRIPTION = 2;
    private const uint FT_PURGE_RX = 1, FT_PURGE_TX = 2;

    [DllImport("ftd2xx.dll")] private static extern uint FT_CreateDeviceInfoList(out uint numDevs);
    [DllImport("ftd2xx.dll")] private static extern uint FT_GetDeviceInfoDetail(uint index, out uint flags, out uint type, out uint id, out uint locId, byte[] serial, byte[] description, out IntPtr ftHandle);
    [DllImport("ftd2xx.dll", CharSet = CharSet.Ansi)] private static extern uint FT_OpenEx(string arg1, uint flags, out IntPtr ftHandle);
    [DllImport("ftd2xx.dll")] private static extern uint FT_ResetDevice(IntPtr ftHandle);
    [DllImport("ftd2xx.dll")] private static extern uint FT_Purge(IntPtr ftHandle, uint mask);
    [DllImport("ftd2xx.dll")] private static extern uint FT_CyclePort(IntPtr ftHandle);
    [DllImport("ftd2xx.dll")] private static extern uint FT_SetTimeouts(IntPtr ftHandle, uint readTimeout, uint writeTimeout);
    [DllImport("ftd2xx.dll")] private static extern uint FT_Close(IntPtr ftHandle);

    // LibFT4222 declarations (SPI master).
    private enum FT4222_SPIMode { NONE = 0, SINGLE = 1, DUAL = 2, QUAD = 4 }
    /// <summary>
    /// Members count up from 0, so DIV_64 is passed as 6.
    /// </summary>
    private enum FT4222_SPIClock { NONE, DIV_2, DIV_4, DIV_8, DIV_16, DIV_32, DIV_64, DIV_128, DIV_256, DIV_512 }
    private enum FT4222_SPICPOL { IDLE_LOW, IDLE_HIGH }
    private enum FT4222_SPICPHA { LEADING, TRAILING }
    private enum FT4222_ClockRate { SYS_CLK_60 = 0, SYS_CLK_24, SYS_CLK_48, SYS_CLK_80 }
    [DllImport("LibFT4222-64.dll")] private static extern uint FT4222_SetClock(IntPtr h, FT4222_ClockRate clk);
    [DllImport("LibFT4222-64.dll")] private static extern uint FT4222_SPIMaster_Init(IntPtr h, FT4222_SPIMode ioLine, FT4222_SPIClock clock, FT4222_SPICPOL cpol, FT4222_SPICPHA cpha, byte ssoMap);
    [DllImport("LibFT4222-64.dll")] private static extern uint FT4222_SPIMaster_SingleRead(IntPtr h, byte[] buffer, ushort bytesToRead, out ushort sizeTransferred, [MarshalAs(UnmanagedType.I1)] bool isEndTransaction);
    [DllImport("LibFT4222-64.dll")] private static extern uint FT4222_UnInitialize(IntPtr h);

    /// <summary>
    /// Compared against the last four bytes of the frame, offsets 4092 to 4095.
    /// </summary>
    private static readonly byte[] SyncTail = { 0xFF, 0x01, 0xEE, 0x01 };

    // Diagnostic log in the temp directory, so scope issues can be traced.
    private static void Log(string m)
    {
        try
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ft710_scope_reader.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {m}\n");
        }
        catch { /* diagnostic only */ }
    }

    public bool Start()
    {
        try
        {
            Log("Start() called");
            // On success _handle holds the open handle that every later call uses.
            if (!TryOpenFt4222("FT4222 A", out _handle)) { Log("FT4222 device not found"); Status = "FT4222 device not found (is the radio on & scope enabled?)"; return false; }
            Log("FT4222 device opened OK");

            // D2XX side: reset + flush (the SPI read depends on a clean FIFO).
            uint rr = FT_ResetDevice(_handle);
            uint pr = FT_Purge(_handle, FT_PURGE_RX | FT_PURGE_TX);
            Log($"FTDI reset={rr} purge={pr}");

            // A finite D2XX timeout shortens shutdown if SPI recovery has unexpectedly stalled.
            uint to = FT_SetTimeouts(_handle, 750, 750);
            if (to != 0)
                Log($"FT_SetTimeouts failed ({to}); continuing with driver defaults");

            // FT4222 side: 24 MHz system clock, SPI master, divide by 64.
            uint sc = FT4222_SetClock(_handle, FT4222_ClockRate.SYS_CLK_24);
            // Close releases the handle so a failed start leaves nothing open.
            if (sc != 0) { Status = $"SetClock failed ({sc})"; Close(); return false; }

            // CPOL idle high, CPHA leading, chip-select map 1. At a 24 MHz clock divided by 64 the
            // SPI clock is 375 kHz, so one 4096-byte frame (32768 bits) takes about 87 ms.
            uint s = FT4222_SPIMaster_Init(_handle, FT4222_SPIMode.SINGLE, FT4222_SPIClock.DIV_64, FT4222_SPICPOL.IDLE_HIGH, FT4222_SPICPHA.LEADING, 1 /*/CS0*/);
            if (s != 0) { Status = $"SPIMaster_Init failed ({s})"; Close(); return false; }

            // Must be set before the thread starts, or ReadLoop's while condition would exit at
            // once.
            _run = true;
            _thread = new Thread(ReadLoop) { IsBackground = true, Name = "ft4222-scope" };
            _thread.Start();
            Status = "streaming"; IsStreaming = true;
            Log("streaming started");
            return true;
        }
        catch (DllNotFoundException dex)
        {
            Close();
            Status = "LibFT4222 not found (LibFT4222-64.dll missing)";
            Log("DllNotFound: " + dex.Message);
            return false;
        }
        catch (Exception ex) { Close(); Status = "error: " + ex.Message; Log("Start error: " + ex); return false; }
    }

    public void Stop()
    {
        _run = false;
        var readThread = _thread;
        // Waits up to 2000 ms for ReadLoop to notice _run is false.
        if (readThread != null && readThread.IsAlive && !_thread!.Join(2000))
        {
            // SPI read is synchronous in this driver, so closing the FTDI handle is the
            // fallback that releases a stalled USB transfer for clean disconnect.
            Log("read worker did not stop after timeout; closing handle to release it");
            Close();
            _thread.Join(500);
        }
        _thread = null;
        // Safe to call again after the timeout branch, because Close does nothing once _handle is
        // zero.
        Close();
        IsStreaming = false;
        if (Status == "streaming") Status = "stopped";
    }

    /// <summary>
    /// The FT4222 layer is uninitialized before the D2XX handle is closed; zeroing _handle prevents
    /// a double close.
    /// </summary>
    private void Close()
    {
        if (_handle != IntPtr.Zero)
        {
            try { FT4222_UnInitialize(_handle); } catch { }
            try { FT_Close(_handle); } catch { }
            _handle = IntPtr.Zero;
        }
    }

    private void ReadLoop()
    {
        var buf = new byte[FrameBytes];
        int fails = 0;
        while (_run)
        {
            try
            {
                // SPI Master Single Read: pull one frame out of the FIFO.
                uint status = FT4222_SPIMaster_SingleRead(_handle, buf, FrameBytes, out ushort got, true);
                if (status != 0 || got < FrameBytes)
                {
                    // A read failing because Stop closed the handle is not counted as a stall.
                    if (!_run) break;
                    fails++;
                    Status = $"waiting for scope data ({status}, {got}/{FrameBytes})";
                    // Recovery runs on every eighth consecutive failure (8, 16, 24…), with a 5 ms
                    // pause between reads.
                    if (fails % 8 == 0) { Log($"read stalled status={status} bytes={got}"); RecoverSpi(); }
                    Thread.Sleep(5);
                    continue;
                }
                if (!(buf[4092] == SyncTail[0] && buf[4093] == SyncTail[1] && buf[4094] == SyncTail[2] && buf[4095] == SyncTail[3]))
                {
                    // Trailer missing: drop the frame, and recover after too many misses in a row.
                    if (++fails > 60) { Status = "no sync (unexpected frame format)"; RecoverSpi(); fails = 0; }
                    continue;
                }
                // A good frame clears both counters, so the port-cycle step needs three recoveries
                // with no good frame between them.
                fails = 0; _recoveryAttempts = 0;
                // Logs frames 0, 100, 200 and so on, because the check runs before the increment.
                if (FrameCount % 100 == 0) Log($"frame #{FrameCount}");
                FrameCount++;
                // Handlers run on the reader thread. Decode or handler exceptions are logged and
                // do not stop streaming.
                try { FrameReady?.Invoke(ScopeFrameDecoder.Decode(buf)); }
                catch (Exception hex) { Log("FrameReady handler error: " + hex); }
            }
            catch (Exception ex)
            {
                Log("ReadLoop EXCEPTION: " + ex);
                Status = "read exception: " + ex.Message;
                // Any other exception ends the loop. The handle stays open until Stop or Dispose.
                break;
            }
        }
        IsStreaming = false;
    }

    private void RecoverSpi()
    {
        // This does nothing once Stop() has begun. It runs only on the
        // reader thread.
        if (!_run) return;
        try
        {
            _recoveryAttempts++;
            bool opened = false;
            // Attempts 1 and 2 close and wait 150 ms. Attempt 3 cycles the port and waits 1800 ms
            // for re-enumeration. Later attempts go back to the plain close because the flag stays
            // set.
            if (_recoveryAttempts >= 3 && !_portCycleAttempted)
            {
                // From the third recovery attempt on, cycle the USB port once instead of a plain reopen.
                _portCycleAttempted = true;
                try { FT4222_UnInitialize(_handle); } catch { }
                uint cycle = FT_CyclePort(_handle);
                try { FT_Close(_handle); } catch { }
                _handle = IntPtr.Zero;
                Log($"FTDI cycle={cycle}; waiting for re-enumeration");
                Thread.Sleep(1800);
            }
            else
            {
                Close();
                Thread.Sleep(150);
            }
            // Up to 12 tries 250 ms apart, about 3 s, ending early if Stop clears _run.
            for (int tries = 0; _run && tries < 12; tries++)
            {
                if (TryOpenFt4222("FT4222 A", out _handle)) { opened = true; break; }
                Thread.Sleep(250);
            }
            // On failure _handle stays zero, so the following reads fail, and eight more failures
            // trigger another attempt.
            if (!_run || !opened) { Status = "FT4222 recovery reopen failed"; Log(Status); return; }

            uint rr = FT_ResetDevice(_handle), pr = FT_Purge(_handle, FT_PURGE_RX | FT_PURGE_TX);
            uint to = FT_SetTimeouts(_handle, 750, 750);
            uint sc = FT4222_SetClock(_handle, FT4222_ClockRate.SYS_CLK_24);
            uint s = FT4222_SPIMaster_Init(_handle, FT4222_SPIMode.SINGLE, FT4222_SPIClock.DIV_64, FT4222_SPICPOL.IDLE_HIGH, FT4222_SPICPHA.LEADING, 1);
            Log($"SPI recovery reopen reset={rr} purge={pr} timeout={to} clock={sc} init={s}");
            // Only the clock and SPI-init results decide the status; reset, purge and timeout
            // results are just logged.
            if (sc == 0 && s == 0) Status = "streaming (recovering)";
        }
        catch (Exception ex) { Log("SPI recovery error: " + ex.Message); }
    }

    // Enumerate the FTDI devices and open the first whose description starts with
    // wantDesc (case-insensitive).
    private static bool TryOpenFt4222(string wantDesc, out IntPtr handle)
    {
        handle = IntPtr.Zero;
        // A failed enumeration or an empty device list returns false with a zero handle.
        if (FT_CreateDeviceInfoList(out uint n) != 0 || n == 0) return false;
        for (uint i = 0; i < n; i++)
        {
            byte[] serial = new byte[16], desc = new byte[64];
            if (FT_GetDeviceInfoDetail(i, out _, out _, out _, out _, serial, desc, out _) != 0) continue;
            string d = Cstr(desc);
            if (!d.StartsWith(wantDesc, StringComparison.OrdinalIgnoreCase)) continue;
            // Opens by the full description read from the device, not by the shorter wantDesc
            // prefix.
            if (FT_OpenEx(d, FT_OPEN_BY_DESCRIPTION, out handle) == 0 && handle != IntPtr.Zero) return true;
        }
        return false;
    }

    private static string Cstr(byte[] b)
    {
        // Stops at the first NUL, or uses the whole buffer if there is none. For example, "FT4222
        // A" followed by zeros gives "FT4222 A".
        int len = Array.IndexOf(b, (byte)0);
        return System.Text.Encoding.ASCII.GetString(b, 0, len < 0 ? b.Length : len);
    }

    /// <summary>
    /// Disposing is the same as stopping: the thread is joined and the handle closed.
    /// </summary>
    public void Dispose() => Stop();
}
