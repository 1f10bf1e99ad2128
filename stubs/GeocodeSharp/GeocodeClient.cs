// Stand-in for the GeocodeSharp package (Google's geocoding service), which is neither served nor
// reachable here. A "lat, lon" query is answered locally with the nearest place of a small table.
using System.Globalization;

namespace GeocodeSharp.Google;

public enum GeocodeStatus
{
    Ok,
    ZeroResults,
    InvalidRequest,
}

public class AddressComponent
{
    public string LongName { get; init; } = string.Empty;
    public string ShortName { get; init; } = string.Empty;
    public string[] Types { get; init; } = [];
}

public class GeocodeResult
{
    public AddressComponent[] AddressComponents { get; init; } = [];
}

public class GeocodeResponse
{
    public GeocodeStatus Status { get; init; }
    public GeocodeResult[] Results { get; init; } = [];
}

public interface IGeocodeClient
{
    Task<GeocodeResponse> GeocodeAddress(string address, string? region = null, object? filter = null, string? language = null);
}

public class GeocodeClient(string apiKey) : IGeocodeClient
{
    private record Place(string Locality, string Region, string RegionCode, string Country, string CountryCode, double Latitude, double Longitude);

    private static readonly Place[] Places =
    [
        new("Moscow", "Moscow", "MOW", "Russia", "RU", 55.7558, 37.6173),
        new("Saint Petersburg", "Saint Petersburg", "SPE", "Russia", "RU", 59.9343, 30.3351),
        new("Kazan", "Tatarstan", "TA", "Russia", "RU", 55.7961, 49.1064),
        new("Novosibirsk", "Novosibirsk Oblast", "NVS", "Russia", "RU", 55.0084, 82.9357),
        new("Yekaterinburg", "Sverdlovsk Oblast", "SVE", "Russia", "RU", 56.8389, 60.6057),
        new("Minsk", "Minsk", "HM", "Belarus", "BY", 53.9006, 27.5590),
        new("Almaty", "Almaty", "ALA", "Kazakhstan", "KZ", 43.2220, 76.8512),
        new("Tbilisi", "Tbilisi", "TB", "Georgia", "GE", 41.7151, 44.8271),
        new("Belgrade", "Belgrade", "00", "Serbia", "RS", 44.7866, 20.4489),
        new("Berlin", "Berlin", "BE", "Germany", "DE", 52.5200, 13.4050),
        new("London", "England", "ENG", "United Kingdom", "GB", 51.5074, -0.1278),
        new("New York", "New York", "NY", "United States", "US", 40.7128, -74.0060),
    ];

    public string ApiKey { get; } = apiKey;

    public Task<GeocodeResponse> GeocodeAddress(string address, string? region = null, object? filter = null, string? language = null)
    {
        // Unlike the real client, which sends the address to Google's geocoding service, this stub
        // makes no request and ignores the key, region, filter and language; only a "lat, lon"
        // pair is accepted, and anything else gives InvalidRequest.
        var parts = address.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
        {
            return Task.FromResult(new GeocodeResponse { Status = GeocodeStatus.InvalidRequest });
        }

        // Any valid pair, however far from every place in the table, gets its nearest place with
        // status Ok, so ZeroResults never comes back.
        var place = Places.MinBy(p => Distance(latitude, longitude, p.Latitude, p.Longitude))!;
        return Task.FromResult(new GeocodeResponse
        {
            Status = GeocodeStatus.Ok,
            Results =
            [
                new GeocodeResult
                {
                    AddressComponents =
                    [
                        new AddressComponent { LongName = place.Locality, ShortName = place.Locality, Types = ["locality", "political"] },
                        new AddressComponent { LongName = place.Region, ShortName = place.RegionCode, Types = ["administrative_area_level_1", "political"] },
                        new AddressComponent { LongName = place.Country, ShortName = place.CountryCode, Types = ["country", "political"] },
                    ]
                }
            ]
        });
    }

    /// <summary>Great-circle distance in kilometres.</summary>
    private static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        const double toRadians = Math.PI / 180;
        var a = Math.Pow(Math.Sin((lat2 - lat1) * toRadians / 2), 2)
                + Math.Cos(lat1 * toRadians) * Math.Cos(lat2 * toRadians) * Math.Pow(Math.Sin((lon2 - lon1) * toRadians / 2), 2);
        return 2 * 6371 * Math.Asin(Math.Sqrt(a));
    }
}
