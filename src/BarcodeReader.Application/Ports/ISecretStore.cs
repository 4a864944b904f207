using System.Threading;
using System.Threading.Tasks;

namespace BarcodeReader.Application.Ports;

/// <summary>
/// Secret storage, kept apart from ordinary settings.
/// </summary>
public interface ISecretStore
{
    /// <summary>Returns <c>null</c> when no secret exists under <paramref name="key"/>.</summary>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Secrets are stored here only, never through ISettingsRepository.
    /// </summary>
    Task SetAsync(string key, string secret, CancellationToken cancellationToken = default);

    /// <summary>
    /// Once removed, GetAsync for the same key yields null.
    /// </summary>
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
