/*
 * Mirrors the radio's transmit frequency, mode and PTT to an amplifier over its own serial port,
 * either as text CAT (Kenwood or the other text form) or as Icom CI-V frames. Observe stores each
 * usable state under _gate and pushes it at once only when something changed. A one-second timer
 * re-pushes the stored state, and the port's DataReceived handler answers the amplifier's polls
 * from that same state. Nothing is sent or answered until a first state has arrived, and port
 * errors on writing are swallowed so no caller sees them.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using FT710Remote.Radio;

namespace FT710Remote.Cat
{
    /// <summary>
    /// Offers the amplifier a radio on the amplifier's own terms: a second CAT speaker
    /// on its own serial port, answering in Kenwood text or Icom CI-V. Its failure never
    /// fails a command or a transmission.
    /// </summary>
    public sealed class AmplifierOutput : System.IDisposable
    {
        /// <summary>
        /// Test runs switch the path off in their own process: a test rig must not open
        /// the amplifier's port.
        /// </summary>
        public static volatile bool Disabled;

        private readonly SerialPort _port;
        private readonly AmplifierOutputSettings _settings;
        private readonly System.Threading.Timer _repeat;
        /// <summary>
        /// Serialises Observe, the repeat timer, poll answering and Dispose, so the stored state
        /// and the port writes never interleave.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Collects the characters of one text poll across DataReceived calls until its ';'
        /// arrives.
        /// </summary>
        private readonly StringBuilder _text = new();
        /// <summary>
        /// Collects CI-V bytes across reads until a 0xFD end byte completes a frame.
        /// </summary>
        private readonly List<byte> _civ = new();
        private long _hz;
        private string _mode = "USB";
        private bool _tx;
        /// <summary>
        /// False until Observe has accepted a state; until then the timer sends nothing and polls
        /// get no answer.
        /// </summary>
        private bool _known;
        private bool _disposed;

        public AmplifierOutput(AmplifierOutputSettings settings)
        {
            // Checked before any port object is created, so a test run never touches the hardware.
            if (Disabled)
                throw new System.InvalidOperationException("amplifier output is switched off (test run)");
            _settings = settings;
            _port = new SerialPort(settings.Port, settings.Baud, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false,
                WriteTimeout = 500,
                ReadTimeout = 500,
            };
            // Hooked before Open so no early poll is missed; SerialPort raises this on a
            // background thread, which is why ReadPolls takes the gate.
            _port.DataReceived += (_, _) => ReadPolls();
            _port.Open();
            // The first push comes one second after construction and then every second, and a tick
            // sends only once a state is known and Repeat is set.
            _repeat = new System.Threading.Timer(_ => RepeatTick(), null, 1000, 1000);
        }

        public string PortName => _port.PortName;

        /// <summary>
        /// Re-push the last state every second; a tick is skipped while the state is busy.
        /// </summary>
        private void RepeatTick()
        {
            // TryEnter instead of lock: if Observe or a poll reply holds the gate, this tick is
            // dropped rather than queued behind it.
            if (!Monitor.TryEnter(_gate))
                return;
            try
            {
                if (!_disposed && _known && _settings.Repeat)
                    Send();
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// The frequency the amplifier acts on: in split it follows the transmit VFO,
        /// which is the other one.
        /// </summary>
        public static long? TransmitHz(RadioState s)
        {
            // Without split the active VFO is used, e.g. active 'b' gives VfoB; with split the
            // other one is used, e.g. active 'a' gives VfoB.
            if (!s.Split)
                return s.ActiveVfo == 'b' ? s.VfoB : s.VfoA;
            return s.ActiveVfo == 'b' ? s.VfoA : s.VfoB;
        }

        public void Observe(RadioState s)
        {
            // A disconnected radio, no transmit frequency, or a zero or negative one leaves the
            // last stored state untouched.
            if (!s.Connected || TransmitHz(s) is not { } hz || hz <= 0)
                return;
            lock (_gate)
            {
                if (_disposed)
                    return;
                // A null mode keeps the previous mode, which starts as USB.
                var mode = s.Mode ?? _mode;
                // Only the first state or a change of frequency, mode or PTT sends at once; an
                // unchanged state waits for the repeat timer.
                var changed = !_known || hz != _hz || mode != _mode || s.Ptt != _tx;
                _hz = hz;
                _mode = mode;
                _tx = s.Ptt;
                _known = true;
                if (changed)
                    Send();
            }
        }

        private void Send()
        {
            // Icom gets an unsolicited frequency frame with 0x00 as destination and command; both
            // text protocols get the same string as an FA poll.
            if (_settings.Protocol == AmplifierProtocol.Icom)
                Write(CivFrame(0x00, 0x00, BcdFrequency(_hz)));
            else
                Write(Encoding.ASCII.GetBytes(FaReply()));
        }

        /// <summary>
        /// Kenwood pads the frequency to 11 digits, the other text form to 9: 14074000 Hz gives
        /// FA00014074000; or FA014074000;.
        /// </summary>
        private string FaReply()
            => _settings.Protocol == AmplifierProtocol.Kenwood
                ? "FA" + _hz.ToString("D11") + ";"
                : "FA" + _hz.ToString("D9") + ";";

        /// <summary>
        /// The answers to an amplifier's text polls. Unknown questions are dropped.
        /// </summary>
        private string TextReply(string command)
        {
            var kenwood = _settings.Protocol == AmplifierProtocol.Kenwood;
            // The command arrives trimmed, upper-cased and without its ';'. A null result means
            // nothing is written back, as with TX under Kenwood.
            return command switch
            {
                "FA" or "FB" => FaReply(),
                "ID" => kenwood ? "ID020;" : "ID0800;",
                "IF" => kenwood
                    ? "IF" + _hz.ToString("D11") + "     +000000000" + (_tx ? 1 : 0) + KenwoodMode(_mode) + "0000000;"
                    : "IF001" + _hz.ToString("D9") + "+000000" + CatCommands.ModeToCode.GetValueOrDefault(_mode, "2") + "00000;",
                "MD" or "MD0" => kenwood
                    ? "MD" + KenwoodMode(_mode) + ";"
                    : "MD0" + CatCommands.ModeToCode.GetValueOrDefault(_mode, "2") + ";",
                "TX" => kenwood ? null : "TX" + (_tx ? 1 : 0) + ";",
                "PS" => "PS1;",
                "AI" => "AI0;",
                _ => null,
            };
        }

        /// <summary>
        /// The computer's own MD names, read back as Kenwood's own numbers. A mode
        /// this Kenwood does not have is answered USB.
        /// </summary>
        private static char KenwoodMode(string mode) => mode switch
        {
            "LSB" => '1',
            "USB" => '2',
            "CW" => '3',
            "FM" or "FM-N" or "DATA-FM" => '4',
            "AM" or "AM-N" => '5',
            "RTTY-L" => '6',
            "CW-L" => '7',
            "DATA-L" => '1',
            "DATA" => '2',
            "RTTY-U" => '9',
            _ => '2',
        };

        private static byte IcomMode(string mode) => mode switch
        {
            "LSB" or "DATA-L" => 0x00,
            "USB" or "DATA" => 0x01,
            "AM-N" or "AM" => 0x02,
            "CW" => 0x03,
            "RTTY-L" => 0x04,
            "FM-N" or "FM" or "DATA-FM" => 0x05,
            "CW-L" => 0x07,
            "RTTY-U" => 0x08,
            _ => 0x01,
        };

        /// <summary>
        /// Icom frequency: five BCD bytes, lowest digits first.
        /// </summary>
        private static byte[] BcdFrequency(long hz)
        {
            // Example: 14074000 Hz yields the pairs 00, 40, 07, 14, 00, so the bytes 0x00 0x40
            // 0x07 0x14 0x00; digits beyond the tenth are dropped.
            var bytes = new byte[5];
            for (var i = 0; i < 5; i++)
            {
                var pair = (int)(hz % 100);
                hz /= 100;
                // The tens digit goes in the high nibble and the units digit in the low nibble.
                bytes[i] = (byte)((pair / 10 << 4) | (pair % 10));
            }
            return bytes;
        }

        private byte[] CivFrame(byte to, byte command, byte[] data)
        {
            // Two 0xFE preamble bytes, the destination, this output's own Icom address as source,
            // the command, the data, then the 0xFD end byte.
            var frame = new List<byte> { 0xFE, 0xFE, to, (byte)_settings.IcomAddress, command };
            frame.AddRange(data);
            frame.Add(0xFD);
            return frame.ToArray();
        }

        /// <summary>
        /// Answers the amplifier's polls from the latest known state.
        /// </summary>
        private void ReadPolls()
        {
            byte[] data;
            try
            {
                // The port is read before the gate is taken; a closed or failing port simply ends
                // this call with nothing answered.
                var n = _port.BytesToRead;
                if (n <= 0)
                    return;
                data = new byte[n];
                n = _port.Read(data, 0, n);
                // Read may return fewer bytes than BytesToRead reported, so the array is trimmed
                // to what actually arrived.
                System.Array.Resize(ref data, n);
            }
            catch (System.Exception e) when (e is System.InvalidOperationException or IOException or System.TimeoutException)
            {
                return;
            }
            lock (_gate)
            {
                // Bytes received before the first state or after Dispose are discarded without
                // being buffered.
                if (_disposed || !_known)
                    return;
                if (_settings.Protocol == AmplifierProtocol.Icom)
                    ReadCiv(data);
                else
                    ReadText(data);
            }
        }

        private void ReadText(byte[] data)
        {
            foreach (var b in data)
            {
                // Each byte is taken as one character: ';' ends a poll, characters below space
                // such as CR and LF are ignored, and a poll is cut off at 64 characters.
                var c = (char)b;
                if (c == ';')
                {
                    // e.g. "fa" followed by ';' becomes FA and is answered with the frequency.
                    var command = _text.ToString().Trim().ToUpperInvariant();
                    _text.Clear();
                    if (TextReply(command) is { } reply)
                        Write(Encoding.ASCII.GetBytes(reply));
                }
                else if (c >= ' ' && _text.Length < 64)
                    _text.Append(c);
            }
        }

        /// <summary>
        /// Answers only the reads: frequency (3) and mode (4).
        /// </summary>
        private void ReadCiv(byte[] data)
        {
            foreach (var b in data)
            {
                _civ.Add(b);
                if (b != 0xFD)
                {
                    // A run of more than 32 bytes without an end byte is discarded, so line noise
                    // cannot grow the buffer.
                    if (_civ.Count > 32)
                        _civ.Clear();
                    continue;
                }
                var from = _civ.IndexOf(0xFE);
                // Bytes before the first 0xFE and all preamble bytes are skipped, while the
                // trailing 0xFD is kept; with no 0xFE at all the frame is empty and ignored.
                var frame = from < 0 ? [] : _civ.Skip(from).SkipWhile(x => x == 0xFE).ToList();
                _civ.Clear();
                // At least destination, source, command and end byte are needed, and only frames
                // addressed to this output's Icom address are answered.
                if (frame.Count < 4 || frame[0] != (byte)_settings.IcomAddress)
                    continue;
                // The poll's source address, used as the destination of the reply.
                var to = frame[1];
                var command = frame[2];
                if (command == 0x03)
                    Write(CivFrame(to, 0x03, BcdFrequency(_hz)));
                else if (command == 0x04)
                    Write(CivFrame(to, 0x04, [IcomMode(_mode), 0x01]));
            }
        }

        /// <summary>
        /// Called only while _gate is held; timeouts and port errors are ignored, so a dead
        /// amplifier link never reaches the caller.
        /// </summary>
        private void Write(byte[] bytes)
        {
            try
            {
                _port.Write(bytes, 0, bytes.Length);
            }
            catch (System.Exception e) when (e is System.InvalidOperationException or IOException or System.TimeoutException)
            {
            }
        }

        public void Dispose()
        {
            // The flag is set under the gate, so a running send or reply finishes first and later
            // ones see it; the timer and port are released outside the lock.
            lock (_gate)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }
            _repeat.Dispose();
            // Errors while closing are ignored, so the port is still disposed.
            try { _port.Close(); } catch { }
            _port.Dispose();
        }
    }
}
