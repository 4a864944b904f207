/*
 * Coordinates the bridge between this device and paired peers: discovery, connection, scan sharing
 * and sync requests go through the transport router, the scan share handler and the sync
 * orchestrator, and the pairing repository decides which devices may connect. The service keeps
 * one connection state for all peers and reports every change through ConnectionStateChanged. It
 * also caches the trusted-device list, which DiscoverAsync and UnpairAsync reload. During
 * discovery, devices are collected through a handler that is attached only for that call. Settings
 * then decide whether each found device is auto-connected and auto-synced.
 */
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Bridge.Pairing;
using BarcodeReader.Bridge.Sync;
using BarcodeReader.Bridge.Transport;
using BarcodeReader.Core;

namespace BarcodeReader.Bridge;

public sealed class BridgeService : IBridgeService
{
    private readonly BridgeTransportRouter _transport;
    private readonly ILanTransport _lanTransport;
    private readonly IBluetoothTransport _bluetoothTransport;
    private readonly IPairingService _pairingService;
    private readonly ScanShareHandler _scanShareHandler;
    private readonly SyncOrchestrator _syncOrchestrator;
    private readonly IPairingRepository _pairingRepository;
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// One state for the whole service, not one per peer; it is written only through SetState.
    /// </summary>
    private ConnectionState _state = ConnectionState.Disconnected;
    /// <summary>
    /// Empty until RefreshTrustedDevicesAsync runs; DiscoverAsync and UnpairAsync both reload it.
    /// </summary>
    private IReadOnlyList<TrustRecord> _trustedDevices = Array.Empty<TrustRecord>();

    public BridgeService(BridgeTransportRouter transport, ILanTransport lanTransport,
        IBluetoothTransport bluetoothTransport, IPairingService pairingService,
        ScanShareHandler scanShareHandler, SyncOrchestrator syncOrchestrator,
        IPairingRepository pairingRepository, ISettingsService settingsService)
    {
        _transport = transport;
        _lanTransport = lanTransport;
        _bluetoothTransport = bluetoothTransport;
        _pairingService = pairingService;
        _scanShareHandler = scanShareHandler;
        _syncOrchestrator = syncOrchestrator;
        _pairingRepository = pairingRepository;
        _settingsService = settingsService;

        // Scans from the handler are raised again with this service as the sender, so subscribers
        // need only this service.
        _scanShareHandler.ScanReceivedFromPeer += (_, scan) => ScanReceived?.Invoke(this, scan);
        // Any peer dropping resets the whole service to Disconnected, even if other peers are still
        // connected through the router.
        _transport.PeerDisconnected += (_, _) => SetState(ConnectionState.Disconnected);
    }

    public ConnectionState State => _state;
    public IReadOnlyList<TrustRecord> TrustedDevices => _trustedDevices;

    public event EventHandler<ConnectionState>? ConnectionStateChanged;
    public event EventHandler<ScanResult>? ScanReceived;

    public async Task<IReadOnlyList<DiscoveredDeviceInfo>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        SetState(ConnectionState.Discovering);

        var found = new List<DiscoveredDeviceInfo>();
        // Discovered devices are gathered into a list local to this call; the handler is removed
        // in the finally block so devices reported later are not added after this method returns.
        EventHandler<DiscoveredDeviceInfo> collect = (_, device) => found.Add(device);

        _transport.DeviceDiscovered += collect;
        try
        {
            // Only devices reported while this await is running, before the handler is removed,
            // end up in the returned list.
            await _transport.StartDiscoveryAsync(cancellationToken);
            await RefreshTrustedDevicesAsync(cancellationToken);
        }
        finally
        {
            _transport.DeviceDiscovered -= collect;
            // Resets to Disconnected whatever the state was before discovery, even when discovery
            // or the refresh throws, and before any auto-connect below.
            SetState(ConnectionState.Disconnected);
        }

        // With AutoConnect, each discovered device connects; ConnectAsync lets only trusted ones
        // through. With AutoSync too, each connected device is synced.
        var settings = await _settingsService.GetBridgeSettingsAsync(cancellationToken);
        if (settings.AutoConnect)
        {
            foreach (var device in found)
            {
                // A failed connect, including an untrusted device, does not stop the loop; that
                // device is simply not synced.
                if ((await ConnectAsync(device, cancellationToken)).Success && settings.AutoSync)
                    await RequestSyncAsync(device.DeviceId, cancellationToken);
            }
        }
        // Returns every device found, trusted or not, whether or not auto-connect ran.
        return found;
    }

    public async Task<BridgeOperationResult> ConnectAsync(DiscoveredDeviceInfo device, CancellationToken cancellationToken = default)
    {
        var record = await _pairingRepository.GetByDeviceIdAsync(device.DeviceId, cancellationToken);
        // An unknown device, or one whose status is anything other than Trusted, is rejected
        // before the state changes, so a refused device leaves State as it was.
        if (record is null || record.Status != TrustStatus.Trusted)
            return BridgeOperationResult.Fail("This device isn't paired yet — pair with it first.");

        SetState(ConnectionState.Connecting);

        try
        {
            await _transport.ConnectAsync(device, cancellationToken);
            SetState(ConnectionState.Connected);
            return BridgeOperationResult.Ok();
        }
        catch (Exception ex)
        {
            // Every exception from the transport ends up here, cancellation included, so callers
            // get a failed result and a Failed state instead of an exception.
            SetState(ConnectionState.Failed);
            return BridgeOperationResult.Fail(ex.Message);
        }
    }

    public async Task DisconnectAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        await _transport.DisconnectAsync(deviceId, cancellationToken);
        // Set even when the router had no transport for this peer and did nothing.
        SetState(ConnectionState.Disconnected);
    }

    /// <summary>
    /// Leaves the connection state unchanged.
    /// </summary>
    public Task<BridgeOperationResult> ShareScanAsync(ScanResult scan, Guid targetDeviceId, CancellationToken cancellationToken = default) =>
        _scanShareHandler.ShareScanAsync(scan, targetDeviceId, cancellationToken);

    public async Task<BridgeOperationResult> RequestSyncAsync(Guid targetDeviceId, CancellationToken cancellationToken = default)
    {
        SetState(ConnectionState.Synchronizing);
        try
        {
            return await _syncOrchestrator.RequestSyncAsync(targetDeviceId, cancellationToken);
        }
        finally
        {
            // Always returns to Connected, even if the sync failed, threw, or the target was never
            // connected.
            SetState(ConnectionState.Connected);
        }
    }

    public async Task UnpairAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        await _pairingService.UnpairAsync(deviceId, cancellationToken);
        // Reloads the cache so TrustedDevices no longer lists the unpaired device.
        await RefreshTrustedDevicesAsync(cancellationToken);
    }

    public async Task RefreshTrustedDevicesAsync(CancellationToken cancellationToken = default)
    {
        // Replaces the whole list reference and does not merge with the old list.
        _trustedDevices = await _pairingRepository.GetAllAsync(cancellationToken);
    }

    public Task EnableLanAsync(CancellationToken cancellationToken = default) =>
        _lanTransport.StartServerAsync(cancellationToken);

    /// <summary>
    /// StopServerAsync takes no token, so the token given here is not used.
    /// </summary>
    public Task DisableLanAsync(CancellationToken cancellationToken = default) =>
        _lanTransport.StopServerAsync();

    public Task EnableBluetoothAsync(CancellationToken cancellationToken = default) =>
        _bluetoothTransport.SetEnabledAsync(true, cancellationToken);

    public Task DisableBluetoothAsync(CancellationToken cancellationToken = default) =>
        _bluetoothTransport.SetEnabledAsync(false, cancellationToken);

    private void SetState(ConnectionState state)
    {
        _state = state;
        // Raised on every call, even when the new state equals the old one, and synchronously on
        // the caller's thread.
        ConnectionStateChanged?.Invoke(this, state);
    }
}
