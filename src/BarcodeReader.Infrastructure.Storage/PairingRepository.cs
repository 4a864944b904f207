using System.Globalization;
using BarcodeReader.Application.Ports;
using BarcodeReader.Core;
using Dapper;

namespace BarcodeReader.Infrastructure.Storage;

/// <summary>
/// Stores trust records in the Pairings table; the device's name and platform are read from its
/// Devices row, so a pairing is only listed while that row exists.
/// </summary>
public sealed class PairingRepository : IPairingRepository
{
    private const string SelectSql = """
SELECT p.DeviceId, d.DeviceName, d.Platform, p.PairedAtUtc, p.TrustKeyId, p.Status
FROM Pairings p JOIN Devices d ON d.DeviceId = p.DeviceId
""";

    private readonly SqliteConnectionFactory connectionFactory;

    public PairingRepository(SqliteConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<TrustRecord>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        return (await connection.QueryAsync<PairingRow>(SelectSql)).Select(r => r.ToDomain()).ToList();
    }

    public async Task<TrustRecord?> GetByDeviceIdAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        var row = await connection.QuerySingleOrDefaultAsync<PairingRow>(SelectSql + " WHERE p.DeviceId = @DeviceId", new { DeviceId = deviceId.ToString() });
        return row?.ToDomain();
    }

    public async Task UpsertAsync(TrustRecord record, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await connection.ExecuteAsync("""
INSERT INTO Pairings (DeviceId, PairedAtUtc, TrustKeyId, Status, UpdatedAtUtc)
VALUES (@DeviceId, @PairedAtUtc, @TrustKeyId, @Status, @UpdatedAtUtc)
ON CONFLICT(DeviceId) DO UPDATE SET
    PairedAtUtc = excluded.PairedAtUtc,
    TrustKeyId = excluded.TrustKeyId,
    Status = excluded.Status,
    UpdatedAtUtc = excluded.UpdatedAtUtc
""", new
        {
            DeviceId = record.DeviceId.ToString(),
            PairedAtUtc = record.PairedAtUtc.ToString("O"),
            record.TrustKeyId,
            Status = record.Status.ToString().ToLowerInvariant(),
            UpdatedAtUtc = DateTime.UtcNow.ToString("O"),
        });
    }

    public async Task DeleteAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await connection.ExecuteAsync("DELETE FROM Pairings WHERE DeviceId = @DeviceId", new { DeviceId = deviceId.ToString() });
    }

    private sealed class PairingRow
    {
        public string DeviceId { get; init; } = "";
        public string DeviceName { get; init; } = "";
        public string Platform { get; init; } = "";
        public string PairedAtUtc { get; init; } = "";
        public string TrustKeyId { get; init; } = "";
        public string Status { get; init; } = "";

        public TrustRecord ToDomain() => new()
        {
            DeviceId = Guid.Parse(DeviceId),
            DeviceName = DeviceName,
            Platform = Platform,
            PairedAtUtc = DateTime.Parse(PairedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            TrustKeyId = TrustKeyId,
            Status = Enum.Parse<TrustStatus>(Status, ignoreCase: true),
        };
    }
}
