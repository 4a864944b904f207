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
/// communication, and shared scan-data delivery (FR-MULTIDEVICE-001), over
/// LAN and Bluetooth transports (FR-MULTIDEVICE-027).
/// </summary>
public interface IBridgeService
{
    /// <summary>
    /// Current connection state; every change is also raised through ConnectionStateChanged.
    /// </summary>
    ConnectionState State { get; }

    /// <summary>Paired (trust-stored) peers, online and offline alike (FR-MULTIDEVICE-015).</summary>
    IReadOnlyList<TrustRecord> TrustedDevices { get; }

    /// <summary>
    /// Carries the new ConnectionState.
    /// </summary>
    event EventHandler<ConnectionState>? ConnectionStateChanged;

    /// <summary>A scan arrived from a paired peer.</summary>
    event EventHandler<ScanResult>? ScanReceived;

    /// <summary>Lists currently discoverable peers (FR-MULTIDEVICE-001, FR-MULTIDEVICE-016).</summary>
    Task<IReadOnlyList<DiscoveredDeviceInfo>> DiscoverAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gated behind a TrustRecord set up by IPairingService (FR-MULTIDEVICE-013/019); the result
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
    /// Sends one scan (FR-MULTIDEVICE-002/004) to a specific paired peer
    /// (FR-MULTIDEVICE-003): every call names its own target explicitly.
    /// </summary>
    Task<BridgeOperationResult> ShareScanAsync(
        ScanResult scan,
        Guid targetDeviceId,
        CancellationToken cancellationToken = default);

    /// <summary>Asks a paired peer for a delta sync (FR-MULTIDEVICE-025).</summary>
    Task<BridgeOperationResult> RequestSyncAsync(
        Guid targetDeviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the pairing with a peer (FR-MULTIDEVICE-022/033) — local
    /// history stays (FR-MULTIDEVICE-008).
    /// </summary>
    Task UnpairAsync(Guid deviceId, CancellationToken cancellationToken = default);

    /// <summary>Re-reads trusted devices from the trust store (FR-MULTIDEVICE-015/023).</summary>
    Task RefreshTrustedDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>Enables the LAN transport (FR-SETTINGS-017).</summary>
    Task EnableLanAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Counterpart of EnableLanAsync (FR-SETTINGS-017).
    /// </summary>
    Task DisableLanAsync(CancellationToken cancellationToken = default);

    /// <summary>Enables the Bluetooth transport (FR-SETTINGS-017).</summary>
    Task EnableBluetoothAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Counterpart of EnableBluetoothAsync (FR-SETTINGS-017).
    /// </summary>
    Task DisableBluetoothAsync(CancellationToken cancellationToken = default);
}
