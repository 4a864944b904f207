using BarcodeReader.Application.Ports;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// Types into the saved AutoType target: the test value on request, and each decoded scan's value
/// while AutoType is enabled. Every attempt is reported through DeliveryAttempted.
/// </summary>
public sealed class AutoTypeService : IAutoTypeService
{
    private const string TestValue = "BarcodeReader AutoType test";

    private readonly IKeyboardInjector _keyboardInjector;
    private readonly ISettingsService _settingsService;

    public AutoTypeService(IKeyboardInjector keyboardInjector, ISettingsService settingsService, IScannerService scannerService)
    {
        _keyboardInjector = keyboardInjector;
        _settingsService = settingsService;
        // The task is discarded, so the scanner never waits on typing, and an exception thrown in
        // TypeScanAsync is not seen by the event's raiser.
        scannerService.ScanDecoded += (_, scan) => _ = TypeScanAsync(scan);
    }

    public event EventHandler<AutoTypeDeliveryResult>? DeliveryAttempted;

    public IReadOnlyList<RunningAppInfo> GetRunningApplications() => _keyboardInjector.GetRunningApplications();

    public async Task<AutoTypeDeliveryResult> SendTestValueAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settingsService.GetAutoTypeSettingsAsync(cancellationToken);
        return await DeliverAsync(settings, TestValue, cancellationToken);
    }

    private async Task TypeScanAsync(ScanResult scan)
    {
        // Settings are read on every scan, so toggling AutoType or changing the target takes
        // effect from the next scan with no restart.
        var settings = await _settingsService.GetAutoTypeSettingsAsync();
        if (settings.IsEnabled)
            await DeliverAsync(settings, scan.RawValue, CancellationToken.None);
    }

    private async Task<AutoTypeDeliveryResult> DeliverAsync(AutoTypeSettings settings, string text, CancellationToken cancellationToken)
    {
        // A blank target fails without calling the injector, but the failure is still raised
        // through DeliveryAttempted like any other attempt.
        var result = string.IsNullOrWhiteSpace(settings.TargetProcessName)
            ? AutoTypeDeliveryResult.Failed("No AutoType target application is selected.")
            : await _keyboardInjector.TypeIntoAsync(
                settings.TargetProcessName,
                string.IsNullOrEmpty(settings.TargetWindowTitleHint) ? null : settings.TargetWindowTitleHint,
                text,
                settings.TrailingKey,
                cancellationToken);
        DeliveryAttempted?.Invoke(this, result);
        return result;
    }
}
