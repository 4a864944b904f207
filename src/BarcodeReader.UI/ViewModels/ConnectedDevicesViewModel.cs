/*
 * Backs a device screen that lists devices found by bridge discovery alongside the devices the
 * bridge currently trusts, and runs pairing, sync, unpair and forget actions on them. Each action
 * calls the bridge or pairing service and then reloads TrustedDevices from the bridge, so the
 * bound list follows the bridge's state. Incoming pairing requests arrive as events and are stored
 * in IncomingRequest on the dispatcher; the accept and reject commands answer the request and then
 * clear it. A timer repeats discovery in the background, and Dispose detaches the event handler
 * and stops the timer.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace BarcodeReader.UI.ViewModels;

public sealed partial class ConnectedDevicesViewModel : ObservableObject, System.IDisposable
{
    private readonly IBridgeService _bridgeService;
    private readonly IPairingService _pairingService;
    private readonly IDeviceRepository _deviceRepository;
    private readonly System.Threading.Timer _autoRefreshTimer;

    /// <summary>
    /// Replaced as a whole after each successful discovery; if discovery throws, the previous
    /// results stay.
    /// </summary>
    public ObservableCollection<DiscoveredDeviceInfo> DiscoveredDevices { get; } = new();
    /// <summary>
    /// Mirrors the bridge's trusted list. It is filled at construction without a refresh and
    /// rebuilt by RefreshTrustedDevicesAsync.
    /// </summary>
    public ObservableCollection<TrustRecord> TrustedDevices { get; } = new();

    [ObservableProperty]
    private bool _isDiscovering;

    /// <summary>
    /// Set after the first discovery attempt ends, whether it succeeded or failed. This separates
    /// "never searched" from "searched and found nothing".
    /// </summary>
    [ObservableProperty]
    private bool _hasSearched;

    /// <summary>
    /// Stays true for the whole outgoing pairing, plus the 2.5 second pause at the end.
    /// </summary>
    [ObservableProperty]
    private bool _isPairing;

    [ObservableProperty]
    private string? _pairingDeviceName;

    [ObservableProperty]
    private string? _pairingStatusMessage;

    /// <summary>
    /// Holds one pending request at a time. A newer event replaces a request that has not been
    /// answered.
    /// </summary>
    [ObservableProperty]
    private IncomingPairingRequest? _incomingRequest;

    public ConnectedDevicesViewModel(IBridgeService bridgeService, IPairingService pairingService, IDeviceRepository deviceRepository)
    {
        _bridgeService = bridgeService;
        _pairingService = pairingService;
        _deviceRepository = deviceRepository;

        foreach (var device in _bridgeService.TrustedDevices)
        {
            TrustedDevices.Add(device);
        }

        // Removed again in Dispose, so the pairing service does not keep calling a disposed view
        // model.
        _pairingService.PairingRequested += OnPairingRequested;

        // First automatic discovery runs 30 seconds after construction, then every 30 seconds; the
        // timer fires on a thread-pool thread, so each run is marshalled to the dispatcher, where
        // the bound lists may change. It goes through the command, which skips it while a search
        // is running and disables the button while it runs; failures surface only through the
        // catch in DiscoverAsync. Nothing runs if no WPF application is running.
        _autoRefreshTimer = new System.Threading.Timer(
            _ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (DiscoverCommand.CanExecute(null)) DiscoverCommand.Execute(null);
            })), state: null,
            dueTime: System.TimeSpan.FromSeconds(30), period: System.TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// The handler may run off the UI thread, so the bound property is set through the dispatcher.
    /// Without a running application, the request is dropped.
    /// </summary>
    private void OnPairingRequested(object? sender, IncomingPairingRequest request)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            new System.Action(() => this.IncomingRequest = request));
    }

    [RelayCommand]
    private async Task DiscoverAsync()
    {
        this.IsDiscovering = true;
        try
        {
            var discovered = await _bridgeService.DiscoverAsync();
            // The list is cleared only after results arrive, so the old entries stay visible while
            // a search runs.
            this.DiscoveredDevices.Clear();
            foreach (var device in discovered)
            {
                this.DiscoveredDevices.Add(device);
            }

            // Every successful discovery, the timed ones included, also reloads the trusted list.
            await RefreshTrustedDevicesAsync();
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Device discovery failed");
        }
        finally
        {
            this.IsDiscovering = false;
            // Set in finally, so a failed search still counts as searched.
            this.HasSearched = true;
        }
    }

    private async Task RefreshTrustedDevicesAsync()
    {
        await _bridgeService.RefreshTrustedDevicesAsync();
        this.TrustedDevices.Clear();
        foreach (var device in _bridgeService.TrustedDevices)
        {
            this.TrustedDevices.Add(device);
        }
    }

    [RelayCommand]
    private async Task PairAsync(DiscoveredDeviceInfo device)
    {
        this.IsPairing = true;
        this.PairingDeviceName = device.DeviceName;
        this.PairingStatusMessage = "Waiting for confirmation on the other device…";
        try
        {
            var session = await _pairingService.InitiatePairingAsync(device);
            // The session's Completion task finishes once the other side answers, declines or
            // times out; its result decides the status text.
            var result = await session.Completion;

            // Any outcome other than the three named ones shows the result's Reason, or "Pairing
            // failed." when Reason is null.
            this.PairingStatusMessage = result.Outcome switch
            {
                PairingOutcome.Accepted => $"Paired! Confirm the code {result.PairingCode} matches the other device.",
                PairingOutcome.Rejected => "The other device declined the pairing request.",
                PairingOutcome.TimedOut => "Pairing timed out — try again.",
                _ => result.Reason ?? "Pairing failed."
            };

            // Only an accepted pairing changes trust, so the list is reloaded only then.
            if (result.Outcome == PairingOutcome.Accepted)
            {
                await RefreshTrustedDevicesAsync();
            }
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Pairing with {DeviceName} ({DeviceId}) threw unexpectedly", device.DeviceName, device.DeviceId);
            this.PairingStatusMessage = $"Pairing failed: {ex.Message}";
        }
        finally
        {
            // Keeps the final status visible for 2.5 seconds, even after an exception. The command
            // is still running during this pause, so another pairing cannot start yet.
            await Task.Delay(System.TimeSpan.FromSeconds(2.5));
            this.IsPairing = false;
        }
    }

    [RelayCommand]
    private async Task AcceptIncomingAsync()
    {
        // The accept and reject commands do nothing when no request is pending.
        if (this.IncomingRequest is null)
        {
            return;
        }

        try
        {
            await this.IncomingRequest.AcceptAsync();
            await RefreshTrustedDevicesAsync();
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Accepting an incoming pairing request threw unexpectedly");
        }
        finally
        {
            // Cleared even when accepting fails, so a failed request is not offered again.
            this.IncomingRequest = null;
        }
    }

    [RelayCommand]
    private async Task RejectIncomingAsync()
    {
        if (this.IncomingRequest is null)
        {
            return;
        }

        try
        {
            // Rejecting does not reload the trusted list, because no trust was added.
            await this.IncomingRequest.RejectAsync();
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Rejecting an incoming pairing request threw unexpectedly");
        }
        finally
        {
            this.IncomingRequest = null;
        }
    }

    [RelayCommand]
    private async Task SyncNowAsync(TrustRecord device)
    {
        try
        {
            // Failures are only logged; the screen shows nothing.
            await _bridgeService.RequestSyncAsync(device.DeviceId);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Sync with {DeviceName} ({DeviceId}) threw unexpectedly", device.DeviceName, device.DeviceId);
        }
    }

    [RelayCommand]
    private async Task UnpairAsync(TrustRecord device)
    {
        try
        {
            await _bridgeService.UnpairAsync(device.DeviceId);
            await RefreshTrustedDevicesAsync();
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Unpairing {DeviceName} ({DeviceId}) threw unexpectedly", device.DeviceName, device.DeviceId);
        }
    }

    [RelayCommand]
    private async Task ForgetAsync(TrustRecord device)
    {
        try
        {
            // Forget first unpairs and then deletes the stored device record. If unpairing throws,
            // the record is kept and the list is not reloaded.
            await _bridgeService.UnpairAsync(device.DeviceId);
            await _deviceRepository.DeleteAsync(device.DeviceId);
            await RefreshTrustedDevicesAsync();
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Forgetting {DeviceName} ({DeviceId}) threw unexpectedly", device.DeviceName, device.DeviceId);
        }
    }

    public void Dispose()
    {
        // Detaching first stops new requests from arriving while the timer is being disposed.
        _pairingService.PairingRequested -= OnPairingRequested;
        _autoRefreshTimer.Dispose();
    }
}
