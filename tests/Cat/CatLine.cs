using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FT710Remote.Tests.Cat;

/// <summary>The other program's end of a CAT link: a TCP client or a serial port.</summary>
internal sealed class CatLine : IDisposable
{
    private readonly Stream _stream;
    private readonly IDisposable _owner;

    private CatLine(Stream stream, IDisposable owner) { _stream = stream; _owner = owner; }

    public static CatLine Tcp(int port)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        client.ReceiveTimeout = 3000;
        return new CatLine(client.GetStream(), client);
    }

    public static CatLine Serial(string port)
    {
        var serial = new SerialPort(port, 38400) { ReadTimeout = 3000, WriteTimeout = 3000 };
        serial.Open();
        return new CatLine(serial.BaseStream, serial);
    }

    /// <summary>A loopback port that was free a moment ago (the servers refuse port 0).</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

    public void Send(byte[] bytes) => _stream.Write(bytes);

    public string Ask(string text, string end = ";")
    {
        Send(text);
        return Read(end);
    }

    /// <summary>Bytes up to and including <paramref name="end"/>, or what came before the line closed.</summary>
    public string Read(string end = ";")
    {
        var text = new StringBuilder();
        while (!text.ToString().EndsWith(end, StringComparison.Ordinal))
        {
            var b = _stream.ReadByte();
            if (b < 0) break;
            text.Append((char)b);
        }
        return text.ToString();
    }

    public byte[] ReadBytes(int count)
    {
        var bytes = new byte[count];
        _stream.ReadExactly(bytes);
        return bytes;
    }

    public void Dispose() => _owner.Dispose();
}

/// <summary>A pseudo-terminal pair from socat: what one end writes, the other reads.</summary>
internal sealed class PtyPair : IDisposable
{
    private readonly Process _socat;
    private readonly string _folder;

    /// <param name="folder">Where its two links are made; a pair made again there has the same names.</param>
    public PtyPair(string? folder = null)
    {
        _folder = Directory.CreateDirectory(folder ?? Directory.CreateTempSubdirectory("pty").FullName).FullName;
        Left = Path.Combine(_folder, "left");
        Right = Path.Combine(_folder, "right");
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={Left} pty,raw,echo=0,link={Right}");
        if (!SpinWait.SpinUntil(() => File.Exists(Left) && File.Exists(Right), 5000))
            throw new InvalidOperationException("socat made no pty pair");
    }

    public string Left { get; }
    public string Right { get; }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
        _socat.Dispose();
        Directory.Delete(_folder, true);
    }
}
