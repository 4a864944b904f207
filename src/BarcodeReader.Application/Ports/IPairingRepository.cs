using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Ports;

/// <summary>
/// Persistence port for the pairing trust store: one
/// <see cref="TrustRecord"/> per known peer.
/// </summary>
public interface IPairingRepository
{
    /// <summary>
    /// One TrustRecord per known peer, so each peer DeviceId appears at most once in the list.
    /// </summary>
    Task<IReadOnlyList<TrustRecord>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns <c>null</c> when no trust record exists for <paramref name="deviceId"/>.</summary>
    Task<TrustRecord?> GetByDeviceIdAsync(Guid deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Insert, or replace by primary key (the peer’s own <c>DeviceId</c>).
    /// </summary>
    Task UpsertAsync(TrustRecord record, CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops the trust record for deviceId, the key UpsertAsync replaces by; connect and transfer
    /// operations are gated behind that record.
    /// </summary>
    Task DeleteAsync(Guid deviceId, CancellationToken cancellationToken = default);
}
