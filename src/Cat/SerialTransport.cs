using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace FT710Remote.Cat
{
    /// <summary>
    /// One trace entry for a command handled in a rigctld session.
    /// </summary>
    public sealed record RigctlTrace(
        DateTimeOffset Timestamp,
        long MonotonicTimestamp,
        long Sequence,
        string ClientId,
        long CommandId,
        string Stage,
        string Command,
        string? Detail = null,
        int WaitingCommandCount = 0);

    /// <summary>
    /// Half-duplex Yaesu CAT transport: one command → one ';'-terminated reply.
    /// Owns a <see cref="SerialPort"/> at 38400 8N1 and enforces a >=20 ms gap between
    /// commands. DTR is deasserted once at open so PTT is untouched. Every operation
    /// serializes on <see cref="_lock"/>.
    /// </summary>
    public sealed class SerialTransport : ITransport, IInstrumentedCatTransport
    {
        /// <summary>
        /// Default CAT line rate; the timeout comments in ReadFrame assume 38400 8N1, about 0.26 ms
        /// per byte.
        /// </summary>
        public const int DefaultBaud = 38400;

        private readonly string _port;
        private readonly int _baud;
        /// <summary>
        /// Minimum gap in milliseconds between the end of one write and the start of the next; zero
        /// or negative disables the wait.
        /// </summary>
        private readonly int _interCmdDelayMs;
        private readonly bool _supportsCwKeying;
        private SerialPort? _sp;
        private readonly object _lock = new();
        /// <summary>
        /// Started at construction, so the first Command after Open does not wait; it is restarted
        /// only after a write succeeds.
        /// </summary>
        private readonly Stopwatch _sinceWrite = Stopwatch.StartNew();
        public CatTimingStamp? LastWriteStamp { get; private set; }
        public CatTimingStamp? LastReplyStamp { get; private set; }

        public SerialTransport(string port, int baud = DefaultBaud,
            int interCmdDelayMs = 20,
            bool supportsCwKeying = false)
        {
            // Normalized once here, so Open, errors and Port all report the same form of the name.
            _port = ComPortName.Normalize(port);
            _baud = baud;
            _interCmdDelayMs = interCmdDelayMs;
            _supportsCwKeying = supportsCwKeying;
        }

        public bool IsOpen => _sp is { IsOpen: true };
        public string Port => _port;
        public int BaudRate => _baud;
        public bool SupportsCwKeying => _supportsCwKeying;

        public void Open()
        {
            lock (_lock)
            {
                // Idempotent: a second Open on a live port keeps the existing handle and its line
                // states.
                if (IsOpen) return;
                _sp = new SerialPort(_port, _baud, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    ReadTimeout = 200,
                    WriteTimeout = 1000,
                    DtrEnable = false,   // deassert DTR at open → PTT line untouched
                    RtsEnable = false,
                };
                try
                {
                    // FileNotFoundException is mapped to IOException below; any other open failure
                    // propagates and leaves _sp set to an unopened port, so IsOpen stays false.
                    _sp.Open();
                }
                catch (System.IO.FileNotFoundException)
                {
                    // The dynamic list may be odd. The actual open is authority:
                    // Windows can see a port whose device interface is vanished,
                    // which opens with the same not-found error as an absent one.
                    _sp.Dispose();
                    _sp = null;
                    throw new System.IO.IOException(
                        PortNotPresentMessage(_port, SafePortNames()));
                }
                // Reasserted after Open because the initializer values are applied before the
                // handle exists; this keeps DTR and RTS low on the live line.
                _sp.DtrEnable = false;
                _sp.RtsEnable = false;
                // Bytes left over from before the open would otherwise be read as the first reply
                // frame.
                try { _sp.DiscardInBuffer(); } catch { }
            }
        }

        internal static string PortNotPresentMessage(
            string port, IEnumerable<string> present)
        {
            // Duplicates that differ only by case or spelling collapse to one entry; names without
            // a parsable number sort last.
            string[] names = present
                .Select(ComPortName.Normalize)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => ComPortName.TryGetNumber(n, out int num) ? num : int.MaxValue)
                .ToArray();
            string reported = names.Length == 0 ? "none" : string.Join(", ", names);
            return port + " is not present in Windows (serial ports Windows "
                + "reports: " + reported + "). Refresh the port list or "
                + "reinstall the Yaesu USB driver.";
        }

        private static string[] SafePortNames()
        {
            // The port list is only for the error text, so a failure here must not hide the
            // original open error.
            try { return SerialPort.GetPortNames(); }
            catch { return []; }
        }

        public void Close()
        {
            lock (_lock)
            {
                try
                {
                    // Release PTT-adjacent lines before the FTDI and USB child close.
                    if (_sp != null) _sp.DtrEnable = false;
                }
                catch { }
                // Dispose and the null reset run even when Close throws, so a later Open always
                // builds a fresh port.
                try { _sp?.Close(); } finally
                {
                    _sp?.Dispose();
                    _sp = null;
                }
            }
        }

        /// <summary>Key the standard FTDI COM path by holding its DTR line.</summary>
        public void SetCwKey(bool down)
        {
            lock (_lock)
            {
                // Checked under the lock so a concurrent Close cannot drop the port between the
                // check and the DTR write.
                if (!IsOpen) throw new InvalidOperationException("serial port not open");
                if (!_supportsCwKeying)
                    throw new NotSupportedException("CW keying requires the FT-710 Standard COM port");
                // DTR high holds the key down; Close and Open both force it low, so closing always
                // releases the key.
                _sp!.DtrEnable = down;
            }
        }

        public string? Command(string cmd, bool expectReply = true, int timeoutMs = 600)
        {
            // A missing terminator is added, so "FA" and "FA;" send the same bytes.
            if (!cmd.EndsWith(';')) cmd += ";";
            lock (_lock)
            {
                // Both stamps are cleared first, so a throw or timeout never leaves stamps from an
                // earlier command.
                LastWriteStamp = null;
                LastReplyStamp = null;
                if (!IsOpen) throw new InvalidOperationException("serial port not open");

                // >=20 ms between commands: wait out the remainder of the gap.
                int wait = _interCmdDelayMs - (int)_sinceWrite.ElapsedMilliseconds;
                // Example: with a 20 ms gap and 12 ms since the last write, this sleeps 8 ms while
                // holding the lock, so other callers queue behind it.
                if (wait > 0) Thread.Sleep(wait);

                // Cleared just before writing, so a late reply to a timed-out command is not taken
                // as this command's reply.
                try { _sp!.DiscardInBuffer(); } catch { }   // drop any stale bytes
                _sp!.Write(cmd);
                LastWriteStamp = CatTimingStamp.Capture();
                _sinceWrite.Restart();

                // Fire-and-forget commands still restart the gap timer, so the next command waits
                // as usual.
                if (!expectReply) return null;
                return ReadFrame(timeoutMs);
            }
        }

        /// <summary>Read bytes until ';' (frame terminator) or timeout. At 38400/8N1 a
        /// byte takes ~0.26 ms, so a frame arrives well within the timeout.</summary>
        private string? ReadFrame(int timeoutMs)
        {
            var sb = new StringBuilder();
            var sw = Stopwatch.StartNew();
            // The deadline is checked only between reads, so a return can come up to one
            // ReadTimeout (200 ms) past timeoutMs.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    int b = _sp!.ReadByte();
                    // A negative value ends nothing here; only ';' or the deadline stop the loop.
                    if (b < 0) continue;   // read timed out for this byte slice; keep waiting
                    var ch = (char)b;
                    sb.Append(ch);
                    if (ch == ';') { LastReplyStamp = CatTimingStamp.Capture(); return sb.ToString(); }
                }
                catch (TimeoutException) { /* keep polling until overall deadline */ }
            }
            // Null means no terminator arrived in time; any partial bytes are discarded, and the
            // next Command clears the input buffer.
            return null;
        }

        public void Dispose() => Close();
    }
}
