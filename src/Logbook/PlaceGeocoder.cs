using System.Net.Http;
using System.Text.Json;

namespace FT710Remote.Logbook;

/// <summary>
/// Estimates where a station is from the town, state/province and country on its callbook
/// record, through a place-name service: GET <c>search?name=…&amp;country=…</c> answers
/// <c>{"lat":…,"lon":…}</c>, or 404 when it doesn't know the place. The service's address can be
/// overridden with the CONSOLE710_GEOCODER_URL environment variable.
/// </summary>
public static class PlaceGeocoder
{
    private const string DefaultSite = "https://geocoder.example/";
    private static Uri Site => new(Environment.GetEnvironmentVariable("CONSOLE710_GEOCODER_URL") ?? DefaultSite);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>The nations of the United Kingdom. QRZ gives them as the country; the geocoder
    /// knows them as regions of the United Kingdom, so a pin from one alone is a nation's
    /// centre.</summary>
    public static IReadOnlySet<string> Nations { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "England", "Scotland", "Wales", "Northern Ireland" };

    /// <summary>The town's position, else the region's (each comma-separated part of it, in
    /// order), else null; also null when the service can't be reached.</summary>
    public static async Task<(double lat, double lon, PlacePrecision precision)?> LocateAsync(
        string? town, string? region, string country, CancellationToken cancel)
    {
        if (!string.IsNullOrWhiteSpace(town) && await FindAsync(town, country, cancel) is { } t)
            return (t.Lat, t.Lon, PlacePrecision.Town);
        foreach (string part in (region ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (await FindAsync(part, country, cancel) is { } r)
                return (r.Lat, r.Lon, PlacePrecision.Region);
        return null;
    }

    private static async Task<(double Lat, double Lon)?> FindAsync(string name, string country, CancellationToken cancel)
    {
        var url = new Uri(Site, $"search?name={Uri.EscapeDataString(name.Trim())}&country={Uri.EscapeDataString(country.Trim())}");
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(url, cancel);
            if (!response.IsSuccessStatusCode) return null;
            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
            return (doc.RootElement.GetProperty("lat").GetDouble(), doc.RootElement.GetProperty("lon").GetDouble());
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException
            || ex is TaskCanceledException && !cancel.IsCancellationRequested)
        {
            return null;
        }
    }
}
