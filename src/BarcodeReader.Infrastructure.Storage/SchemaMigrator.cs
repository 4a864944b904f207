using Microsoft.Data.Sqlite;

namespace BarcodeReader.Infrastructure.Storage;

/// <summary>
/// Applies schema migrations in order and tracks progress in SQLite's user_version. Migration i
/// moves the database to version i+1.
/// </summary>
public sealed class SchemaMigrator
{
    private readonly SqliteConnectionFactory connectionFactory;

    /// <summary>
    /// Each entry is one schema version, and new migrations may only be appended. Reordering or
    /// editing an applied entry desynchronises user_version from the real schema.
    /// </summary>
    private static readonly string[] Migrations =
    [
        // V1
        """
CREATE TABLE IF NOT EXISTS Scans (
    ScanId TEXT PRIMARY KEY,
    Format TEXT NOT NULL,
    RawValue TEXT NOT NULL,
    DisplayValue TEXT NOT NULL,
    ResultType TEXT NOT NULL,
    MetadataJson TEXT NOT NULL DEFAULT '{}',
    ScannedAtUtc TEXT NOT NULL,
    SourceDeviceId TEXT NOT NULL,
    IsFavorite INTEGER NOT NULL DEFAULT 0,
    FavoriteChangedAtUtc TEXT NULL,
    ModifiedAtUtc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_Scans_ScannedAtUtc ON Scans(ScannedAtUtc);
CREATE INDEX IF NOT EXISTS IX_Scans_Format ON Scans(Format);
CREATE INDEX IF NOT EXISTS IX_Scans_ResultType ON Scans(ResultType);
CREATE INDEX IF NOT EXISTS IX_Scans_IsFavorite ON Scans(IsFavorite);
CREATE INDEX IF NOT EXISTS IX_Scans_RawValue ON Scans(RawValue);

CREATE TABLE IF NOT EXISTS Devices (
    DeviceId TEXT PRIMARY KEY,
    DeviceName TEXT NOT NULL,
    Platform TEXT NOT NULL,
    LastKnownCapabilitiesJson TEXT NOT NULL DEFAULT '[]',
    LastSeenUtc TEXT NULL,
    CreatedAtUtc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Pairings (
    DeviceId TEXT PRIMARY KEY REFERENCES Devices(DeviceId),
    PairedAtUtc TEXT NOT NULL,
    TrustKeyId TEXT NOT NULL,
    Status TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS SyncQueue (
    QueueId INTEGER PRIMARY KEY AUTOINCREMENT,
    ScanId TEXT NOT NULL,
    TargetDeviceId TEXT NOT NULL,
    OperationType TEXT NOT NULL,
    PayloadJson TEXT NOT NULL,
    Status TEXT NOT NULL DEFAULT 'pending',
    Attempts INTEGER NOT NULL DEFAULT 0,
    CreatedAtUtc TEXT NOT NULL,
    LastAttemptAtUtc TEXT NULL
);

CREATE TABLE IF NOT EXISTS SyncTombstones (
    ScanId TEXT PRIMARY KEY,
    DeletedAtUtc TEXT NOT NULL,
    CreatedAtUtc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS ApplicationSettings (
    Key TEXT PRIMARY KEY,
    ValueJson TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL
);
""",
        // V2
        """
CREATE TABLE IF NOT EXISTS Secrets (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);
"""
    ];

    public SchemaMigrator(SqliteConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    public async Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);

        using (var pragmaCmd = connection.CreateCommand())
        {
            // WAL is a persistent database setting, but foreign_keys applies only to this
            // connection, so it has no effect on connections opened elsewhere.
            pragmaCmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
            await pragmaCmd.ExecuteNonQueryAsync(cancellationToken);
        }

        var currentVersion = await GetUserVersionAsync(connection, cancellationToken);

        // A new database reports user_version 0 and so runs every migration. A version at or above
        // Migrations.Length runs nothing.
        for (var i = currentVersion; i < Migrations.Length; i++)
        {
            using var transaction = connection.BeginTransaction();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = Migrations[i];
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // The version is set inside the same transaction as the migration script, so a
                // failed script leaves the version unchanged and the migration is retried on the
                // next start.
                cmd.CommandText = $"PRAGMA user_version = {i + 1};";
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            transaction.Commit();
        }
    }

    private static async Task<int> GetUserVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(result);
    }
}
