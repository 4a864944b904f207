using System.Collections.Concurrent;

namespace BarcodeReader.Bridge.Sync;

/// <summary>
/// A favourite change held until its scan arrives.
/// </summary>
public sealed record PendingFavorite(bool IsFavorite, DateTime ModifiedAtUtc);

/// <summary>
/// Holds favourite changes for scans not stored yet, keeping only the latest change per scan.
/// </summary>
public sealed class PendingFavoriteBuffer
{
    private readonly ConcurrentDictionary<Guid, PendingFavorite> _pending = new();

    public void Hold(Guid scanId, bool isFavorite, DateTime changedAtUtc)
    {
        var change = new PendingFavorite(isFavorite, changedAtUtc);
        _pending.AddOrUpdate(scanId, change, (_, held) => held.ModifiedAtUtc > changedAtUtc ? held : change);
    }

    /// <summary>
    /// Removes and returns the held change, or null when there is none.
    /// </summary>
    public PendingFavorite? TryTake(Guid scanId) => _pending.TryRemove(scanId, out var change) ? change : null;
}
