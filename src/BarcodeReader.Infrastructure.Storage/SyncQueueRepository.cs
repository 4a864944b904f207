using System.Globalization;
using BarcodeReader.Application.Ports;
using BarcodeReader.Core;
using Dapper;

namespace BarcodeReader.Infrastructure.Storage;

/// <summary>
/// Stores the outgoing sync queue; operation types and statuses are written as lowercase names,
/// as the table's 'pending' default is.
/// </summary>
public sealed class SyncQueueRepository : ISyncQueueRepository
{
    private readonly SqliteConnectionFactory connectionFactory;

    public SyncQueueRepository(SqliteConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    public async Task<long> EnqueueAsync(SyncQueueItem item, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        return await connection.ExecuteScalarAsync<long>("""
INSERT INTO SyncQueue (ScanId, TargetDeviceId, OperationType, PayloadJson, Status, Attempts, CreatedAtUtc, LastAttemptAtUtc)
VALUES (@ScanId, @TargetDeviceId, @OperationType, @PayloadJson, @Status, @Attempts, @CreatedAtUtc, @LastAttemptAtUtc)
RETURNING QueueId
""", new
        {
            ScanId = item.ScanId.ToString(),
            TargetDeviceId = item.TargetDeviceId.ToString(),
            OperationType = ToText(item.OperationType),
            item.PayloadJson,
            Status = ToText(item.Status),
            item.Attempts,
            CreatedAtUtc = item.CreatedAtUtc.ToString("O"),
            LastAttemptAtUtc = item.LastAttemptAtUtc?.ToString("O"),
        });
    }

    /// <summary>
    /// Every item not yet delivered, oldest first.
    /// </summary>
    public async Task<IReadOnlyList<SyncQueueItem>> GetPendingAsync(CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        var rows = await connection.QueryAsync<SyncQueueRow>(
            "SELECT * FROM SyncQueue WHERE Status <> @Delivered ORDER BY QueueId",
            new { Delivered = ToText(SyncQueueStatus.Delivered) });
        return rows.Select(r => r.ToDomain()).ToList();
    }

    /// <summary>
    /// Each move to Sent counts as one attempt and stamps LastAttemptAtUtc.
    /// </summary>
    public async Task UpdateStatusAsync(long queueId, SyncQueueStatus status, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        var sent = status == SyncQueueStatus.Sent;
        await connection.ExecuteAsync("""
UPDATE SyncQueue SET
    Status = @Status,
    Attempts = Attempts + @Increment,
    LastAttemptAtUtc = CASE WHEN @Increment = 1 THEN @Now ELSE LastAttemptAtUtc END
WHERE QueueId = @QueueId
""", new { QueueId = queueId, Status = ToText(status), Increment = sent ? 1 : 0, Now = DateTime.UtcNow.ToString("O") });
    }

    private static string ToText<T>(T value) where T : struct, Enum => value.ToString().ToLowerInvariant();

    private sealed class SyncQueueRow
    {
        public long QueueId { get; init; }
        public string ScanId { get; init; } = "";
        public string TargetDeviceId { get; init; } = "";
        public string OperationType { get; init; } = "";
        public string PayloadJson { get; init; } = "";
        public string Status { get; init; } = "";
        public long Attempts { get; init; }
        public string CreatedAtUtc { get; init; } = "";
        public string? LastAttemptAtUtc { get; init; }

        public SyncQueueItem ToDomain() => new()
        {
            QueueId = QueueId,
            ScanId = Guid.Parse(ScanId),
            TargetDeviceId = Guid.Parse(TargetDeviceId),
            OperationType = Enum.Parse<SyncOperationType>(OperationType, ignoreCase: true),
            PayloadJson = PayloadJson,
            Status = Enum.Parse<SyncQueueStatus>(Status, ignoreCase: true),
            Attempts = (int)Attempts,
            CreatedAtUtc = DateTime.Parse(CreatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            LastAttemptAtUtc = LastAttemptAtUtc is null ? null : DateTime.Parse(LastAttemptAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        };
    }
}
