using System.Threading;
using System.Threading.Tasks;

namespace BarcodeReader.Application.Ports;

/// <summary>
/// Non-secret settings persistence.
/// </summary>
/// <remarks>
/// Values are stored as JSON text keyed by a stable string key. Secrets never
/// go through here — <see cref="ISecretStore"/> only.
/// </remarks>
public interface ISettingsRepository
{
    /// <summary>
    /// Returns stored JSON text, not a typed value; decoding is up to the caller.
    /// </summary>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// valueJson must already be serialized JSON text.
    /// </summary>
    Task SetAsync(string key, string valueJson, CancellationToken cancellationToken = default);
}
