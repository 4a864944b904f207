using BarcodeReader.Application.Ports;
using Dapper;

namespace BarcodeReader.Infrastructure.Storage;

/// <summary>
/// Stores non-secret settings as JSON text in the ApplicationSettings table.
/// </summary>
public sealed class SettingsRepository : ISettingsRepository
{
    private readonly SqliteConnectionFactory connectionFactory;

    public SettingsRepository(SqliteConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        return await connection.QuerySingleOrDefaultAsync<string>("SELECT ValueJson FROM ApplicationSettings WHERE Key = @Key", new { Key = key });
    }

    public async Task SetAsync(string key, string valueJson, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await connection.ExecuteAsync("""
INSERT INTO ApplicationSettings (Key, ValueJson, UpdatedAtUtc)
VALUES (@Key, @ValueJson, @UpdatedAtUtc)
ON CONFLICT(Key) DO UPDATE SET ValueJson = excluded.ValueJson, UpdatedAtUtc = excluded.UpdatedAtUtc
""", new { Key = key, ValueJson = valueJson, UpdatedAtUtc = DateTime.UtcNow.ToString("O") });
    }
}
