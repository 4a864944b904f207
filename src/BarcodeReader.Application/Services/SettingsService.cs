/*
 * Stores each settings group as a JSON string under its own fixed key in a settings repository,
 * using default System.Text.Json options rather than the metadata ones. Reads give a new default
 * instance when nothing is stored; saving the appearance group also raises AppearanceChanged.
 */
using System.Text.Json;
using BarcodeReader.Application.Ports;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

public sealed class SettingsService : ISettingsService
{
    private readonly ISettingsRepository _repository;

    /// <summary>
    /// Stored values are found only by these keys; changing one makes reads fall back to defaults
    /// for data saved under the old key.
    /// </summary>
    private const string ScannerKey = "ScannerSettings";
    private const string AppearanceKey = "AppearanceSettings";
    private const string BridgeKey = "BridgeSettings";
    private const string HistoryKey = "HistorySettings";
    private const string PrivacyKey = "PrivacySettings";
    private const string AutoTypeKey = "AutoTypeSettings";

    public SettingsService(ISettingsRepository repository) => _repository = repository;

    public event EventHandler<AppearanceSettings>? AppearanceChanged;

    /// <summary>
    /// Each group's default comes from its parameterless constructor.
    /// </summary>
    public Task<ScannerSettings> GetScannerSettingsAsync(CancellationToken cancellationToken = default) =>
        GetOrDefaultAsync(ScannerKey, static () => new ScannerSettings(), cancellationToken);

    public Task SaveScannerSettingsAsync(ScannerSettings settings, CancellationToken cancellationToken = default) =>
        SaveAsync(ScannerKey, settings, cancellationToken);

    public Task<AppearanceSettings> GetAppearanceSettingsAsync(CancellationToken cancellationToken = default) =>
        GetOrDefaultAsync(AppearanceKey, static () => new AppearanceSettings(), cancellationToken);

    /// <summary>
    /// Listeners hear of the change only after the save has finished; if the save throws, no event
    /// is raised.
    /// </summary>
    public async Task SaveAppearanceSettingsAsync(AppearanceSettings settings, CancellationToken cancellationToken = default)
    {
        await SaveAsync(AppearanceKey, settings, cancellationToken);
        AppearanceChanged?.Invoke(this, settings);
    }

    public Task<BridgeSettings> GetBridgeSettingsAsync(CancellationToken cancellationToken = default) =>
        GetOrDefaultAsync(BridgeKey, static () => new BridgeSettings(), cancellationToken);

    public Task SaveBridgeSettingsAsync(BridgeSettings settings, CancellationToken cancellationToken = default) =>
        SaveAsync(BridgeKey, settings, cancellationToken);

    public Task<HistorySettings> GetHistorySettingsAsync(CancellationToken cancellationToken = default) =>
        GetOrDefaultAsync(HistoryKey, static () => new HistorySettings(), cancellationToken);

    public Task SaveHistorySettingsAsync(HistorySettings settings, CancellationToken cancellationToken = default) =>
        SaveAsync(HistoryKey, settings, cancellationToken);

    public Task<PrivacySettings> GetPrivacySettingsAsync(CancellationToken cancellationToken = default) =>
        GetOrDefaultAsync(PrivacyKey, static () => new PrivacySettings(), cancellationToken);

    public Task SavePrivacySettingsAsync(PrivacySettings settings, CancellationToken cancellationToken = default) =>
        SaveAsync(PrivacyKey, settings, cancellationToken);

    public Task<AutoTypeSettings> GetAutoTypeSettingsAsync(CancellationToken cancellationToken = default) =>
        GetOrDefaultAsync(AutoTypeKey, static () => new AutoTypeSettings(), cancellationToken);

    public Task SaveAutoTypeSettingsAsync(AutoTypeSettings settings, CancellationToken cancellationToken = default) =>
        SaveAsync(AutoTypeKey, settings, cancellationToken);

    /// <summary>
    /// A missing key or stored JSON "null" gives fallback(); JSON that cannot be read as T throws
    /// JsonException to the caller.
    /// </summary>
    private async Task<T> GetOrDefaultAsync<T>(string key, Func<T> fallback, CancellationToken cancellationToken)
    {
        var json = await _repository.GetAsync(key, cancellationToken);
        if (json is null)
            return fallback();
        return JsonSerializer.Deserialize<T>(json) ?? fallback();
    }

    /// <summary>
    /// Serializes the whole settings object into one string stored under the group's key.
    /// </summary>
    private Task SaveAsync<T>(string key, T value, CancellationToken cancellationToken) =>
        _repository.SetAsync(key, JsonSerializer.Serialize(value), cancellationToken);
}
