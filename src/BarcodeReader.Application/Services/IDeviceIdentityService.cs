using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// Durable local device identity for bridge/pairing/sync features.
/// Identity is generated/loaded
/// independently of history, so pairing works even when no scan has ever been
/// saved locally.
/// </summary>
public interface IDeviceIdentityService
{
    /// <summary>
    /// Returns the existing identity, or generates and persists a new one on
    /// first launch.
    /// </summary>
    Task<DeviceIdentity> GetOrCreateAsync(CancellationToken cancellationToken = default);

    /// <summary>Updates the persisted device display name.</summary>
    Task SetDeviceNameAsync(string name, CancellationToken cancellationToken = default);
}
