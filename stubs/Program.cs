// Runs one stand-in server by name until Enter: dotnet run --project stubs/Stubs.csproj -- NAME [port]
namespace FT710Remote.Stubs;

public static class Program
{
    public static int Main(string[] args)
    {
        var name = args.FirstOrDefault() ?? "";
        var port = args.Length > 1 ? int.Parse(args[1]) : 0;
        IDisposable? server = name switch
        {
            "qrz-xml" => new QrzXmlServer(port),
            "hamqth" => new HamQthServer(port),
            "qrz-logbook" => new QrzLogbookServer(port),
            "geocoder" => new GeocoderServer(port),
            "dx-cluster" => new DxClusterServer(port),
            "wsprnet" => new WsprNetServer(port),
            "wspr-live" => new WsprLiveServer(port),
            "kc2g" => new Kc2gServer(port),
            "hamqsl" => new HamQslServer(port),
            "updates" => new UpdateServer(port),
            "uploads" => new UploadServer(port),
            "relay" => new RelayServer(port),
            "cw-upload" => new CwUploadServer(port),
            _ => null,
        };
        if (server is null)
        {
            Console.Error.WriteLine("usage: NAME [port]; unknown stand-in '" + name + "'");
            return 2;
        }
        Console.WriteLine(name + " running; Enter stops it.");
        Console.ReadLine();
        server.Dispose();
        return 0;
    }
}
