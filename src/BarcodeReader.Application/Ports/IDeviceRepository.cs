using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Ports;

/// <summary>
/// Persistence port for the <see cref="KnownDevice"/> referential table.
/// </summary>
public interface IDeviceRepository
{
    /// <summary>
    /// Every KnownDevice row in the referential table.
    /// </summary>
    Task<IReadOnlyList<KnownDevice>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns <c>null</c> when no referential row exists for <paramref name="deviceId"/>.</summary>
    Task<KnownDevice?> GetByIdAsync(Guid deviceId, CancellationToken cancellationToken = default);

    /// <summary>Insert, or replace by primary key (the device's own <c>DeviceId</c>).</summary>
    Task UpsertAsync(KnownDevice device, CancellationToken cancellationToken = default);

    /// <summary>
    /// Keyed by the same DeviceId that UpsertAsync uses as the primary key.
    /// </summary>
    Task DeleteAsync(Guid deviceId, CancellationToken cancellationToken = default);
}
