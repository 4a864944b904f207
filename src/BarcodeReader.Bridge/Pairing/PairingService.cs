/*
 * Runs device pairing over the bridge transport in both directions: an outgoing request whose
 * outcome arrives later as a task, and incoming requests that are raised to subscribers with
 * accept and reject callbacks. Both sides run an ECDH exchange, derive a trust key and a pairing
 * code, and on acceptance store the key in the secret store and the peer in the device and pairing
 * repositories. Outgoing attempts wait in a concurrent dictionary keyed by peer device id until a
 * reply, a send failure, a newer request or the timeout removes them. Removing an entry is what
 * gives a path the right to finish the attempt and dispose its resources. Transport messages reach
 * the service through the handler it subscribes in the constructor.
 */
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;
using BarcodeReader.Bridge.Protocol;
using BarcodeReader.Bridge.Transport;
using System.Collections.Concurrent;

namespace BarcodeReader.Bridge.Pairing;

public sealed class PairingService : IPairingService, IDisposable
{
    /// <summary>
    /// Used when the constructor receives no timeout.
    /// </summary>
    private static readonly TimeSpan DefaultPairingTimeout = TimeSpan.FromMinutes(2);

    private readonly BridgeTransportRouter _transport;
    private readonly IDeviceIdentityService _deviceIdentityService;
    private readonly IPairingRepository _pairingRepository;
    private readonly IDeviceRepository _deviceRepository;
    private readonly ISecretStore _secretStore;
    private readonly TimeSpan _pairingTimeout;

    public event EventHandler<IncomingPairingRequest>? PairingRequested;

    /// <summary>
    /// Holds at most one unanswered outgoing request per peer. Because a reply is looked up only by
    /// the sender's device id, a second entry for the same peer could not be told apart.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PendingOutgoing> _pendingOutgoing = new();

    public PairingService(
        BridgeTransportRouter transport,
        IDeviceIdentityService deviceIdentityService,
        IPairingRepository pairingRepository,
        IDeviceRepository deviceRepository,
        ISecretStore secretStore,
        TimeSpan? pairingTimeout = null)
    {
        _transport = transport;
        _deviceIdentityService = deviceIdentityService;
        _pairingRepository = pairingRepository;
        _deviceRepository = deviceRepository;
        _secretStore = secretStore;
        _pairingTimeout = pairingTimeout ?? DefaultPairingTimeout;
        // The subscription lasts until Dispose, so replies can arrive at any time after
        // construction, including before InitiatePairingAsync returns.
        _transport.MessageReceived += OnMessageReceived;
    }

    public async Task<PairingAttempt> InitiatePairingAsync(
        DiscoveredDeviceInfo target,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A failed connection ends the attempt before any key pair or dictionary entry exists,
            // so the returned attempt's task is already complete with Failed and there is nothing
            // to clean up.
            await _transport.ConnectAsync(target, cancellationToken);
        }
        catch (Exception ex)
        {
            return new PairingAttempt(Task.FromResult(new PairingResult(
                PairingOutcome.Failed,
                string.Empty,
                TrustRecord: null,
                Reason: ex.Message)));
        }

        var identity = await _deviceIdentityService.GetOrCreateAsync(cancellationToken);
        var keyExchange = new EcdhKeyExchange();
        // RunContinuationsAsynchronously keeps a caller awaiting the result from running inline on
        // whichever thread sets it, such as the timer callback or the transport's receive handler.
        var completion = new TaskCompletionSource<PairingResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This source cancels itself after the pairing timeout and fires the registration below;
        // it is also cancelled early when a reply arrives.
        var timeoutCts = new CancellationTokenSource(_pairingTimeout);

        var pending = new PendingOutgoing(keyExchange, completion, timeoutCts);
        // A reply can answer only one request per device: a newer request ends the unanswered one.
        if (_pendingOutgoing.TryRemove(target.DeviceId, out var replaced))
        {
            replaced.TimeoutCts.Dispose();
            replaced.KeyExchange.Dispose();
            replaced.Completion.TrySetResult(new PairingResult(
                PairingOutcome.Failed,
                string.Empty,
                TrustRecord: null,
                Reason: "A newer pairing request to this device replaced this one."));
        }
        // The entry is stored before the request is sent, so a reply that arrives quickly still
        // finds it.
        _pendingOutgoing[target.DeviceId] = pending;

        timeoutCts.Token.Register(() =>
        {
            // Removes only this attempt's own entry, never a newer request's.
            if (_pendingOutgoing.TryRemove(KeyValuePair.Create(target.DeviceId, pending)))
            {
                keyExchange.Dispose();
                completion.TrySetResult(new PairingResult(
                    PairingOutcome.TimedOut,
                    string.Empty,
                    TrustRecord: null,
                    Reason: "Pairing request timed out after 2 minutes."));
            }
        });

        var messageId = Guid.NewGuid();
        var message = new BridgeMessage
        {
            MessageId = messageId,
            RequestId = messageId,
            ProtocolVersion = "1.0",
            MessageType = BridgeMessageType.PairRequest,
            SenderDeviceId = identity.DeviceId,
            ReceiverDeviceId = target.DeviceId,
            TimestampUtc = DateTime.UtcNow,
            Payload = BridgeMessageSerializer.SerializePayload(new PairRequestPayload(
                identity.DeviceName,
                identity.Platform,
                identity.ApplicationVersion,
                identity.BridgeProtocolVersion,
                keyExchange.ExportPublicKey()))
        };

        try
        {
            await _transport.SendAsync(message, cancellationToken);
        }
        catch (Exception ex)
        {
            // The entry is removed only if it is still this attempt's. The attempt is returned
            // anyway, so the caller sees Failed through the same task instead of an exception.
            if (_pendingOutgoing.TryRemove(KeyValuePair.Create(target.DeviceId, pending)))
            {
                timeoutCts.Dispose();
                keyExchange.Dispose();
                completion.TrySetResult(new PairingResult(
                    PairingOutcome.Failed,
                    string.Empty,
                    TrustRecord: null,
                    Reason: ex.Message));
            }
        }

        return new PairingAttempt(completion.Task);
    }

    public async Task UnpairAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        // The secret is deleted first because the pairing record holds its key id, and it cannot
        // be found once the record is gone.
        var existing = await _pairingRepository.GetByDeviceIdAsync(deviceId, cancellationToken);
        if (existing is not null)
        {
            await _secretStore.DeleteAsync(existing.TrustKeyId, cancellationToken);
        }

        await _pairingRepository.DeleteAsync(deviceId, cancellationToken);

        // Notifying the peer is best effort: any failure, including the identity lookup, is
        // swallowed. Local trust is already removed, so the unpair holds even if the peer is
        // unreachable.
        try
        {
            var identity = await _deviceIdentityService.GetOrCreateAsync(cancellationToken);
            var message = new BridgeMessage
            {
                MessageId = Guid.NewGuid(),
                ProtocolVersion = "1.0",
                MessageType = BridgeMessageType.DeviceUnpair,
                SenderDeviceId = identity.DeviceId,
                ReceiverDeviceId = deviceId,
                TimestampUtc = DateTime.UtcNow,
                Payload = BridgeMessageSerializer.SerializePayload(new DeviceUnpairPayload())
            };
            await _transport.SendAsync(message, cancellationToken);
        }
        catch
        {
        }

        await _transport.DisconnectAsync(deviceId, cancellationToken);
    }

    /// <summary>
    /// The async handlers are started and their tasks discarded, so their exceptions are not
    /// observed here. Message types not listed are ignored.
    /// </summary>
    private void OnMessageReceived(object? sender, BridgeMessage message)
    {
        switch (message.MessageType)
        {
            case BridgeMessageType.PairRequest:
                _ = HandlePairRequestAsync(message);
                break;
            case BridgeMessageType.PairAccept:
                _ = HandlePairAcceptAsync(message);
                break;
            case BridgeMessageType.PairReject:
                HandlePairReject(message);
                break;
            case BridgeMessageType.DeviceUnpair:
                _ = HandleDeviceUnpairAsync(message);
                break;
        }
    }

    private async Task HandlePairRequestAsync(BridgeMessage message)
    {
        PairRequestPayload? payload;
        try
        {
            // A payload that cannot be read is dropped without any reply to the sender.
            payload = BridgeMessageSerializer.DeserializePayload<PairRequestPayload>(message);
        }
        catch
        {
            return;
        }

        var identity = await _deviceIdentityService.GetOrCreateAsync();
        var keyExchange = new EcdhKeyExchange();
        // Keys are derived before anyone decides, so the pairing code can go out with the request.
        // Each side passes its own id first and the peer's second.
        var derived = keyExchange.DeriveKeys(payload.PublicKey, identity.DeviceId, message.SenderDeviceId);

        var request = new IncomingPairingRequest(
            payload.DeviceName,
            payload.Platform,
            derived.PairingCode,
            accept: async ct =>
            {
                var accept = new BridgeMessage
                {
                    MessageId = Guid.NewGuid(),
                    RequestId = message.RequestId ?? message.MessageId,
                    ProtocolVersion = "1.0",
                    MessageType = BridgeMessageType.PairAccept,
                    SenderDeviceId = identity.DeviceId,
                    ReceiverDeviceId = message.SenderDeviceId,
                    TimestampUtc = DateTime.UtcNow,
                    Payload = BridgeMessageSerializer.SerializePayload(new PairAcceptPayload(
                        identity.DeviceName,
                        identity.Platform,
                        identity.ApplicationVersion,
                        identity.BridgeProtocolVersion,
                        keyExchange.ExportPublicKey()))
                };

                // Trust is stored before the accept is sent. Because a send failure is swallowed,
                // this device can end up trusting a peer that never received the acceptance.
                await PersistTrustAsync(message.SenderDeviceId, payload.DeviceName, payload.Platform, derived.TrustKey, ct);

                try
                {
                    await _transport.SendAsync(accept, ct);
                }
                catch
                {
                }

                keyExchange.Dispose();
            },
            reject: async ct =>
            {
                var reject = new BridgeMessage
                {
                    MessageId = Guid.NewGuid(),
                    RequestId = message.RequestId ?? message.MessageId,
                    ProtocolVersion = "1.0",
                    MessageType = BridgeMessageType.PairReject,
                    SenderDeviceId = identity.DeviceId,
                    ReceiverDeviceId = message.SenderDeviceId,
                    TimestampUtc = DateTime.UtcNow,
                    Payload = BridgeMessageSerializer.SerializePayload(new PairRejectPayload("The pairing request was declined."))
                };

                try
                {
                    // A reject stores nothing; only the peer is told, and a failed send is
                    // ignored.
                    await _transport.SendAsync(reject, ct);
                }
                catch
                {
                }

                keyExchange.Dispose();
            });

        // The callbacks are the only place the key exchange is disposed, so it stays alive until a
        // subscriber accepts or rejects.
        PairingRequested?.Invoke(this, request);
    }

    private async Task HandlePairAcceptAsync(BridgeMessage message)
    {
        // A reply from a device with no pending request is ignored. Removing the entry first
        // claims the attempt for this handler.
        if (!_pendingOutgoing.TryRemove(message.SenderDeviceId, out var pending))
        {
            return;
        }

        // Cancelling runs the timeout registration, but the entry is already removed, so that
        // callback finds no match and does not report TimedOut.
        pending.TimeoutCts.Cancel();
        pending.TimeoutCts.Dispose();

        PairAcceptPayload payload;
        try
        {
            payload = BridgeMessageSerializer.DeserializePayload<PairAcceptPayload>(message);
        }
        catch (Exception ex)
        {
            pending.KeyExchange.Dispose();
            pending.Completion.TrySetResult(new PairingResult(
                PairingOutcome.Failed,
                string.Empty,
                TrustRecord: null,
                Reason: ex.Message));
            return;
        }

        // The timeout is already cancelled, so a key that does not import or a trust that cannot be
        // stored must end the attempt here.
        try
        {
            var identity = await _deviceIdentityService.GetOrCreateAsync();
            var derived = pending.KeyExchange.DeriveKeys(payload.PublicKey, identity.DeviceId, message.SenderDeviceId);
            pending.KeyExchange.Dispose();

            // No caller token exists in an event handler, so storage runs without cancellation.
            var record = await PersistTrustAsync(
                message.SenderDeviceId,
                payload.DeviceName,
                payload.Platform,
                derived.TrustKey,
                CancellationToken.None);

            // On success the attempt reports the same pairing code that the responder showed when
            // the request arrived.
            pending.Completion.TrySetResult(new PairingResult(
                PairingOutcome.Accepted,
                derived.PairingCode,
                record));
        }
        catch (Exception ex)
        {
            pending.KeyExchange.Dispose();
            pending.Completion.TrySetResult(new PairingResult(
                PairingOutcome.Failed,
                string.Empty,
                TrustRecord: null,
                Reason: ex.Message));
        }
    }

    private void HandlePairReject(BridgeMessage message)
    {
        // As with an accept, only a device that has a pending request can end it.
        if (!_pendingOutgoing.TryRemove(message.SenderDeviceId, out var pending))
        {
            return;
        }

        pending.TimeoutCts.Cancel();
        pending.TimeoutCts.Dispose();
        pending.KeyExchange.Dispose();

        pending.Completion.TrySetResult(new PairingResult(
            PairingOutcome.Rejected,
            string.Empty,
            TrustRecord: null,
            Reason: "The other device declined the pairing request."));
    }

    private async Task HandleDeviceUnpairAsync(BridgeMessage message)
    {
        // Peer-initiated unpair changes only local records; the connection is left open. A sender
        // with no stored trust causes nothing.
        var existing = await _pairingRepository.GetByDeviceIdAsync(message.SenderDeviceId);
        if (existing is null)
        {
            return;
        }

        await _secretStore.DeleteAsync(existing.TrustKeyId);
        await _pairingRepository.DeleteAsync(message.SenderDeviceId);
    }

    private async Task<TrustRecord> PersistTrustAsync(
        Guid peerDeviceId,
        string peerDeviceName,
        string peerPlatform,
        byte[] trustKey,
        CancellationToken cancellationToken)
    {
        // The key id is the peer's device id as a string, so pairing the same device again
        // overwrites its stored key.
        var trustKeyId = peerDeviceId.ToString();
        await _secretStore.SetAsync(trustKeyId, Convert.ToBase64String(trustKey), cancellationToken);

        // The secret, the known device and the trust record are written in that order; if a later
        // write fails, the earlier ones stay.
        await _deviceRepository.UpsertAsync(new KnownDevice
        {
            DeviceId = peerDeviceId,
            DeviceName = peerDeviceName,
            Platform = peerPlatform,
            Capabilities = [],
            LastSeenUtc = DateTime.UtcNow,
            CreatedAtUtc = DateTime.UtcNow
        }, cancellationToken);

        var record = new TrustRecord
        {
            DeviceId = peerDeviceId,
            DeviceName = peerDeviceName,
            Platform = peerPlatform,
            PairedAtUtc = DateTime.UtcNow,
            TrustKeyId = trustKeyId,
            Status = TrustStatus.Trusted
        };

        await _pairingRepository.UpsertAsync(record, cancellationToken);
        return record;
    }

    public void Dispose()
    {
        // Unsubscribing stops new messages from reaching this service. Attempts still pending stay
        // in the dictionary until their timeouts fire.
        _transport.MessageReceived -= OnMessageReceived;
    }

    /// <summary>
    /// Bundles what an outgoing attempt owns. The path that removes it from the dictionary disposes
    /// the key exchange and timeout source and sets the result.
    /// </summary>
    private sealed record PendingOutgoing(
        EcdhKeyExchange KeyExchange,
        TaskCompletionSource<PairingResult> Completion,
        CancellationTokenSource TimeoutCts);
}
