using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>Sort order of a history query.</summary>
public enum HistorySortOrder
{
    /// <summary>
    /// The default SortOrder of a HistoryQuery.
    /// </summary>
    NewestFirst,
    OldestFirst
}

/// <summary>
/// File format written by IHistoryService.ExportAsync.
/// </summary>
public enum HistoryExportFormat
{
    Csv,
    Json
}

/// <summary>
/// Persistence/query/management contract for scan history.
/// </summary>
public interface IHistoryService
{
    /// <summary>
    /// HistoryQuery defaults to newest first with no paging (Skip and Take unset); for example, the
    /// third page of 100 rows is Skip 200, Take 100.
    /// </summary>
    Task<IReadOnlyList<ScanResult>> QueryAsync(
        HistoryQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>Returns <c>null</c> when not found (or tombstoned).</summary>
    Task<ScanResult?> GetByIdAsync(Guid scanId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the stored ScanResult; use the returned instance rather than the argument
    /// afterwards.
    /// </summary>
    Task<ScanResult> AddAsync(ScanResult scan, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike IScanRepository.DeleteAsync, the caller passes no deletion timestamp.
    /// </summary>
    Task DeleteAsync(Guid scanId, CancellationToken cancellationToken = default);

    /// <summary>Tombstones every scan.</summary>
    Task DeleteAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike IScanRepository.SetFavoriteAsync, the caller passes no change timestamp.
    /// </summary>
    Task SetFavoriteAsync(
        Guid scanId,
        bool isFavorite,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports the filtered/sorted set to
    /// <paramref name="filePath"/>; returns that same path on success.
    /// </summary>
    Task<string> ExportAsync(
        HistoryExportFormat format,
        string filePath,
        HistoryQuery? query = null,
        CancellationToken cancellationToken = default);
}
