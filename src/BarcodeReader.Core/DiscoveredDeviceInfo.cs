namespace BarcodeReader.Core;

/// <summary>
/// A peer found by discovery. Transport is "lan" or "bluetooth"; Address and Port are where a LAN
/// connect reaches it.
/// </summary>
public sealed record DiscoveredDeviceInfo
{
    public required Guid DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required string Platform { get; init; }
    public required string Transport { get; init; }
    public string? Address { get; init; }
    public int Port { get; init; }
}
