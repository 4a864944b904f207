namespace BarcodeReader.Core;

/// <summary>
/// This device's own durable identity, announced to peers when pairing.
/// </summary>
public sealed record DeviceIdentity
{
    public required Guid DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required string Platform { get; init; }
    public required string ApplicationVersion { get; init; }
    public required string BridgeProtocolVersion { get; init; }
}
