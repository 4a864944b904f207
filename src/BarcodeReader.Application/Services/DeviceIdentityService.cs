using System.Reflection;
using System.Text.Json;
using BarcodeReader.Application.Ports;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// Keeps this device's identity as JSON in the settings store; it is generated once, on the first
/// call, and read back from then on.
/// </summary>
public sealed class DeviceIdentityService : IDeviceIdentityService
{
    private const string IdentityKey = "DeviceIdentity";

    private readonly ISettingsRepository _settingsRepository;
    /// <summary>
    /// Serialises the first load so concurrent first callers get the same generated id.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DeviceIdentity? _identity;

    public DeviceIdentityService(ISettingsRepository settingsRepository) => _settingsRepository = settingsRepository;

    public async Task<DeviceIdentity> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_identity is not null)
                return _identity;

            var json = await _settingsRepository.GetAsync(IdentityKey, cancellationToken);
            _identity = json is null ? null : JsonSerializer.Deserialize<DeviceIdentity>(json);
            if (_identity is null)
            {
                _identity = new DeviceIdentity
                {
                    DeviceId = Guid.NewGuid(),
                    DeviceName = Environment.MachineName,
                    Platform = "windows",
                    ApplicationVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0",
                    BridgeProtocolVersion = "1.0",
                };
                await _settingsRepository.SetAsync(IdentityKey, JsonSerializer.Serialize(_identity), cancellationToken);
            }
            return _identity;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetDeviceNameAsync(string name, CancellationToken cancellationToken = default)
    {
        var renamed = await GetOrCreateAsync(cancellationToken) with { DeviceName = name };
        await _settingsRepository.SetAsync(IdentityKey, JsonSerializer.Serialize(renamed), cancellationToken);
        _identity = renamed;
    }
}
