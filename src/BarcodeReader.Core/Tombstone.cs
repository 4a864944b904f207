namespace BarcodeReader.Core;

public sealed record Tombstone
{
    public required Guid ScanId { get; init; }
    public required DateTime DeletedAtUtc { get; init; }
    public required DateTime CreatedAtUtc { get; init; }
}
