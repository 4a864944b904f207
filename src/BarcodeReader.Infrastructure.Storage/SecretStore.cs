using BarcodeReader.Application.Ports;
using Dapper;

namespace BarcodeReader.Infrastructure.Storage;

/// <summary>
/// Keeps secrets in their own Secrets table, apart from ApplicationSettings.
/// </summary>
public sealed class SecretStore : ISecretStore
{
    private readonly SqliteConnectionFactory connectionFactory;

    public SecretStore(SqliteConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        return await connection.QuerySingleOrDefaultAsync<string>("SELECT Value FROM Secrets WHERE Key = @Key", new { Key = key });
    }

    public async Task SetAsync(string key, string secret, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await connection.ExecuteAsync(
            "INSERT INTO Secrets (Key, Value) VALUES (@Key, @Value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value",
            new { Key = key, Value = secret });
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await connection.ExecuteAsync("DELETE FROM Secrets WHERE Key = @Key", new { Key = key });
    }
}
