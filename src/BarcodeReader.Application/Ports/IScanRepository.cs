using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Ports;

/// <summary>
/// Persistence port for the scan-history aggregate. All
/// reads exclude tombstoned (soft-deleted) rows by default; only the
/// sync-merge queries (<see cref="GetChangedSinceAsync"/>,
/// <see cref="GetTombstonesSinceAsync"/>) deliberately see them.
/// </summary>
public interface IScanRepository
{
    /// <summary>Returns <c>null</c> when the scan does not exist or is tombstoned.</summary>
    Task<ScanResult?> GetByIdAsync(Guid scanId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies the HistoryQuery filters, sort and Offset/Limit paging; tombstoned rows are
    /// excluded, as for every read except the two sync-merge queries.
    /// </summary>
    Task<IReadOnlyList<ScanResult>> QueryAsync(HistoryQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Insert, or replace by primary key (<see cref="ScanResult.ScanId"/>).
    /// </summary>
    Task UpsertAsync(ScanResult scan, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tombstones the scan rather than removing the row
    /// (<paramref name="deletedAtUtc"/> is supplied by the caller).
    /// </summary>
    Task DeleteAsync(Guid scanId, DateTime deletedAtUtc, CancellationToken cancellationToken = default);

    /// <summary>Tombstones every scan.</summary>
    Task DeleteAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller supplies changedAtUtc, just as DeleteAsync's caller supplies deletedAtUtc.
    /// </summary>
    Task SetFavoriteAsync(
        Guid scanId,
        bool isFavorite,
        DateTime changedAtUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether a non-tombstoned scan with the same raw value exists at or
    /// after <paramref name="sinceUtc"/>.
    /// </summary>
    Task<bool> ExistsRecentDuplicateAsync(
        string rawValue,
        DateTime sinceUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Scans (including tombstones — sync propagates deletes as well as
    /// edits) changed strictly after <paramref name="sinceUtc"/>;
    /// <c>null</c> returns everything.
    /// </summary>
    Task<IReadOnlyList<ScanResult>> GetChangedSinceAsync(
        DateTime? sinceUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// One of the two sync-merge queries that deliberately see tombstoned rows; sinceUtc is
    /// nullable here too, as in GetChangedSinceAsync.
    /// </summary>
    Task<IReadOnlyList<Tombstone>> GetTombstonesSinceAsync(
        DateTime? sinceUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reaches the tombstone of one deleted scan, which GetByIdAsync hides by returning null.
    /// </summary>
    Task<Tombstone?> GetTombstoneAsync(Guid scanId, CancellationToken cancellationToken = default);
}
