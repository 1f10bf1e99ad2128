/*
 * Turns a latitude/longitude pair into a short "place, country" label through a geocoding client,
 * and builds WGS 84 points. Public lookups go through the cache provider, which is given a
 * delegate to the internal lookup. The internal lookup sends the coordinates as text, keeps the
 * first result, and picks its locality, region and country parts. CreatePoint is static and
 * independent of the lookup.
 */
using System.Diagnostics.CodeAnalysis;
using GeocodeSharp.Google;
using NetTopologySuite;
using NetTopologySuite.Geometries;
using ALDENO.Cache;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

public class Geocoding : IGeocoding
{
    #region Private Fields

    private readonly IGeocodeClient _client;
    private readonly ICacheProvider _cache;

    #endregion Private Fields

    #region Public Constructors

    public Geocoding(IGeocodeClient _client, ICacheProvider _cache)
    {
        this._client = _client;
        this._cache = _cache;
    }

    #endregion Public Constructors

    #region Public Methods

    /// <summary>
    /// NetTopologySuite keeps longitude in X and latitude in Y, so Y is passed as the latitude.
    /// </summary>
    public async Task<string?> GetShortAddressAsync(Coordinate coordinate, string languageCode) =>
        await GetShortAddressAsync(coordinate.Y, coordinate.X, languageCode);

    public async Task<string?> GetShortAddressAsync(double latitude, double longitude, string language) =>
        await _cache.GetShortAddressAsync(latitude, longitude, language, () => GetShortAddressInternalAsync(latitude, longitude, language));

    internal async Task<string?> GetShortAddressInternalAsync(double latitude, double longitude, string language)
    {
        // The coordinates are written with a decimal point whatever the server's culture.
        var geocodeResult = await _client.GeocodeAddress(FormattableString.Invariant($"{latitude}, {longitude}"), null, null, language);

        if (geocodeResult.Status != GeocodeStatus.Ok)
            return null;

        var result = geocodeResult.Results.First();
        var shortLocality = result.AddressComponents.FirstOrDefault(a => a.Types.Contains("locality"))?.LongName;
        var shortRegion = result.AddressComponents.FirstOrDefault(a => a.Types.Contains("administrative_area_level_1"))?.ShortName;
        var shortCountry = result.AddressComponents.FirstOrDefault(a => a.Types.Contains("country"))?.ShortName;
        // The locality's long name is preferred, with the region's short name as the fallback; the
        // country's short name follows, and blank parts are dropped. Example: no locality, region
        // "CA" and country "US" give "CA, US". When none of the three is found, the result is an
        // empty string, not null.
        return string.Join(", ", new[] { shortLocality ?? shortRegion, shortCountry }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    #endregion Public Methods

    #region Public Methods

    [return: NotNullIfNotNull(nameof(longitude))]
    [return: NotNullIfNotNull(nameof(latitude))]
    public static Point? CreatePoint(double? longitude, double? latitude)
    {
        if (longitude != null && latitude != null)
        {
            // SRID 4326 is WGS 84; the Coordinate takes longitude first, matching X.
            return NtsGeometryServices.Instance.CreateGeometryFactory(4326).CreatePoint(new Coordinate(longitude.Value, latitude.Value));
        }

        return null;
    }

    #endregion Public Methods
}
