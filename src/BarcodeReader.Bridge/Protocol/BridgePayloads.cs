/*
 * Immutable message bodies for the bridge protocol, covering sync items, sync completion and
 * acknowledgement, history request and reply, favourite changes and errors; a sync item holds a
 * nullable scan result and a nullable tombstone.
 */
using System.Text.Json.Serialization;

namespace BarcodeReader.Bridge.Protocol;

public sealed record SyncItemPayload (
    BridgeScanResultPayload? ScanResult,
    TombstonePayload? Tombstone
);

public sealed record SyncCompletePayload (
    int ItemsSent,
    DateTime SyncCursorUtc
);

public sealed record SyncAckPayload (
    bool Received
);

public sealed record HistoryRequestPayload (
    DateTime? SinceUtc = null
);

public sealed record HistoryResponsePayload (
    IReadOnlyList<BridgeScanResultPayload> Items
);

public sealed record FavoriteChangePayload (
    Guid ScanId,
    DateTime ChangedAtUtc
);

public sealed record ErrorPayload (
    string Code,
    string Message,
    Guid? RequestId = null,
    bool Retryable = false
);
