/*
 * Presents the LAN and Bluetooth transports as one ITransport. Each peer id is mapped to the
 * transport it was connected through or last received a message from, and outgoing messages are
 * routed by their receiver id. Incoming messages, peer disconnects and discovered devices from
 * either transport are raised again as this router's events. Discovery starts and stops on both
 * transports together. A PeerDisconnected event from either transport removes that peer's entry.
 */
using System.Collections.Concurrent;
using BarcodeReader.Bridge.Protocol;
using BarcodeReader.Core;

namespace BarcodeReader.Bridge.Transport;

public sealed class BridgeTransportRouter : ITransport
{
    private readonly ILanTransport _lanTransport;
    private readonly IBluetoothTransport _bluetoothTransport;
    /// <summary>
    /// Entries are added after a successful connect and on every incoming message, and removed when
    /// a transport reports a disconnect; the concurrent dictionary lets event handlers and callers
    /// update it without a lock.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ITransport> _peerTransport = new();

    public BridgeTransportRouter(ILanTransport lanTransport, IBluetoothTransport bluetoothTransport)
    {
        _lanTransport = lanTransport;
        _bluetoothTransport = bluetoothTransport;

        // The source transport is captured so that replies go back over the transport the message
        // came in on.
        _lanTransport.MessageReceived += (_, message) => OnMessageReceived(_lanTransport, message);
        _bluetoothTransport.MessageReceived += (_, message) => OnMessageReceived(_bluetoothTransport, message);

        _lanTransport.PeerDisconnected += (_, peerId) => OnPeerDisconnected(peerId);
        _bluetoothTransport.PeerDisconnected += (_, peerId) => OnPeerDisconnected(peerId);

        _lanTransport.DeviceDiscovered += (_, device) => DeviceDiscovered?.Invoke(this, device);
        _bluetoothTransport.DeviceDiscovered += (_, device) => DeviceDiscovered?.Invoke(this, device);
    }

    /// <summary>
    /// Reports Lan even though the router spans both transports.
    /// </summary>
    public TransportKind Kind => TransportKind.Lan;
    /// <summary>
    /// True if either transport has any connection at all; this says nothing about a particular
    /// peer.
    /// </summary>
    public bool IsConnected => _lanTransport.IsConnected || _bluetoothTransport.IsConnected;

    public event EventHandler<BridgeMessage>? MessageReceived;
    public event EventHandler<Guid>? PeerDisconnected;
    public event EventHandler<DiscoveredDeviceInfo>? DeviceDiscovered;

    public async Task ConnectAsync(DiscoveredDeviceInfo device, CancellationToken cancellationToken = default)
    {
        var transport = Resolve(device.Transport);
        await transport.ConnectAsync(device, cancellationToken);
        // Recorded only after the connect succeeds, so a connect that throws leaves no entry.
        _peerTransport[device.DeviceId] = transport;
    }

    /// <summary>
    /// An unknown peer completes at once; the entry is not removed here but only when the transport
    /// raises PeerDisconnected.
    /// </summary>
    public Task DisconnectAsync(Guid peerDeviceId, CancellationToken cancellationToken = default) =>
        _peerTransport.TryGetValue(peerDeviceId, out var transport)
            ? transport.DisconnectAsync(peerDeviceId, cancellationToken)
            : Task.CompletedTask;

    public Task SendAsync(BridgeMessage message, CancellationToken cancellationToken = default)
    {
        // A message with no receiver id, or one for an unmapped receiver, throws synchronously
        // instead of returning a faulted task.
        if (message.ReceiverDeviceId is { } receiverId && _peerTransport.TryGetValue(receiverId, out var transport))
            return transport.SendAsync(message, cancellationToken);

        throw new InvalidOperationException(
            $"{BridgeErrorCode.TransportUnavailable}: no connected transport for receiver '{message.ReceiverDeviceId}'.");
    }

    /// <summary>
    /// Both transports start concurrently; if either fails, the combined task faults only after
    /// both have finished.
    /// </summary>
    public Task StartDiscoveryAsync(CancellationToken cancellationToken = default) =>
        Task.WhenAll(
            _lanTransport.StartDiscoveryAsync(cancellationToken),
            _bluetoothTransport.StartDiscoveryAsync(cancellationToken));

    public Task StopDiscoveryAsync(CancellationToken cancellationToken = default) =>
        Task.WhenAll(
            _lanTransport.StopDiscoveryAsync(cancellationToken),
            _bluetoothTransport.StopDiscoveryAsync(cancellationToken));

    private void OnMessageReceived(ITransport source, BridgeMessage message)
    {
        // The latest message wins: a peer that connected over LAN and then sends over Bluetooth is
        // routed over Bluetooth from then on.
        _peerTransport[message.SenderDeviceId] = source;
        MessageReceived?.Invoke(this, message);
    }

    private void OnPeerDisconnected(Guid peerDeviceId)
    {
        // The entry is removed before the event is raised, so handlers already see the peer as
        // unroutable.
        _peerTransport.TryRemove(peerDeviceId, out _);
        PeerDisconnected?.Invoke(this, peerDeviceId);
    }

    /// <summary>
    /// Only the exact lowercase strings match, so "LAN" or "Bluetooth" throws.
    /// </summary>
    private ITransport Resolve(string transport) => transport switch
    {
        "lan" => _lanTransport,
        "bluetooth" => _bluetoothTransport,
        _ => throw new InvalidOperationException($"Unknown transport '{transport}'.")
    };
}
