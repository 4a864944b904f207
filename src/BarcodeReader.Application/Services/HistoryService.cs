using System.Globalization;
using System.Text;
using System.Text.Json;
using BarcodeReader.Application.Ports;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// Scan history over the scan repository; every change is stamped with the current UTC time.
/// </summary>
public sealed class HistoryService : IHistoryService
{
    private readonly IScanRepository _scanRepository;

    public HistoryService(IScanRepository scanRepository) => _scanRepository = scanRepository;

    public Task<IReadOnlyList<ScanResult>> QueryAsync(HistoryQuery query, CancellationToken cancellationToken = default) =>
        _scanRepository.QueryAsync(query, cancellationToken);

    public Task<ScanResult?> GetByIdAsync(Guid scanId, CancellationToken cancellationToken = default) =>
        _scanRepository.GetByIdAsync(scanId, cancellationToken);

    public async Task<ScanResult> AddAsync(ScanResult scan, CancellationToken cancellationToken = default)
    {
        await _scanRepository.UpsertAsync(scan, cancellationToken);
        return scan;
    }

    public Task DeleteAsync(Guid scanId, CancellationToken cancellationToken = default) =>
        _scanRepository.DeleteAsync(scanId, DateTime.UtcNow, cancellationToken);

    public Task DeleteAllAsync(CancellationToken cancellationToken = default) =>
        _scanRepository.DeleteAllAsync(cancellationToken);

    public Task SetFavoriteAsync(Guid scanId, bool isFavorite, CancellationToken cancellationToken = default) =>
        _scanRepository.SetFavoriteAsync(scanId, isFavorite, DateTime.UtcNow, cancellationToken);

    /// <summary>
    /// Writes the query's rows (every row when query is null) as CSV with a header row and every
    /// field quoted, or as a JSON array of the same fields.
    /// </summary>
    public async Task<string> ExportAsync(
        HistoryExportFormat format,
        string filePath,
        HistoryQuery? query = null,
        CancellationToken cancellationToken = default)
    {
        var scans = await _scanRepository.QueryAsync(query ?? new HistoryQuery(), cancellationToken);
        var rows = scans.Select(s => new ExportRow(
            s.ScanId, s.ScannedAtUtc.ToString("O", CultureInfo.InvariantCulture), s.Format.Value, s.ResultType.Value,
            s.RawValue, s.DisplayValue, s.IsFavorite, s.SourceDeviceId)).ToList();

        var content = format == HistoryExportFormat.Json
            ? JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true })
            : ToCsv(rows);
        await File.WriteAllTextAsync(filePath, content, cancellationToken);
        return filePath;
    }

    private static string ToCsv(IEnumerable<ExportRow> rows)
    {
        var columns = typeof(ExportRow).GetProperties();
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(",", columns.Select(c => Quote(c.Name))));
        foreach (var row in rows)
            csv.AppendLine(string.Join(",", columns.Select(c => Quote(Convert.ToString(c.GetValue(row), CultureInfo.InvariantCulture) ?? string.Empty))));
        return csv.ToString();
    }

    /// <summary>
    /// Quotes a field and doubles the quotes inside it, so commas and line breaks stay in the field.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    private sealed record ExportRow(
        Guid ScanId,
        string ScannedAtUtc,
        string Format,
        string ResultType,
        string RawValue,
        string DisplayValue,
        bool IsFavorite,
        Guid SourceDeviceId);
}
