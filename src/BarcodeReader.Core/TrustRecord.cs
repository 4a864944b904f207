namespace BarcodeReader.Core;

public sealed record TrustRecord
{
    public required Guid DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required string Platform { get; init; }
    public required DateTime PairedAtUtc { get; init; }
    public required string TrustKeyId { get; init; }
    public required TrustStatus Status { get; init; }
}
