using BarcodeReader.Application.Ports;
using BarcodeReader.Core;

namespace BarcodeReader.Bridge.Sync;

/// <summary>
/// Applies what a peer sends to the local history: a tombstone always wins over a scan, and
/// otherwise the newer change wins.
/// </summary>
public sealed class ConflictResolver
{
    private readonly IScanRepository _scanRepository;

    public ConflictResolver(IScanRepository scanRepository) => _scanRepository = scanRepository;

    /// <summary>
    /// Stores the incoming scan unless it was deleted here or the stored copy was modified later.
    /// </summary>
    public async Task ApplyScanResultAsync(ScanResult scan, CancellationToken cancellationToken = default)
    {
        if (await _scanRepository.GetTombstoneAsync(scan.ScanId, cancellationToken) is not null)
            return;
        var stored = await _scanRepository.GetByIdAsync(scan.ScanId, cancellationToken);
        if (stored is not null && stored.ModifiedAtUtc > scan.ModifiedAtUtc)
            return;
        await _scanRepository.UpsertAsync(scan, cancellationToken);
    }

    /// <summary>
    /// Returns false when the scan is not stored yet, so the caller can hold the change; otherwise
    /// applies it unless the stored favourite state was changed later.
    /// </summary>
    public async Task<bool> ApplyFavoriteChangeAsync(Guid scanId, bool isFavorite, DateTime changedAtUtc, CancellationToken cancellationToken = default)
    {
        var stored = await _scanRepository.GetByIdAsync(scanId, cancellationToken);
        if (stored is null)
            return false;
        if (stored.FavoriteChangedAtUtc is not { } storedChange || storedChange <= changedAtUtc)
            await _scanRepository.SetFavoriteAsync(scanId, isFavorite, changedAtUtc, cancellationToken);
        return true;
    }

    public Task ApplyTombstoneAsync(Tombstone tombstone, CancellationToken cancellationToken = default) =>
        _scanRepository.DeleteAsync(tombstone.ScanId, tombstone.DeletedAtUtc, cancellationToken);
}
