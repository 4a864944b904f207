using System.Collections.Concurrent;
using System.Text.Json;
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Bridge.Protocol;
using BarcodeReader.Bridge.Transport;
using BarcodeReader.Core;

namespace BarcodeReader.Bridge.Sync;

/// <summary>
/// Sends scans to a peer with acknowledgement and retries, and handles inbound
/// scan and favorite messages.
/// </summary>
public sealed class ScanShareHandler : IDisposable
{
    private static readonly TimeSpan DefaultAckTimeout = TimeSpan.FromSeconds(10);

    // Retry backoff: 2s, 5s, 10s, then mark the operation failed.
    private static readonly TimeSpan[] DefaultRetryDelays =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
    ];

    private readonly BridgeTransportRouter _transport;
    private readonly IDeviceIdentityService _deviceIdentityService;
    private readonly ISyncQueueRepository _syncQueueRepository;
    private readonly ConflictResolver _conflictResolver;
    private readonly PendingFavoriteBuffer _pendingFavorites;
    private readonly TimeSpan _ackTimeout;
    private readonly TimeSpan[] _retryDelays;

    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<string>> _pendingAcks = new();

    public event EventHandler<ScanResult>? ScanReceivedFromPeer;

    public ScanShareHandler(
        BridgeTransportRouter transport,
        IDeviceIdentityService deviceIdentityService,
        ISyncQueueRepository syncQueueRepository,
        ConflictResolver conflictResolver,
        PendingFavoriteBuffer pendingFavorites,
        TimeSpan? ackTimeout = null,
        TimeSpan[]? retryDelays = null)
    {
        _ackTimeout = ackTimeout ?? DefaultAckTimeout;
        // The array is used as given; an empty array means a single attempt with no retries.
        _retryDelays = retryDelays ?? DefaultRetryDelays;
        _transport = transport;
        _deviceIdentityService = deviceIdentityService;
        _syncQueueRepository = syncQueueRepository;
        _conflictResolver = conflictResolver;
        _pendingFavorites = pendingFavorites;
        // Subscribed in the constructor and removed in Dispose; the router holds a reference to
        // this handler until then.
        _transport.MessageReceived += OnMessageReceived;
    }

    /// <summary>
    /// Sends a scan to a peer, retrying on timeout. The operation is marked
    /// sent once the message is on the wire and delivered once the peer
    /// acknowledges; on final timeout, or when the send itself fails, it is
    /// marked failed and a failed result is returned.
    /// </summary>
    public async Task<BridgeOperationResult> ShareScanAsync(ScanResult scan, Guid targetDeviceId, CancellationToken cancellationToken = default)
    {
        var identity = await _deviceIdentityService.GetOrCreateAsync(cancellationToken);
        var queueId = await _syncQueueRepository.EnqueueAsync(new SyncQueueItem
        {
            ScanId = scan.ScanId,
            TargetDeviceId = targetDeviceId,
            OperationType = SyncOperationType.Share,
            PayloadJson = "{}",
            Status = SyncQueueStatus.Pending,
            CreatedAtUtc = DateTime.UtcNow,
        }, cancellationToken);

        var attempt = 0;
        // With the default three delays this makes four attempts in all, separated by 2s, 5s and
        // 10s, each waiting up to the ack timeout.
        while (attempt <= _retryDelays.Length)
        {
            // Each attempt uses a fresh message id, so an ack for an earlier attempt finds no
            // waiter in _pendingAcks and is ignored.
            var messageId = Guid.NewGuid();
            // Continuations run asynchronously so that TrySetResult in HandleAck, called on the
            // transport's receive path, does not run the rest of this method inline.
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is registered before sending so an ack that arrives before the send
            // returns still finds its completion source.
            _pendingAcks[messageId] = completion;
            try
            {
                await _transport.SendAsync(new BridgeMessage
                {
                    MessageId = messageId,
                    RequestId = messageId,
                    ProtocolVersion = "1.0",
                    MessageType = BridgeMessageType.ScanResult,
                    SenderDeviceId = identity.DeviceId,
                    ReceiverDeviceId = targetDeviceId,
                    TimestampUtc = DateTime.UtcNow,
                    Payload = BridgeMessageSerializer.SerializePayload(ToPayload(scan)),
                }, cancellationToken);
                await _syncQueueRepository.UpdateStatusAsync(queueId, SyncQueueStatus.Sent, cancellationToken);

                // The ack timeout starts only after the send and the Sent update finish; time
                // spent sending is not counted against it.
                using var timeoutCts = new CancellationTokenSource(_ackTimeout);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
                // Any ack that deserializes completes the wait; its status string is not checked
                // here.
                await completion.Task.WaitAsync(linked.Token);
                await _syncQueueRepository.UpdateStatusAsync(queueId, SyncQueueStatus.Delivered, cancellationToken);
                return BridgeOperationResult.Ok();
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Ack timeout — fall through to retry after a backoff.
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The send itself failed, such as for a peer with no connection: no retry can
                // reach it, so the item is marked failed with the reason.
                await _syncQueueRepository.UpdateStatusAsync(queueId, SyncQueueStatus.Failed, cancellationToken);
                return BridgeOperationResult.Fail(ex.Message);
            }
            finally
            {
                // Removal runs on success, timeout and caller cancellation alike, so the
                // dictionary holds only the attempt currently in flight.
                _pendingAcks.TryRemove(messageId, out _);
            }

            // No delay follows the last attempt; the loop ends and the item is marked failed
            // straight away.
            if (attempt < _retryDelays.Length)
            {
                await Task.Delay(_retryDelays[attempt], cancellationToken);
            }
            attempt++;
        }

        await _syncQueueRepository.UpdateStatusAsync(queueId, SyncQueueStatus.Failed, cancellationToken);
        return BridgeOperationResult.Fail("The peer did not acknowledge the shared scan in time.");
    }

    private void OnMessageReceived(object? sender, BridgeMessage message)
    {
        switch (message.MessageType)
        {
            case BridgeMessageType.ScanResult:
                // Inbound handlers are started without awaiting, so several messages can be
                // processed at the same time and exceptions they throw are not observed here.
                _ = HandleInboundScanResultAsync(message);
                break;
            case BridgeMessageType.ScanResultAck:
                HandleAck(message);
                break;
            case BridgeMessageType.FavoriteAdd:
                _ = HandleFavoriteChangeAsync(message, true);
                break;
            case BridgeMessageType.FavoriteRemove:
                _ = HandleFavoriteChangeAsync(message, false);
                break;
        }
    }

    /// <summary>
    /// Acks with no RequestId, or for an attempt no longer waiting, are dropped without a reply.
    /// </summary>
    private void HandleAck(BridgeMessage message)
    {
        if (!message.RequestId.HasValue)
        {
            return;
        }
        if (!_pendingAcks.TryGetValue(message.RequestId.Value, out var completion))
        {
            return;
        }
        try
        {
            var ack = BridgeMessageSerializer.DeserializePayload<ScanResultAckPayload>(message);
            completion.TrySetResult(ack.Status);
        }
        catch
        {
            // Malformed ack — leave the operation pending for its timeout/retry.
        }
    }

    private async Task HandleInboundScanResultAsync(BridgeMessage message)
    {
        BridgeScanResultPayload payload;
        try
        {
            payload = BridgeMessageSerializer.DeserializePayload<BridgeScanResultPayload>(message);
        }
        catch
        {
            return; // Malformed payload — nothing to ack.
        }

        var scan = FromPayload(payload);
        await _conflictResolver.ApplyScanResultAsync(scan);

        // A favorite toggle that arrived before this insert was held by scan
        // id; now the scan exists, apply it.
        var buffered = _pendingFavorites.TryTake(scan.ScanId);
        if (buffered is { } buffer)
        {
            await _conflictResolver.ApplyFavoriteChangeAsync(scan.ScanId, buffer.IsFavorite, buffer.ModifiedAtUtc);
        }

        ScanReceivedFromPeer?.Invoke(this, scan);

        // The ack is sent only after the scan and any held favorite have been applied and
        // subscribers notified; a failure earlier on means no ack, and the sender retries.
        var identity = await _deviceIdentityService.GetOrCreateAsync();
        await _transport.SendAsync(new BridgeMessage
        {
            MessageId = Guid.NewGuid(),
            RequestId = message.RequestId ?? message.MessageId,
            ProtocolVersion = "1.0",
            MessageType = BridgeMessageType.ScanResultAck,
            SenderDeviceId = identity.DeviceId,
            ReceiverDeviceId = message.SenderDeviceId,
            TimestampUtc = DateTime.UtcNow,
            Payload = BridgeMessageSerializer.SerializePayload(new ScanResultAckPayload(scan.ScanId, "delivered")),
        });
    }

    private async Task HandleFavoriteChangeAsync(BridgeMessage message, bool isFavorite)
    {
        FavoriteChangePayload payload;
        try
        {
            payload = BridgeMessageSerializer.DeserializePayload<FavoriteChangePayload>(message);
        }
        catch
        {
            return;
        }

        // A false result is taken to mean the scan is not stored yet, so the change is held and
        // replayed once HandleInboundScanResultAsync inserts that scan.
        var applied = await _conflictResolver.ApplyFavoriteChangeAsync(payload.ScanId, isFavorite, payload.ChangedAtUtc);
        if (!applied)
        {
            // The insert is still in flight — hold the toggle until it lands.
            _pendingFavorites.Hold(payload.ScanId, isFavorite, payload.ChangedAtUtc);
            // The scan may have landed, and its held changes been looked for, between the failed
            // apply and the hold: applying once more covers that, and replaying the held copy later
            // changes nothing.
            await _conflictResolver.ApplyFavoriteChangeAsync(payload.ScanId, isFavorite, payload.ChangedAtUtc);
        }
    }

    internal static BridgeScanResultPayload ToPayload(ScanResult scan)
    {
        // A blank or whitespace metadata string is sent as an empty JSON object; malformed
        // non-blank metadata makes Parse throw.
        using var metadata = JsonDocument.Parse(string.IsNullOrWhiteSpace(scan.MetadataJson) ? "{}" : scan.MetadataJson);
        return new BridgeScanResultPayload(
            ScanId: scan.ScanId,
            Format: scan.Format.Value,
            RawValue: scan.RawValue,
            DisplayValue: scan.DisplayValue,
            ResultType: scan.ResultType.Value,
            Metadata: metadata.RootElement.Clone(),
            ScannedAtUtc: scan.ScannedAtUtc,
            SourceDeviceId: scan.SourceDeviceId,
            IsFavorite: scan.IsFavorite);
    }

    internal static ScanResult FromPayload(BridgeScanResultPayload payload) => new()
    {
        ScanId = payload.ScanId,
        Format = payload.Format,
        RawValue = payload.RawValue,
        DisplayValue = payload.DisplayValue,
        ResultType = payload.ResultType,
        MetadataJson = payload.Metadata.GetRawText(),
        ScannedAtUtc = payload.ScannedAtUtc,
        SourceDeviceId = payload.SourceDeviceId,
        IsFavorite = payload.IsFavorite,
        // Treat arrival time as the last-modified time so a later local
        // favorite toggle (stamped now) wins LWW against this insert.
        ModifiedAtUtc = DateTime.UtcNow,
    };

    public void Dispose()
    {
        _transport.MessageReceived -= OnMessageReceived;
    }
}
