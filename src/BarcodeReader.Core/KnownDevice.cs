namespace BarcodeReader.Core;

/// <summary>
/// A peer device this device has seen, as kept in the Devices table.
/// </summary>
public sealed record KnownDevice
{
    public required Guid DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required string Platform { get; init; }
    public IReadOnlyList<string> Capabilities { get; init; } = [];
    public DateTime? LastSeenUtc { get; init; }
    public required DateTime CreatedAtUtc { get; init; }
}
