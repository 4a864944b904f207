/*
 * Declares the typed settings facade as six get/save pairs, one pair per settings slice: scanner,
 * appearance, bridge, history, privacy and AutoType. Every call is asynchronous, takes an optional
 * cancellation token and works with a whole slice object, plus one event for appearance changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// Typed app-settings facade, grouped by <c>BarcodeReader.Core</c>'s own
/// setting slices.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Each Get is paired with the Save that follows it and uses the same slice type, so a caller
    /// reads a slice, changes it and writes the whole slice back.
    /// </summary>
    Task<ScannerSettings> GetScannerSettingsAsync(CancellationToken cancellationToken = default);

    Task SaveScannerSettingsAsync(ScannerSettings settings, CancellationToken cancellationToken = default);

    Task<AppearanceSettings> GetAppearanceSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Appearance is the only slice with a change event, AppearanceChanged, which is declared at
    /// the end of the interface.
    /// </summary>
    Task SaveAppearanceSettingsAsync(AppearanceSettings settings, CancellationToken cancellationToken = default);

    Task<BridgeSettings> GetBridgeSettingsAsync(CancellationToken cancellationToken = default);

    Task SaveBridgeSettingsAsync(BridgeSettings settings, CancellationToken cancellationToken = default);

    Task<HistorySettings> GetHistorySettingsAsync(CancellationToken cancellationToken = default);

    Task SaveHistorySettingsAsync(HistorySettings settings, CancellationToken cancellationToken = default);

    Task<PrivacySettings> GetPrivacySettingsAsync(CancellationToken cancellationToken = default);

    Task SavePrivacySettingsAsync(PrivacySettings settings, CancellationToken cancellationToken = default);

    Task<AutoTypeSettings> GetAutoTypeSettingsAsync(CancellationToken cancellationToken = default);

    Task SaveAutoTypeSettingsAsync(AutoTypeSettings settings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised when appearance settings change — the UI adapter consumes this
    /// to retheme.
    /// </summary>
    event EventHandler<AppearanceSettings>? AppearanceChanged;
}
