using System;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// What happened to a pairing attempt.
/// </summary>
public enum PairingOutcome
{
    /// <summary>
    /// The peer accepted, and the PairingResult carries the new TrustRecord.
    /// </summary>
    Accepted,
    Rejected,
    TimedOut,
    Failed
}

/// <summary>
/// Device-pairing workflow — distinct from
/// <see cref="IBridgeService"/>'s transfer/connect operations: pairing
/// establishes a <see cref="TrustRecord"/> that later connect/transfer
/// operations are gated behind.
/// </summary>
public interface IPairingService
{
    /// <summary>
    /// Runs the pairing handshake against <paramref name="target"/>,
    /// returning the resulting <see cref="TrustRecord"/> on
    /// <see cref="PairingOutcome.Accepted"/>.
    /// </summary>
    Task<PairingAttempt> InitiatePairingAsync(
        DiscoveredDeviceInfo target,
        CancellationToken cancellationToken = default);

    /// <summary>Raised when a peer requests pairing.</summary>
    event EventHandler<IncomingPairingRequest>? PairingRequested;

    /// <summary>
    /// Removes the pairing, so connect and transfer to that peer are once again gated behind a new
    /// TrustRecord.
    /// </summary>
    Task UnpairAsync(Guid deviceId, CancellationToken cancellationToken = default);
}
