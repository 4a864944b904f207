using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Ports;

/// <summary>
/// Persistence port for the durable offline sync queue.
/// </summary>
public interface ISyncQueueRepository
{
    /// <summary>Returns the new row's id.</summary>
    Task<long> EnqueueAsync(SyncQueueItem item, CancellationToken cancellationToken = default);

    /// <summary>
    /// Items still waiting in the durable offline queue.
    /// </summary>
    Task<IReadOnlyList<SyncQueueItem>> GetPendingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// queueId is the row id that EnqueueAsync returned for that item.
    /// </summary>
    Task UpdateStatusAsync(
        long queueId,
        SyncQueueStatus status,
        CancellationToken cancellationToken = default);
}
