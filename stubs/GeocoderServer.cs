// Stands in for the place-name service PlaceGeocoder asks (geocoder.example): GET
// search?name=…&country=… answers {"lat":…,"lon":…} for a town or region listed in
// Data/places.json, or 404 when the place isn't listed for that country.
using System.Globalization;
using System.Text.Json;

namespace FT710Remote.Stubs;

public sealed class GeocoderServer : HttpStandIn
{
    private sealed record Place(string Name, string Country, double Lat, double Lon);

    private readonly List<Place> _places;

    public GeocoderServer(int port = 0) : base(port) =>
        _places = JsonSerializer.Deserialize<List<Place>>(File.ReadAllText(DataPath("places.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    protected override (int Status, string ContentType, string Body) Answer(string method, Uri url, string body)
    {
        var q = Fields(url.Query);
        var place = _places.FirstOrDefault(p => p.Name.Equals(q.GetValueOrDefault("name"), StringComparison.OrdinalIgnoreCase)
            && p.Country.Equals(q.GetValueOrDefault("country"), StringComparison.OrdinalIgnoreCase));
        return place is null
            ? (404, "application/json", "{}")
            : (200, "application/json", string.Create(CultureInfo.InvariantCulture, $"{{\"lat\":{place.Lat},\"lon\":{place.Lon}}}"));
    }
}
