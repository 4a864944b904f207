/*
 * Adds device discovery and radio on/off control to the base transport. Found peers come through
 * DeviceDiscovered as info that ConnectAsync accepts.
 */
using BarcodeReader.Core;

namespace BarcodeReader.Bridge.Transport;

public interface IBluetoothTransport : ITransport
{
    event EventHandler<DiscoveredDeviceInfo>? DeviceDiscovered;

    Task StartDiscoveryAsync(CancellationToken cancellationToken = default);

    Task StopDiscoveryAsync(CancellationToken cancellationToken = default);

    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
}
