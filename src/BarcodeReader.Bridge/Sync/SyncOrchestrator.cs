using System.Collections.Concurrent;
using System.Text.Json;
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Bridge.Protocol;
using BarcodeReader.Bridge.Transport;
using BarcodeReader.Core;

namespace BarcodeReader.Bridge.Sync;

/// <summary>
/// Orchestrates the Sync exchange on one bridge connection.
///
/// Responder (sync.request received): replies sync.response immediately, then streams one
/// sync.item per changed scan and per tombstone since the requester's cursor, followed by a single
/// sync.complete. Changes come from <c>IScanRepository.GetChangedSinceAsync</c> and tombstones from
/// <c>GetTombstonesSinceAsync</c>.
///
/// <b>Stateless responder</b>: it owns no per-peer state and echoes the requesting message's own
/// <c>RequestId</c> in the sync.response/sync.item/sync.complete envelopes. A sync.item that was
/// missed is recovered by the receiver's next sync, since its cursor only advances on sync.complete.
///
/// Requester (<see cref="RequestSyncAsync"/>): one sync per peer at a time. Each call stamps its own
/// request, waits for sync.complete, sends a closing sync.ack and stores the returned cursor.
/// </summary>
public sealed class SyncOrchestrator : IDisposable
{
    /// <summary>
    /// Budget for the first reply only; the item stream has its own, longer, sliding window in
    /// ItemStreamTimeout.
    /// </summary>
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ItemStreamTimeout = TimeSpan.FromSeconds(60);

    private readonly BridgeTransportRouter _transport;
    private readonly IDeviceIdentityService _deviceIdentityService;
    private readonly IScanRepository _scanRepository;
    private readonly ISettingsRepository _settingsRepository;
    private readonly ConflictResolver _conflictResolver;
    private readonly TimeSpan _responseTimeout;
    private readonly TimeSpan _itemStreamTimeout;

    // Keyed by the peer's DeviceId: sync.response / sync.item / sync.complete arrive with the peer
    // as their sender.
    private readonly ConcurrentDictionary<Guid, RequesterSession> _activeRequests = new();

    private sealed class RequesterSession
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting requester from resuming inline on the
        /// transport's receive callback that completes these sources.
        /// </summary>
        public TaskCompletionSource<bool> ResponseReceived { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<SyncCompletePayload> Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Slides forward on every sync.response / sync.item received from the responder.
        public DateTime LastActivityUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Stamped on this sync's request; replies that echo another RequestId belong to an earlier
        /// sync with the same peer and are ignored.
        /// </summary>
        public Guid RequestId { get; } = Guid.NewGuid();

        // The applies of the sync.items received, awaited before the cursor is stored.
        public ConcurrentQueue<Task> ItemApplies { get; } = new();
    }

    public SyncOrchestrator(
        BridgeTransportRouter transport,
        IDeviceIdentityService deviceIdentityService,
        IScanRepository scanRepository,
        ISettingsRepository settingsRepository,
        ConflictResolver conflictResolver,
        TimeSpan? responseTimeout = null,
        TimeSpan? itemStreamTimeout = null)
    {
        _transport = transport;
        _deviceIdentityService = deviceIdentityService;
        _scanRepository = scanRepository;
        _settingsRepository = settingsRepository;
        _conflictResolver = conflictResolver;
        _responseTimeout = responseTimeout ?? ResponseTimeout;
        _itemStreamTimeout = itemStreamTimeout ?? ItemStreamTimeout;

        // Subscribed for the object's lifetime; Dispose must run to detach it, or the router keeps
        // this instance alive and handling messages.
        _transport.MessageReceived += OnMessageReceived;
    }

    /// <summary>Requester driver: sends sync.request, waits for sync.response, then waits for the
    /// item stream to end at sync.complete. On sync.complete it sends a single closing sync.ack and
    /// stores the returned cursor for the peer. Any failure is returned as a failed result.
    /// <para>
    /// <b>Idle-progress watchdog:</b> the wait for sync.complete does not use a one-shot deadline.
    /// Each sync.item slides <c>LastActivityUtc</c> forward, extending the deadline by the
    /// <c>_itemStreamTimeout</c> window, so the stream only times out when it goes idle.
    /// </para>
    /// </summary>
    public async Task<BridgeOperationResult> RequestSyncAsync(Guid targetDeviceId, CancellationToken cancellationToken = default)
    {
        // Created before the guard so the same instance is both registered and awaited; a losing
        // caller's session is simply discarded.
        var session = new RequesterSession();
        // Single-entry guard: one sync per target device at a time. Concurrent syncs would
        // race on the per-peer cursor and on each other's sync.complete completion sources.
        if (!_activeRequests.TryAdd(targetDeviceId, session))
        {
            return BridgeOperationResult.Fail("A sync with this device is already in progress.");
        }

        try
        {
            var identity = await _deviceIdentityService.GetOrCreateAsync(cancellationToken);
            var cursorUtc = await GetCursorAsync(targetDeviceId, cancellationToken);
            // Used as both MessageId and RequestId so the responder's echo of RequestId matches
            // this request either way.
            var requestId = session.RequestId;

            await _transport.SendAsync(new BridgeMessage
            {
                MessageId = requestId,
                RequestId = requestId,
                ProtocolVersion = "1.0",
                MessageType = BridgeMessageType.SyncRequest,
                SenderDeviceId = identity.DeviceId,
                ReceiverDeviceId = targetDeviceId,
                TimestampUtc = DateTime.UtcNow,
                Payload = BridgeMessageSerializer.SerializePayload(new SyncRequestPayload(cursorUtc)),
            }, cancellationToken);

            // A responder that never answers fails here after the response timeout, before any
            // item-stream waiting starts.
            using var responseTimeoutCts = new CancellationTokenSource(_responseTimeout);
            using var responseLinked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, responseTimeoutCts.Token);
            await session.ResponseReceived.Task.WaitAsync(responseLinked.Token);

            // Gets only the caller's token; the idle window is enforced inside the loop rather
            // than by a fixed deadline.
            var complete = await WaitForCompleteWithResetAsync(session, cancellationToken);
            // Every item must be stored before the cursor moves past it; one that failed fails the
            // sync, so the next one sends it again.
            await Task.WhenAll(session.ItemApplies);

            // Closing sync.ack: no completion source, no retry loop, no per-item ack.
            await _transport.SendAsync(new BridgeMessage
            {
                MessageId = Guid.NewGuid(),
                RequestId = requestId,
                ProtocolVersion = "1.0",
                MessageType = BridgeMessageType.SyncAck,
                SenderDeviceId = identity.DeviceId,
                ReceiverDeviceId = targetDeviceId,
                TimestampUtc = DateTime.UtcNow,
                Payload = BridgeMessageSerializer.SerializePayload(new SyncAckPayload(true)),
            }, cancellationToken);

            // The cursor is written only after sync.ack is sent; any failure before this leaves
            // the old cursor, so the next sync resends the same range.
            await SetCursorAsync(targetDeviceId, complete.SyncCursorUtc, cancellationToken);
            return BridgeOperationResult.Ok();
        }
        catch (Exception ex)
        {
            // Timeouts, cancellation and transport errors all end up here as a failed result
            // rather than propagating.
            return BridgeOperationResult.Fail(ex.Message);
        }
        finally
        {
            // Runs on every exit path, freeing the guard for the next sync with this peer; late
            // messages from this peer are then ignored.
            _activeRequests.TryRemove(targetDeviceId, out _);
        }
    }

    /// <summary>
    /// Idle-sliding wait on <c>sync.complete</c>: each resume checks <c>LastActivityUtc</c>.
    /// A slide (from <c>HandleSyncItemAsync</c> on the responder's sync.item) re-waits for the
    /// remainder; the call only times out when no activity has landed within the whole
    /// <c>_itemStreamTimeout</c> window. Cancellation from the caller is still honoured — the
    /// linked source aborts the wait when the caller cancels.
    /// </summary>
    private async Task<SyncCompletePayload> WaitForCompleteWithResetAsync(
        RequesterSession session,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            // Example: with a 60 s window and last activity 45 s ago, the wait is 15 s; an item
            // arriving meanwhile moves the deadline to 60 s after it.
            var remaining = _itemStreamTimeout - (DateTime.UtcNow - session.LastActivityUtc);
            if (remaining <= TimeSpan.Zero)
            {
                throw new TimeoutException("Sync item stream timed out.");
            }

            using var stepCts = new CancellationTokenSource(remaining);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stepCts.Token);
            try
            {
                return await session.Completed.Task.WaitAsync(linked.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // If an item landed during the wait, elapsed idle time is now below remaining and
                // the loop re-waits with a fresh remainder.
                if (DateTime.UtcNow - session.LastActivityUtc >= remaining)
                {
                    throw new TimeoutException("Sync item stream timed out with no activity.");
                }
            }
        }
    }

    private void OnMessageReceived(object? sender, BridgeMessage message)
    {
        switch (message.MessageType)
        {
            case BridgeMessageType.SyncRequest:
                // Fire-and-forget so the receive callback is not blocked while the whole stream is
                // sent; exceptions in the handler are not observed.
                _ = HandleSyncRequestAsync(message);
                break;
            case BridgeMessageType.SyncResponse:
                HandleSyncResponse(message);
                break;
            case BridgeMessageType.SyncItem:
                // Not awaited here, so items may be applied concurrently and in any order; the
                // requester awaits them all once sync.complete arrives.
                if (TryGetSession(message, out var session))
                {
                    session.ItemApplies.Enqueue(HandleSyncItemAsync(message));
                }
                break;
            case BridgeMessageType.SyncComplete:
                HandleSyncComplete(message);
                break;
        }
    }

    private void HandleSyncResponse(BridgeMessage message)
    {
        if (!TryGetSession(message, out var session))
        {
            return; // no matching in-flight request for this peer.
        }

        // Counts as activity so the idle window for the item stream starts from the response, not
        // from session creation.
        session.LastActivityUtc = DateTime.UtcNow;
        session.ResponseReceived.TrySetResult(true);
    }

    private async Task HandleSyncItemAsync(BridgeMessage message)
    {
        if (!TryGetSession(message, out var session))
        {
            return;
        }

        // Refreshed before parsing, so even an unparseable item keeps the stream from timing out.
        session.LastActivityUtc = DateTime.UtcNow;

        SyncItemPayload payload;
        try
        {
            payload = BridgeMessageSerializer.DeserializePayload<SyncItemPayload>(message);
        }
        catch
        {
            // A bad item is dropped; it is not retried within this sync.
            return;
        }

        if (payload.ScanResult is { } scan)
        {
            await _conflictResolver.ApplyScanResultAsync(ScanShareHandler.FromPayload(scan));
        }
        else if (payload.Tombstone is { } tombstone)
        {
            await _conflictResolver.ApplyTombstoneAsync(new Tombstone
            {
                ScanId = tombstone.ScanId,
                DeletedAtUtc = tombstone.DeletedAtUtc,
                CreatedAtUtc = tombstone.DeletedAtUtc,
            });
        }
    }

    private void HandleSyncComplete(BridgeMessage message)
    {
        if (!TryGetSession(message, out var session))
        {
            return;
        }

        try
        {
            var complete = BridgeMessageSerializer.DeserializePayload<SyncCompletePayload>(message);
            // TrySetResult ignores a duplicate sync.complete after the first.
            session.Completed.TrySetResult(complete);
        }
        catch
        {
            // Malformed sync.complete; the requester keeps waiting until timeout.
        }
    }

    /// <summary>
    /// The in-flight sync with the message's sender, when the message answers that sync's request.
    /// </summary>
    private bool TryGetSession(BridgeMessage message, out RequesterSession session) =>
        _activeRequests.TryGetValue(message.SenderDeviceId, out session!) && message.RequestId == session.RequestId;

    private async Task HandleSyncRequestAsync(BridgeMessage message)
    {
        SyncRequestPayload payload;
        try
        {
            payload = BridgeMessageSerializer.DeserializePayload<SyncRequestPayload>(message);
        }
        catch
        {
            return;
        }

        var identity = await _deviceIdentityService.GetOrCreateAsync();
        // Sent back in sync.complete as the requester's next cursor; taken before the queries, so a
        // change made while they run is sent again by the next sync rather than skipped.
        var syncStartedAtUtc = DateTime.UtcNow;
        // Both queries run before sync.response so the announced count matches exactly what is
        // streamed.
        var changedScans = await _scanRepository.GetChangedSinceAsync(payload.SinceUtc);
        var tombstones = await _scanRepository.GetTombstonesSinceAsync(payload.SinceUtc);
        // Falls back to MessageId when the request carries no RequestId.
        var requestId = message.RequestId ?? message.MessageId;

        await _transport.SendAsync(new BridgeMessage
        {
            MessageId = Guid.NewGuid(),
            RequestId = requestId,
            ProtocolVersion = "1.0",
            MessageType = BridgeMessageType.SyncResponse,
            SenderDeviceId = identity.DeviceId,
            ReceiverDeviceId = message.SenderDeviceId,
            TimestampUtc = DateTime.UtcNow,
            Payload = BridgeMessageSerializer.SerializePayload(new SyncResponsePayload(changedScans.Count + tombstones.Count)),
        });

        // Scans go first, then tombstones; the receiver relies on conflict handling, not this
        // order, because items are applied concurrently.
        foreach (var scan in changedScans)
        {
            await _transport.SendAsync(new BridgeMessage
            {
                MessageId = Guid.NewGuid(),
                RequestId = requestId,
                ProtocolVersion = "1.0",
                MessageType = BridgeMessageType.SyncItem,
                SenderDeviceId = identity.DeviceId,
                ReceiverDeviceId = message.SenderDeviceId,
                TimestampUtc = DateTime.UtcNow,
                Payload = BridgeMessageSerializer.SerializePayload(new SyncItemPayload(ScanShareHandler.ToPayload(scan), Tombstone: null)),
            });
        }

        foreach (var tombstone in tombstones)
        {
            await _transport.SendAsync(new BridgeMessage
            {
                MessageId = Guid.NewGuid(),
                RequestId = requestId,
                ProtocolVersion = "1.0",
                MessageType = BridgeMessageType.SyncItem,
                SenderDeviceId = identity.DeviceId,
                ReceiverDeviceId = message.SenderDeviceId,
                TimestampUtc = DateTime.UtcNow,
                Payload = BridgeMessageSerializer.SerializePayload(new SyncItemPayload(ScanResult: null, new TombstonePayload(tombstone.ScanId, tombstone.DeletedAtUtc))),
            });
        }

        await _transport.SendAsync(new BridgeMessage
        {
            MessageId = Guid.NewGuid(),
            RequestId = requestId,
            ProtocolVersion = "1.0",
            MessageType = BridgeMessageType.SyncComplete,
            SenderDeviceId = identity.DeviceId,
            ReceiverDeviceId = message.SenderDeviceId,
            TimestampUtc = DateTime.UtcNow,
            Payload = BridgeMessageSerializer.SerializePayload(new SyncCompletePayload(changedScans.Count + tombstones.Count, syncStartedAtUtc)),
        });
    }

    private async Task<DateTime?> GetCursorAsync(Guid peerDeviceId, CancellationToken cancellationToken)
    {
        var raw = await _settingsRepository.GetAsync(CursorKey(peerDeviceId), cancellationToken);
        // The stored value is a JSON-style quoted string; the quotes are trimmed and RoundtripKind
        // keeps the UTC kind written by the O format.
        return raw is null ? null : DateTime.Parse(raw.Trim('"'), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
    }

    private Task SetCursorAsync(Guid peerDeviceId, DateTime cursorUtc, CancellationToken cancellationToken) =>
        _settingsRepository.SetAsync(CursorKey(peerDeviceId), $"\"{cursorUtc:O}\"", cancellationToken);

    /// <summary>
    /// One cursor per peer, so syncing with different devices keeps independent positions.
    /// </summary>
    private static string CursorKey(Guid peerDeviceId) => $"SyncCursor:{peerDeviceId}";

    public void Dispose()
    {
        _transport.MessageReceived -= OnMessageReceived;
    }
}
