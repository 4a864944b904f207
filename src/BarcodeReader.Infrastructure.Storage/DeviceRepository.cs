using System.Globalization;
using System.Text.Json;
using BarcodeReader.Application.Ports;
using BarcodeReader.Core;
using Dapper;

namespace BarcodeReader.Infrastructure.Storage;

/// <summary>
/// Stores known devices in the Devices table, capabilities as a JSON array.
/// </summary>
public sealed class DeviceRepository : IDeviceRepository
{
    private readonly SqliteConnectionFactory connectionFactory;

    public DeviceRepository(SqliteConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<KnownDevice>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        return (await connection.QueryAsync<DeviceRow>("SELECT * FROM Devices")).Select(r => r.ToDomain()).ToList();
    }

    public async Task<KnownDevice?> GetByIdAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        var row = await connection.QuerySingleOrDefaultAsync<DeviceRow>("SELECT * FROM Devices WHERE DeviceId = @DeviceId", new { DeviceId = deviceId.ToString() });
        return row?.ToDomain();
    }

    public async Task UpsertAsync(KnownDevice device, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await connection.ExecuteAsync("""
INSERT INTO Devices (DeviceId, DeviceName, Platform, LastKnownCapabilitiesJson, LastSeenUtc, CreatedAtUtc)
VALUES (@DeviceId, @DeviceName, @Platform, @LastKnownCapabilitiesJson, @LastSeenUtc, @CreatedAtUtc)
ON CONFLICT(DeviceId) DO UPDATE SET
    DeviceName = excluded.DeviceName,
    Platform = excluded.Platform,
    LastKnownCapabilitiesJson = excluded.LastKnownCapabilitiesJson,
    LastSeenUtc = excluded.LastSeenUtc,
    CreatedAtUtc = excluded.CreatedAtUtc
""", new
        {
            DeviceId = device.DeviceId.ToString(),
            device.DeviceName,
            device.Platform,
            LastKnownCapabilitiesJson = JsonSerializer.Serialize(device.Capabilities),
            LastSeenUtc = device.LastSeenUtc?.ToString("O"),
            CreatedAtUtc = device.CreatedAtUtc.ToString("O"),
        });
    }

    public async Task DeleteAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await connection.ExecuteAsync("DELETE FROM Devices WHERE DeviceId = @DeviceId", new { DeviceId = deviceId.ToString() });
    }

    private sealed class DeviceRow
    {
        public string DeviceId { get; init; } = "";
        public string DeviceName { get; init; } = "";
        public string Platform { get; init; } = "";
        public string LastKnownCapabilitiesJson { get; init; } = "[]";
        public string? LastSeenUtc { get; init; }
        public string CreatedAtUtc { get; init; } = "";

        public KnownDevice ToDomain() => new()
        {
            DeviceId = Guid.Parse(DeviceId),
            DeviceName = DeviceName,
            Platform = Platform,
            Capabilities = JsonSerializer.Deserialize<string[]>(LastKnownCapabilitiesJson) ?? [],
            LastSeenUtc = LastSeenUtc is null ? null : DateTime.Parse(LastSeenUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            CreatedAtUtc = DateTime.Parse(CreatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        };
    }
}
