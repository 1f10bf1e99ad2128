/*
 * Declares reverse geocoding of a point into a short address in the given language; the result may
 * be null.
 */
using NetTopologySuite.Geometries;

namespace ALDENO.Services.Abstractions;

public interface IGeocoding
{
    Task<string?> GetShortAddressAsync(double latitude, double longitude, string language);
    Task<string?> GetShortAddressAsync(Coordinate coordinate, string languageCode);
}
