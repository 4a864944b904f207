/*
 * Immutable coordinate pair with an optional altitude that defaults to null.
 */
namespace BarcodeReader.Core.Metadata;

public sealed record GeoMetadata(double Latitude, double Longitude, double? Altitude = null);
