/*
 * Holds one scan result and an optional sender device name for a shared detail pane, with commands
 * to copy, open, call, email, share, favorite or delete it. Load and Clear always set or reset
 * both properties together, and every command returns early when no scan is loaded. Open, Call and
 * EmailAction act only on scans of their matching result type and hand a string to the shell's
 * default handler. DeleteAsync clears the pane before raising Deleted, and the history lists
 * handle that event by refreshing.
 */
using System.Diagnostics;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BarcodeReader.UI.ViewModels;

/// <summary>
/// Shared detail pane for a single scan result; reused by <see cref="ScanViewModel"/>,
/// <see cref="HistoryViewModel"/> and <see cref="FavoritesViewModel"/>.
/// </summary>
public sealed partial class ScanResultDetailViewModel : ObservableObject
{
    private readonly IHistoryService _historyService;
    private readonly IBridgeService _bridgeService;

    [ObservableProperty]
    private ScanResult? _scan;

    [ObservableProperty]
    private string? _receivedFromDeviceName;

    /// <summary>
    /// Raised only after a successful delete and after the pane is cleared, so handlers see Scan as
    /// null.
    /// </summary>
    public event EventHandler? Deleted;

    public ScanResultDetailViewModel(IHistoryService historyService, IBridgeService bridgeService)
    {
        _historyService = historyService;
        _bridgeService = bridgeService;
    }

    /// <summary>
    /// The device name defaults to null, so a load without one also clears the name left from the
    /// previous scan.
    /// </summary>
    public void Load(ScanResult scan, string? receivedFromDeviceName = null)
    {
        Scan = scan;
        ReceivedFromDeviceName = receivedFromDeviceName;
    }

    public void Clear()
    {
        Scan = null;
        ReceivedFromDeviceName = null;
    }

    [RelayCommand]
    private void Copy()
    {
        if (Scan is null)
        {
            return;
        }
        System.Windows.Clipboard.SetText(Scan.RawValue);
    }

    [RelayCommand]
    private void Open()
    {
        if (Scan?.ResultType.Value is not "url")
        {
            return;
        }
        // The value is trimmed first, and only absolute http or https URIs are launched; relative
        // text or any other scheme is ignored.
        if (!Uri.TryCreate(Scan.RawValue.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    [RelayCommand]
    private void Call()
    {
        if (Scan?.ResultType.Value is not "phone")
        {
            return;
        }
        // A phone value is already a tel: link; it goes as it is to the system's default handler.
        Process.Start(new ProcessStartInfo(Scan.RawValue) { UseShellExecute = true });
    }

    [RelayCommand]
    private void EmailAction()
    {
        if (Scan?.ResultType.Value is not "email")
        {
            return;
        }
        // The prefix check ignores case, so a value already starting with "MAILTO:" is kept as is,
        // while a bare address gains the mailto: prefix.
        var target = Scan.RawValue.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            ? Scan.RawValue
            : $"mailto:{Scan.RawValue}";
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task ShareAsync()
    {
        if (Scan is null)
        {
            return;
        }

        var trusted = _bridgeService.TrustedDevices;
        if (trusted.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "No paired devices yet. Go to Connected Devices to discover and pair one, then share again.",
                "No paired devices",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        var failures = new List<string>();
        // Devices are tried one at a time in order, and a failure on one is recorded without
        // stopping the rest.
        foreach (var device in trusted)
        {
            var result = await _bridgeService.ShareScanAsync(Scan, device.DeviceId);
            if (!result.Success)
            {
                failures.Add($"{device.DeviceName}: {result.Reason ?? "unknown error"}");
            }
        }

        // The success message names the device when there is one and gives a count otherwise. Any
        // failure shows only the failure list, even if some devices succeeded.
        if (failures.Count == 0)
        {
            System.Windows.MessageBox.Show(
                trusted.Count == 1 ? $"Shared with {trusted[0].DeviceName}." : $"Shared with {trusted.Count} paired devices.",
                "Shared",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        else
        {
            System.Windows.MessageBox.Show(
                "Couldn't share with:\n" + string.Join("\n", failures),
                "Share failed",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task ToggleFavoriteAsync()
    {
        if (Scan is null)
        {
            return;
        }
        var newState = !Scan.IsFavorite;
        await _historyService.SetFavoriteAsync(Scan.ScanId, newState);
        // The with expression builds a new instance, so assigning it changes the property and
        // refreshes the pane. This runs only after the service call succeeds.
        Scan = Scan with { IsFavorite = newState };
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (Scan is null)
        {
            return;
        }
        // If the delete throws, Clear and Deleted are skipped and the pane keeps showing the scan.
        await _historyService.DeleteAsync(Scan.ScanId);
        Clear();
        Deleted?.Invoke(this, EventArgs.Empty);
    }
}
