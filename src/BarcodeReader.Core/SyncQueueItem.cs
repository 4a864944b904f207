namespace BarcodeReader.Core;

public sealed record SyncQueueItem
{
    /// <summary>
    /// No required modifier, so an initializer that omits it leaves 0; required members must be
    /// set, while Status, Attempts and LastAttemptAtUtc take their enum, 0 and null defaults.
    /// </summary>
    public long QueueId { get; init; }
    public required Guid ScanId { get; init; }
    public required Guid TargetDeviceId { get; init; }
    public required SyncOperationType OperationType { get; init; }
    public required string PayloadJson { get; init; }
    public SyncQueueStatus Status { get; init; }
    public int Attempts { get; init; }
    public required DateTime CreatedAtUtc { get; init; }
    /// <summary>
    /// Null when no attempt has been recorded; the record is immutable, so updating it means
    /// building a copy with a with-expression.
    /// </summary>
    public DateTime? LastAttemptAtUtc { get; init; }
}
