using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>Represents the terminal outcome of a pairing flow.</summary>
/// <param name="Outcome">Terminal pairing outcome.</param>
/// <param name="PairingCode">PAKE pairing code or SAS depending on the flow.</param>
/// <param name="TrustRecord">Persisted trust when the pairing completed.</param>
/// <param name="Reason">Machine-readable rejection reason when the pairing failed.</param>
public sealed record PairingResult(PairingOutcome Outcome, string PairingCode, TrustRecord? TrustRecord, string? Reason = null);

/// <summary>Represents an outbound pairing attempt.</summary>
/// <param name="Completion">Task resolved with the terminal pairing result.</param>
public sealed record PairingAttempt(Task<PairingResult> Completion);

/// <summary>Represents an inbound pairing request awaiting a local accept/reject decision.</summary>
public sealed class IncomingPairingRequest
{
    /// <summary>
    /// The accept and reject callbacks come from the creator, so this class holds no pairing state
    /// of its own; each call to AcceptAsync or RejectAsync runs the stored delegate again, with no
    /// guard against calling both or calling twice.
    /// </summary>
    private readonly Func<CancellationToken, Task> accept;
    private readonly Func<CancellationToken, Task> reject;

    /// <summary>Initializes an incoming pairing request.</summary>
    public IncomingPairingRequest(string? deviceName, string platform, string pairingCode, Func<CancellationToken, Task> accept, Func<CancellationToken, Task> reject)
    {
        // The delegates are stored without a null check, so a null callback surfaces only later,
        // when AcceptAsync or RejectAsync is invoked.
        this.accept = accept;
        this.reject = reject;
        // DeviceName may be null, while Platform and PairingCode are declared non-nullable and are
        // expected to be present.
        DeviceName = deviceName;
        Platform = platform;
        PairingCode = pairingCode;
    }

    /// <summary>Gets the remote device name when freshly advertised.</summary>
    public string? DeviceName { get; }

    /// <summary>Gets the remote platform.</summary>
    public string Platform { get; }

    /// <summary>Gets the PAKE pairing code shown for user comparison.</summary>
    public string PairingCode { get; }

    /// <summary>Accepts the incoming pairing request.</summary>
    public Task AcceptAsync(CancellationToken cancellationToken = default) => accept(cancellationToken);

    /// <summary>Rejects the incoming pairing request.</summary>
    public Task RejectAsync(CancellationToken cancellationToken = default) => reject(cancellationToken);
}
