/*
 * Immutable record of one scan; every required member must be set in the object initializer, the
 * rest have defaults.
 */
namespace BarcodeReader.Core;

public sealed record ScanResult
{
    public required Guid ScanId { get; init; }
    public required BarcodeFormat Format { get; init; }
    public required string RawValue { get; init; }
    public required string DisplayValue { get; init; }
    public required ResultType ResultType { get; init; }
    /// <summary>
    /// Defaults to an empty JSON object when no metadata is given.
    /// </summary>
    public string MetadataJson { get; init; } = "{}";
    public required DateTime ScannedAtUtc { get; init; }
    public required Guid SourceDeviceId { get; init; }
    public bool IsFavorite { get; init; } = false;
    public DateTime? FavoriteChangedAtUtc { get; init; }
    /// <summary>
    /// No default, so it holds DateTime's default value unless set.
    /// </summary>
    public DateTime ModifiedAtUtc { get; init; }
}
