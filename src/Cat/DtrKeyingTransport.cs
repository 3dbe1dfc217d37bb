using System.IO.Ports;

namespace FT710Remote.Cat;

/// <summary>
/// The radio's Standard COM port used for computer CW keying: DTR keys CW, RTS is PTT. It carries
/// no CAT commands.
/// </summary>
public sealed class DtrKeyingTransport : ITransport, ICwPttTransport
{
    private readonly string _port;
    private readonly Func<string, ICommLine> _openLine;
    private readonly object _lock = new();
    private ICommLine? _line;

    public DtrKeyingTransport(string port) : this(port, name => new SerialLine(name)) { }

    internal DtrKeyingTransport(string port, Func<string, ICommLine> openLine)
    {
        _port = ComPortName.Normalize(port);
        _openLine = openLine;
    }

    public bool IsOpen => _line != null;
    public bool SupportsCwKeying => true;

    public void Open()
    {
        lock (_lock)
        {
            if (_line != null) return;
            var line = _openLine(_port);
            // Both lines start released, so opening the port neither keys nor transmits.
            line.SetDtr(false);
            line.SetRts(false);
            _line = line;
        }
    }

    public void SetCwKey(bool down)
    {
        lock (_lock) (_line ?? throw new InvalidOperationException("The keying port is not open.")).SetDtr(down);
    }

    public void SetCwPtt(bool on)
    {
        lock (_lock) (_line ?? throw new InvalidOperationException("The keying port is not open.")).SetRts(on);
    }

    public string Command(string cmd, bool expectReply = true, int timeoutMs = 600) =>
        throw new InvalidOperationException("The CW keying port carries no CAT commands.");

    public void Close()
    {
        lock (_lock)
        {
            if (_line == null) return;
            try
            {
                _line.SetDtr(false);
                _line.SetRts(false);
            }
            finally
            {
                _line.Dispose();
                _line = null;
            }
        }
    }

    public void Dispose() => Close();

    private sealed class SerialLine : ICommLine
    {
        private readonly SerialPort _port;

        public SerialLine(string name)
        {
            _port = new SerialPort(name) { DtrEnable = false, RtsEnable = false, Handshake = Handshake.None };
            _port.Open();
        }

        public void SetDtr(bool on) => _port.DtrEnable = on;
        public void SetRts(bool on) => _port.RtsEnable = on;
        public void Dispose() => _port.Dispose();
    }
}
