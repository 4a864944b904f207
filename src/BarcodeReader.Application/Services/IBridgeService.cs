using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>Outcome of sending a bridge message.</summary>
public enum BridgeSendStatus
{
    /// <summary>
    /// The message was delivered to the target peer.
    /// </summary>
    Sent,
    /// <summary>
    /// Not delivered now, but kept for later delivery.
    /// </summary>
    QueuedOffline,
    /// <summary>
    /// The target has no trust record; connect and transfer operations are gated behind pairing.
    /// </summary>
    NotPaired,
    /// <summary>
    /// The target is paired but could not be reached.
    /// </summary>
    Unreachable
}

/// <summary>
/// Coordination contract for local-network pairing, device-to-device
/// communication, and shared scan-data delivery, over
/// LAN and Bluetooth transports.
/// </summary>
public interface IBridgeService
{
    /// <summary>
    /// Current connection state; every change is also raised through ConnectionStateChanged.
    /// </summary>
    ConnectionState State { get; }

    /// <summary>Paired (trust-stored) peers, online and offline alike.</summary>
    IReadOnlyList<TrustRecord> TrustedDevices { get; }

    /// <summary>
    /// Carries the new ConnectionState.
    /// </summary>
    event EventHandler<ConnectionState>? ConnectionStateChanged;

    /// <summary>A scan arrived from a paired peer.</summary>
    event EventHandler<ScanResult>? ScanReceived;

    /// <summary>Lists currently discoverable peers.</summary>
    Task<IReadOnlyList<DiscoveredDeviceInfo>> DiscoverAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gated behind a TrustRecord set up by IPairingService; the result
    /// reports the outcome.
    /// </summary>
    Task<BridgeOperationResult> ConnectAsync(
        DiscoveredDeviceInfo device,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Acts on the connection only; removing the trust record is UnpairAsync's job.
    /// </summary>
    Task DisconnectAsync(Guid deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends one scan to a specific paired peer:
    /// every call names its own target explicitly.
    /// </summary>
    Task<BridgeOperationResult> ShareScanAsync(
        ScanResult scan,
        Guid targetDeviceId,
        CancellationToken cancellationToken = default);

    /// <summary>Asks a paired peer for a delta sync.</summary>
    Task<BridgeOperationResult> RequestSyncAsync(
        Guid targetDeviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the pairing with a peer — local
    /// history stays.
    /// </summary>
    Task UnpairAsync(Guid deviceId, CancellationToken cancellationToken = default);

    /// <summary>Re-reads trusted devices from the trust store.</summary>
    Task RefreshTrustedDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>Enables the LAN transport.</summary>
    Task EnableLanAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Counterpart of EnableLanAsync.
    /// </summary>
    Task DisableLanAsync(CancellationToken cancellationToken = default);

    /// <summary>Enables the Bluetooth transport.</summary>
    Task EnableBluetoothAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Counterpart of EnableBluetoothAsync.
    /// </summary>
    Task DisableBluetoothAsync(CancellationToken cancellationToken = default);
}
