using System.Text;
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;
using Dapper;

namespace BarcodeReader.Infrastructure.Storage;

/// <summary>
/// Stores scans in SQLite with timestamps as ISO 8601 "O" strings and GUIDs as text. Range filters
/// and sync cut-offs compare these strings, so every timestamp must be written in the same kind and
/// format for text order to match time order.
/// </summary>
public sealed class ScanRepository : IScanRepository
{
    private readonly SqliteConnectionFactory connectionFactory;

    public ScanRepository(SqliteConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    public async Task<ScanResult?> GetByIdAsync(Guid scanId, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        var row = await connection.QuerySingleOrDefaultAsync<ScanRow>("SELECT * FROM Scans WHERE ScanId = @ScanId", new { ScanId = scanId.ToString() });
        return row?.ToDomain();
    }

    /// <summary>
    /// Builds the WHERE clause from only the filters that are set. User text goes in through
    /// parameters, never into the SQL string.
    /// </summary>
    public async Task<IReadOnlyList<ScanResult>> QueryAsync(HistoryQuery query, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        var sql = new StringBuilder("SELECT * FROM Scans WHERE 1=1");
        var p = new DynamicParameters();
        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            sql.Append(" AND (RawValue LIKE @Search OR DisplayValue LIKE @Search)");
            // Wildcards wrap the search text, so "%" or "_" typed by the user act as LIKE patterns
            // rather than literal characters.
            p.Add("Search", $"%{query.SearchText}%");
        }
        if (query.FormatFilter is { } format) { sql.Append(" AND Format = @Format"); p.Add("Format", format.Value); }
        if (query.ResultTypeFilter is { } resultType) { sql.Append(" AND ResultType = @ResultType"); p.Add("ResultType", resultType.Value); }
        // A null FavoritesOnly is treated the same as false.
        if (query.FavoritesOnly == true) sql.Append(" AND IsFavorite = 1");
        // Both bounds are inclusive. For example, From 2024-01-01T00:00:00.0000000Z matches a scan
        // stored with exactly that string.
        if (query.FromUtc is { } from) { sql.Append(" AND ScannedAtUtc >= @From"); p.Add("From", from.ToString("O")); }
        if (query.ToUtc is { } to) { sql.Append(" AND ScannedAtUtc <= @To"); p.Add("To", to.ToString("O")); }
        sql.Append(query.SortOrder == HistorySortOrder.NewestFirst ? " ORDER BY ScannedAtUtc DESC" : " ORDER BY ScannedAtUtc ASC");
        // Skip is ignored unless Take is set, because SQLite accepts OFFSET only after a LIMIT.
        if (query.Take is { } take)
        {
            sql.Append(" LIMIT @Take"); p.Add("Take", take);
            if (query.Skip is { } skip) { sql.Append(" OFFSET @Skip"); p.Add("Skip", skip); }
        }
        return (await connection.QueryAsync<ScanRow>(sql.ToString(), p)).Select(r => r.ToDomain()).ToList();
    }

    /// <summary>
    /// Inserts a new scan or overwrites every column of an existing one with the same ScanId. The
    /// incoming row wins outright, with no comparison of ModifiedAtUtc.
    /// </summary>
    public async Task UpsertAsync(ScanResult scan, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await connection.ExecuteAsync("""
INSERT INTO Scans (ScanId, Format, RawValue, DisplayValue, ResultType, MetadataJson, ScannedAtUtc, SourceDeviceId, IsFavorite, FavoriteChangedAtUtc, ModifiedAtUtc)
VALUES (@ScanId, @Format, @RawValue, @DisplayValue, @ResultType, @MetadataJson, @ScannedAtUtc, @SourceDeviceId, @IsFavorite, @FavoriteChangedAtUtc, @ModifiedAtUtc)
ON CONFLICT(ScanId) DO UPDATE SET
    Format = excluded.Format,
    RawValue = excluded.RawValue,
    DisplayValue = excluded.DisplayValue,
    ResultType = excluded.ResultType,
    MetadataJson = excluded.MetadataJson,
    ScannedAtUtc = excluded.ScannedAtUtc,
    SourceDeviceId = excluded.SourceDeviceId,
    IsFavorite = excluded.IsFavorite,
    FavoriteChangedAtUtc = excluded.FavoriteChangedAtUtc,
    ModifiedAtUtc = excluded.ModifiedAtUtc
""", ScanRow.FromDomain(scan));
    }

    /// <summary>
    /// Deletes the scan and records a tombstone in one transaction, so sync never sees one without
    /// the other. A tombstone is written even when no scan with that id exists.
    /// </summary>
    public async Task DeleteAsync(Guid scanId, DateTime deletedAtUtc, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        await connection.ExecuteAsync("DELETE FROM Scans WHERE ScanId = @ScanId", new { ScanId = scanId.ToString() }, transaction);
        await connection.ExecuteAsync("""
INSERT INTO SyncTombstones (ScanId, DeletedAtUtc, CreatedAtUtc)
VALUES (@ScanId, @DeletedAtUtc, @CreatedAtUtc)
ON CONFLICT(ScanId) DO UPDATE SET DeletedAtUtc = excluded.DeletedAtUtc
""", new { ScanId = scanId.ToString(), DeletedAtUtc = deletedAtUtc.ToString("O"), CreatedAtUtc = deletedAtUtc.ToString("O") }, transaction);
        transaction.Commit();
    }

    /// <summary>
    /// Tombstones are written before the rows are removed because the insert selects its ScanIds
    /// from Scans. Reversing the order would record nothing.
    /// </summary>
    public async Task DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        // One timestamp is taken before the transaction, so every tombstone from this call shares
        // the same DeletedAtUtc.
        var now = DateTime.UtcNow.ToString("O");
        using var transaction = connection.BeginTransaction();
        await connection.ExecuteAsync("""
INSERT INTO SyncTombstones (ScanId, DeletedAtUtc, CreatedAtUtc)
SELECT ScanId, @Now, @Now FROM Scans WHERE true
ON CONFLICT(ScanId) DO UPDATE SET DeletedAtUtc = excluded.DeletedAtUtc
""", new { Now = now }, transaction);
        await connection.ExecuteAsync("DELETE FROM Scans", transaction: transaction);
        transaction.Commit();
    }

    /// <summary>
    /// Bumps ModifiedAtUtc together with the favourite flag so GetChangedSinceAsync reports the
    /// change. Updating an unknown id does nothing.
    /// </summary>
    public async Task SetFavoriteAsync(Guid scanId, bool isFavorite, DateTime changedAtUtc, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await connection.ExecuteAsync(
            "UPDATE Scans SET IsFavorite = @IsFavorite, FavoriteChangedAtUtc = @ChangedAtUtc, ModifiedAtUtc = @ChangedAtUtc WHERE ScanId = @ScanId",
            new { ScanId = scanId.ToString(), IsFavorite = isFavorite ? 1 : 0, ChangedAtUtc = changedAtUtc.ToString("O") });
    }

    /// <summary>
    /// Matches RawValue exactly, and the boundary is inclusive: a scan at exactly sinceUtc counts
    /// as a duplicate.
    /// </summary>
    public async Task<bool> ExistsRecentDuplicateAsync(string rawValue, DateTime sinceUtc, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        var count = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(1) FROM Scans WHERE RawValue = @RawValue AND ScannedAtUtc >= @SinceUtc",
            new { RawValue = rawValue, SinceUtc = sinceUtc.ToString("O") });
        return count > 0;
    }

    /// <summary>
    /// A null sinceUtc returns every scan, for a full sync. Otherwise the match is inclusive on
    /// ModifiedAtUtc, so a row stamped exactly at the cut-off is returned again on the next call.
    /// </summary>
    public async Task<IReadOnlyList<ScanResult>> GetChangedSinceAsync(DateTime? sinceUtc, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        var rows = sinceUtc is { } since
            ? await connection.QueryAsync<ScanRow>("SELECT * FROM Scans WHERE ModifiedAtUtc >= @Since", new { Since = since.ToString("O") })
            : await connection.QueryAsync<ScanRow>("SELECT * FROM Scans");
        return rows.Select(r => r.ToDomain()).ToList();
    }

    /// <summary>
    /// Has the same null and inclusive-boundary rules as GetChangedSinceAsync, but filters on
    /// DeletedAtUtc.
    /// </summary>
    public async Task<IReadOnlyList<Tombstone>> GetTombstonesSinceAsync(DateTime? sinceUtc, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        var rows = sinceUtc is { } since
            ? await connection.QueryAsync<TombstoneRow>("SELECT * FROM SyncTombstones WHERE DeletedAtUtc >= @Since", new { Since = since.ToString("O") })
            : await connection.QueryAsync<TombstoneRow>("SELECT * FROM SyncTombstones");
        return rows.Select(r => r.ToDomain()).ToList();
    }

    public async Task<Tombstone?> GetTombstoneAsync(Guid scanId, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        var row = await connection.QuerySingleOrDefaultAsync<TombstoneRow>("SELECT * FROM SyncTombstones WHERE ScanId = @ScanId", new { ScanId = scanId.ToString() });
        return row?.ToDomain();
    }

    private sealed class TombstoneRow
    {
        public string ScanId { get; init; } = "";
        public string DeletedAtUtc { get; init; } = "";
        public string CreatedAtUtc { get; init; } = "";

        public Tombstone ToDomain() => new()
        {
            ScanId = Guid.Parse(ScanId),
            DeletedAtUtc = DateTime.Parse(DeletedAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
            CreatedAtUtc = DateTime.Parse(CreatedAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
        };
    }

    /// <summary>
    /// Column names must match the Scans table, because queries use SELECT * and Dapper maps
    /// columns by name.
    /// </summary>
    private sealed class ScanRow
    {
        public string ScanId { get; init; } = "";
        public string Format { get; init; } = "";
        public string RawValue { get; init; } = "";
        public string DisplayValue { get; init; } = "";
        public string ResultType { get; init; } = "";
        public string MetadataJson { get; init; } = "{}";
        public string ScannedAtUtc { get; init; } = "";
        public string SourceDeviceId { get; init; } = "";
        /// <summary>
        /// SQLite has no boolean type, so the flag is read as an integer and any nonzero value
        /// counts as true.
        /// </summary>
        public long IsFavorite { get; init; }
        public string? FavoriteChangedAtUtc { get; init; }
        public string ModifiedAtUtc { get; init; } = "";

        public ScanResult ToDomain() => new()
        {
            ScanId = Guid.Parse(ScanId),
            Format = new BarcodeFormat(Format),
            RawValue = RawValue,
            DisplayValue = DisplayValue,
            ResultType = new ResultType(ResultType),
            MetadataJson = MetadataJson,
            ScannedAtUtc = DateTime.Parse(ScannedAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
            SourceDeviceId = Guid.Parse(SourceDeviceId),
            IsFavorite = IsFavorite != 0,
            FavoriteChangedAtUtc = FavoriteChangedAtUtc is null ? null : DateTime.Parse(FavoriteChangedAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
            ModifiedAtUtc = DateTime.Parse(ModifiedAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
        };

        public static object FromDomain(ScanResult scan) => new
        {
            ScanId = scan.ScanId.ToString(),
            Format = scan.Format.Value,
            RawValue = scan.RawValue,
            DisplayValue = scan.DisplayValue,
            ResultType = scan.ResultType.Value,
            MetadataJson = scan.MetadataJson,
            ScannedAtUtc = scan.ScannedAtUtc.ToString("O"),
            SourceDeviceId = scan.SourceDeviceId.ToString(),
            IsFavorite = scan.IsFavorite ? 1 : 0,
            FavoriteChangedAtUtc = scan.FavoriteChangedAtUtc?.ToString("O"),
            ModifiedAtUtc = scan.ModifiedAtUtc.ToString("O"),
        };
    }
}
