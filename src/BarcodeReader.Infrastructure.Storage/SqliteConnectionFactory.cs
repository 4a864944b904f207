using Microsoft.Data.Sqlite;

namespace BarcodeReader.Infrastructure.Storage;

/// <summary>
/// Opens connections to the one SQLite database file every repository shares.
/// </summary>
public sealed class SqliteConnectionFactory
{
    private readonly string connectionString;

    public SqliteConnectionFactory(string databasePath)
    {
        connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }

    /// <summary>
    /// Returns a new, closed connection; the caller opens and disposes it.
    /// </summary>
    public SqliteConnection CreateConnection() => new(connectionString);
}
