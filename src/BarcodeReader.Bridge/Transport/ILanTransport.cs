/*
 * Adds peer discovery and a listening server to the base transport. StopServerAsync takes no
 * cancellation token, unlike the other calls.
 */
using BarcodeReader.Core;

namespace BarcodeReader.Bridge.Transport;

public interface ILanTransport : ITransport
{
    event EventHandler<DiscoveredDeviceInfo>? DeviceDiscovered;

    Task StartDiscoveryAsync(CancellationToken cancellationToken = default);

    Task StopDiscoveryAsync(CancellationToken cancellationToken = default);

    Task StartServerAsync(CancellationToken cancellationToken = default);

    Task StopServerAsync();
}
