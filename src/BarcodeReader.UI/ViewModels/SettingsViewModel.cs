using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;
using BarcodeReader.UI.Theming;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;

namespace BarcodeReader.UI.ViewModels;

/// <summary>
/// Surfaces the app's configurable settings grouped by the categories shown
/// on the Settings page: General (scanner, appearance, history),
/// Connectivity (LAN, Bluetooth, auto-connect/-sync) and Privacy. Every
/// change is saved immediately; nothing has session state or is lost when
/// leaving and coming back to the page.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    private readonly ISettingsService _settingsService;
    private readonly IThemeService _themeService;
    private readonly IHistoryService _historyService;
    private readonly IBridgeService _bridgeService;
    private readonly IAutoTypeService _autoTypeService;

    [ObservableProperty]
    private bool _flashEnabled;

    [ObservableProperty]
    private bool _soundEnabled;

    [ObservableProperty]
    private bool _autoSave;

    [ObservableProperty]
    private bool _preventDuplicateScans;

    [ObservableProperty]
    private AppTheme _theme;

    [ObservableProperty]
    private bool _lanEnabled;

    [ObservableProperty]
    private bool _bluetoothEnabled;

    [ObservableProperty]
    private bool _autoConnect;

    [ObservableProperty]
    private bool _autoSync;

    [ObservableProperty]
    private bool _localOnly = true;

    [ObservableProperty]
    private bool _allowSharing = true;

    [ObservableProperty]
    private bool _autoTypeEnabled;

    [ObservableProperty]
    private RunningAppInfo? _autoTypeTarget;

    [ObservableProperty]
    private AutoTypeTrailingKey _autoTypeTrailingKey = AutoTypeTrailingKey.Enter;

    [ObservableProperty]
    private string? _autoTypeStatusMessage;

    /// <summary>Fresh snapshot of user-facing top-level windows, available to pick as the delivery target.</summary>
    public ObservableCollection<RunningAppInfo> RunningApplications { get; } = new();

    /// <summary>
    /// Starts true so that the property assignments made while loading fire the generated change
    /// handlers without saving or reconnecting; LoadAsync clears it once loading ends, even when a
    /// read fails.
    /// </summary>
    private bool _isLoading = true;

    /// <summary>
    /// The entry shown for a saved target that is not running, labelled in place of a window title,
    /// and the title hint saved with it, which saving keeps.
    /// </summary>
    private (RunningAppInfo Entry, string? TitleHint)? _notRunningTarget;

    public SettingsViewModel(
        ISettingsService settingsService,
        IThemeService themeService,
        IHistoryService historyService,
        IBridgeService bridgeService,
        IAutoTypeService autoTypeService)
    {
        _settingsService = settingsService;
        _themeService = themeService;
        _historyService = historyService;
        _bridgeService = bridgeService;
        _autoTypeService = autoTypeService;

        _autoTypeService.DeliveryAttempted += OnAutoTypeDeliveryAttempted;

        // Runs before LoadAsync so the saved auto-type target can be matched against the current
        // window snapshot instead of always being shown as not running.
        RefreshRunningApplications();
        // Fire-and-forget: LoadAsync logs a failed settings read itself and still ends loading, so
        // later changes are saved.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var scanner = await _settingsService.GetScannerSettingsAsync();
            FlashEnabled = scanner.FlashEnabled;
            SoundEnabled = scanner.SoundEnabled;
            AutoSave = scanner.AutoSave;
            // Only on/off is exposed; any positive window, whether 1 or 30 seconds, reads as enabled
            // and is saved back as 5 seconds.
            PreventDuplicateScans = scanner.DuplicateScanWindowSeconds > 0;

            var appearance = await _settingsService.GetAppearanceSettingsAsync();
            Theme = appearance.Theme;

            var bridge = await _settingsService.GetBridgeSettingsAsync();
            LanEnabled = bridge.LanEnabled;
            BluetoothEnabled = bridge.BluetoothEnabled;
            AutoConnect = bridge.AutoConnect;
            AutoSync = bridge.AutoSync;

            var privacy = await _settingsService.GetPrivacySettingsAsync();
            LocalOnly = privacy.LocalOnly;
            AllowSharing = privacy.AllowSharing;

            var autoType = await _settingsService.GetAutoTypeSettingsAsync();
            AutoTypeTrailingKey = autoType.TrailingKey;
            if (!string.IsNullOrWhiteSpace(autoType.TargetProcessName))
            {
                var match = RunningApplications.FirstOrDefault(a =>
                    string.Equals(a.ProcessName, autoType.TargetProcessName, StringComparison.OrdinalIgnoreCase));
                // Keep the saved target selectable even before/after refreshing
                // the snapshot, so Settings always shows what is configured.
                AutoTypeTarget = match ?? new RunningAppInfo(autoType.TargetProcessName, "(not currently running)");
                if (match is null)
                {
                    _notRunningTarget = (AutoTypeTarget, autoType.TargetWindowTitleHint);
                    RunningApplications.Insert(0, AutoTypeTarget);
                }
            }
            // Assigned after the target so the enabled flag never applies to a stale or missing
            // selection while loading.
            AutoTypeEnabled = autoType.IsEnabled;
        }
        catch (Exception ex)
        {
            // The sections not read show their defaults; a change saves what is shown.
            Log.Error(ex, "Loading settings failed");
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void SaveScanner()
    {
        if (_isLoading)
        {
            return;
        }

        // Each save writes the whole section from the current properties, so toggling one option
        // also persists the others as they stand.
        _ = _settingsService.SaveScannerSettingsAsync(new ScannerSettings
        {
            FlashEnabled = FlashEnabled,
            SoundEnabled = SoundEnabled,
            AutoSave = AutoSave,
            DuplicateScanWindowSeconds = PreventDuplicateScans ? 5 : 0,
        });
    }

    partial void OnFlashEnabledChanged(bool value) => SaveScanner();

    partial void OnSoundEnabledChanged(bool value) => SaveScanner();

    partial void OnAutoSaveChanged(bool value) => SaveScanner();

    partial void OnPreventDuplicateScansChanged(bool value) => SaveScanner();

    partial void OnThemeChanged(AppTheme value)
    {
        // Applied even while loading, unlike the save below, so the stored theme takes effect as
        // soon as it is read.
        _themeService.ApplyTheme(value);
        if (_isLoading)
        {
            return;
        }

        _ = _settingsService.SaveAppearanceSettingsAsync(new AppearanceSettings { Theme = value });
    }

    private void SaveBridge()
    {
        if (_isLoading)
        {
            return;
        }

        _ = _settingsService.SaveBridgeSettingsAsync(new BridgeSettings
        {
            LanEnabled = LanEnabled,
            BluetoothEnabled = BluetoothEnabled,
            AutoConnect = AutoConnect,
            AutoSync = AutoSync,
        });
    }

    partial void OnLanEnabledChanged(bool value)
    {
        // Persists first; the live LAN switch below is skipped during load so reading settings
        // never starts or stops a connection.
        SaveBridge();
        if (_isLoading)
        {
            return;
        }

        // Enable and disable are not awaited, so quick toggles can overlap and their failures are
        // not surfaced here.
        _ = value ? _bridgeService.EnableLanAsync() : _bridgeService.DisableLanAsync();
    }

    partial void OnBluetoothEnabledChanged(bool value)
    {
        SaveBridge();
        if (_isLoading)
        {
            return;
        }

        _ = value ? _bridgeService.EnableBluetoothAsync() : _bridgeService.DisableBluetoothAsync();
    }

    partial void OnAutoConnectChanged(bool value) => SaveBridge();

    partial void OnAutoSyncChanged(bool value) => SaveBridge();

    private void SavePrivacy()
    {
        if (_isLoading)
        {
            return;
        }

        _ = _settingsService.SavePrivacySettingsAsync(new PrivacySettings
        {
            LocalOnly = LocalOnly,
            AllowSharing = AllowSharing,
        });
    }

    partial void OnLocalOnlyChanged(bool value) => SavePrivacy();

    partial void OnAllowSharingChanged(bool value) => SavePrivacy();

    [RelayCommand]
    private Task ClearHistoryAsync() => _historyService.DeleteAllAsync();

    [RelayCommand]
    private async Task ExportHistoryAsync()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV file (*.csv)|*.csv",
            FileName = "scan-history.csv",
        };

        if (dialog.ShowDialog() == true)
        {
            await _historyService.ExportAsync(HistoryExportFormat.Csv, dialog.FileName);
        }
    }

    partial void OnAutoTypeEnabledChanged(bool value) => SaveAutoType();

    partial void OnAutoTypeTargetChanged(RunningAppInfo? value) => SaveAutoType();

    partial void OnAutoTypeTrailingKeyChanged(AutoTypeTrailingKey value) => SaveAutoType();

    private void SaveAutoType()
    {
        if (_isLoading)
        {
            return;
        }

        // Clears any previous test result, which may no longer describe the new configuration.
        AutoTypeStatusMessage = null;

        _ = _settingsService.SaveAutoTypeSettingsAsync(new AutoTypeSettings
        {
            IsEnabled = AutoTypeEnabled,
            TargetProcessName = AutoTypeTarget?.ProcessName,
            TargetWindowTitleHint = _notRunningTarget is { } notRunning && notRunning.Entry == AutoTypeTarget
                ? notRunning.TitleHint
                : AutoTypeTarget?.WindowTitle,
            TrailingKey = AutoTypeTrailingKey,
        });
    }

    [RelayCommand]
    private void RefreshRunningApplications()
    {
        // Captured before Clear, since the selection refers to an item of the old snapshot.
        var previousSelection = AutoTypeTarget;
        RunningApplications.Clear();
        foreach (var app in _autoTypeService.GetRunningApplications())
        {
            RunningApplications.Add(app);
        }

        if (previousSelection is null)
        {
            return;
        }

        var match = RunningApplications.FirstOrDefault(a =>
            string.Equals(a.ProcessName, previousSelection.ProcessName, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            // Reselects the equivalent entry from the new snapshot so the selected item is one of
            // the listed items; matching is by process name, ignoring case.
            AutoTypeTarget = match;
        }
        else
        {
            // Preserve the configured target even if it is not currently running, and select it
            // again, since clearing the list cleared the bound selection.
            RunningApplications.Insert(0, previousSelection);
            AutoTypeTarget = previousSelection;
        }
    }

    [RelayCommand]
    private async Task SendAutoTypeTestAsync()
    {
        // Stays shown until DeliveryAttempted fires; if the service never raises it, this message
        // is not replaced.
        AutoTypeStatusMessage = "Sending test value…";
        // The outcome is reported through DeliveryAttempted, which resolves
        // the status message (success, or the specific failure reason).
        await _autoTypeService.SendTestValueAsync();
    }

    private void OnAutoTypeDeliveryAttempted(object? sender, AutoTypeDeliveryResult result)
    {
        // The event can arrive off the UI thread, so the bound property is set through the
        // dispatcher; if there is no current application the update is dropped.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            AutoTypeStatusMessage = result.Success ? "Delivered." : $"Failed: {result.FailureReason}");
    }

    public void Dispose()
    {
        // Unsubscribing stops the service, which can outlive this view model, from keeping it
        // alive and updating a discarded status message.
        _autoTypeService.DeliveryAttempted -= OnAutoTypeDeliveryAttempted;
    }
}
