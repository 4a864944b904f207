/*
 * AddBridge maps ILanTransport to LanTransport, not to this type. With this type in its place, a
 * "lan" device in the router fails to connect, and starting or stopping the server does nothing.
 */
using BarcodeReader.Bridge.Protocol;
using BarcodeReader.Core;

namespace BarcodeReader.Bridge.Transport;

/// <summary>
/// Placeholder LAN transport. Connecting and sending throw; every other operation completes
/// without doing anything.
/// </summary>
public sealed class NoOpLanTransport : ILanTransport
{
    public TransportKind Kind => TransportKind.Lan;
    public bool IsConnected => false;

    /// <summary>
    /// The accessors drop every subscriber, so no message, disconnect or discovery event ever
    /// reaches listeners.
    /// </summary>
    public event EventHandler<BridgeMessage>? MessageReceived { add { } remove { } }
    public event EventHandler<Guid>? PeerDisconnected { add { } remove { } }
    public event EventHandler<DiscoveredDeviceInfo>? DeviceDiscovered { add { } remove { } }

    /// <summary>
    /// The exception is thrown when the method is called, not through a faulted task.
    /// </summary>
    public Task ConnectAsync(DiscoveredDeviceInfo device, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("LAN transport is not available in this build.");

    public Task DisconnectAsync(Guid peerDeviceId, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task SendAsync(BridgeMessage message, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("LAN transport is not available in this build.");

    public Task StartDiscoveryAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopDiscoveryAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StartServerAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// Completes at once whether or not a server was ever started.
    /// </summary>
    public Task StopServerAsync() => Task.CompletedTask;
}
