/*
 * The base contract for a bridge transport: connect, send and disconnect, plus events for messages
 * that arrive and peers that drop. A connection opens from discovery info but closes by the peer's
 * device id.
 */
using BarcodeReader.Core;
using BarcodeReader.Bridge.Protocol;

namespace BarcodeReader.Bridge.Transport;

public interface ITransport
{
    TransportKind Kind { get; }

    bool IsConnected { get; }

    event EventHandler<BridgeMessage>? MessageReceived;

    /// <summary>
    /// The event argument is the device id of the peer that disconnected.
    /// </summary>
    event EventHandler<Guid>? PeerDisconnected;

    Task ConnectAsync(DiscoveredDeviceInfo device, CancellationToken cancellationToken = default);

    Task DisconnectAsync(Guid peerDeviceId, CancellationToken cancellationToken = default);

    Task SendAsync(BridgeMessage message, CancellationToken cancellationToken = default);
}

public enum TransportKind
{
    Lan,
    Bluetooth
}
