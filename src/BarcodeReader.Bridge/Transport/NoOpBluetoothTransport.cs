/*
 * In the router, connecting a "bluetooth" device reaches ConnectAsync here and throws
 * NotSupportedException. BridgeService.ConnectAsync turns that into a Failed state and a failed
 * result, and sending to such a peer fails the same way. Discovery and enable or disable calls
 * finish at once without effect.
 */
using BarcodeReader.Bridge.Protocol;
using BarcodeReader.Core;

namespace BarcodeReader.Bridge.Transport;

/// <summary>
/// Placeholder Bluetooth transport used until a concrete implementation exists. Keeps DI
/// registration complete without suggesting Bluetooth pairing works.
/// </summary>
public sealed class NoOpBluetoothTransport : IBluetoothTransport
{
    public TransportKind Kind => TransportKind.Bluetooth;
    public bool IsConnected => false;

    /// <summary>
    /// The accessors discard subscribers, so the router's handlers attached here are never called.
    /// </summary>
    public event EventHandler<BridgeMessage>? MessageReceived { add { } remove { } }
    public event EventHandler<Guid>? PeerDisconnected { add { } remove { } }
    public event EventHandler<DiscoveredDeviceInfo>? DeviceDiscovered { add { } remove { } }

    /// <summary>
    /// The method is not async, so the exception is thrown when it is called instead of being
    /// stored in a returned task.
    /// </summary>
    public Task ConnectAsync(DiscoveredDeviceInfo device, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Bluetooth transport is not available in this build.");

    public Task DisconnectAsync(Guid peerDeviceId, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task SendAsync(BridgeMessage message, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Bluetooth transport is not available in this build.");

    public Task StartDiscoveryAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopDiscoveryAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
