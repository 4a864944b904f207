using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>Defines filtering and paging for scan history queries.</summary>
public sealed record HistoryQuery
{
    /// <summary>Gets free text to search in scan content, title, notes, keywords or enum names.</summary>
    public string? SearchText { get; init; }

    /// <summary>Gets the exact barcode format filter.</summary>
    public BarcodeFormat? FormatFilter { get; init; }

    /// <summary>Gets the exact result type filter.</summary>
    public ResultType? ResultTypeFilter { get; init; }

    /// <summary>Gets a value indicating whether only favorites should be returned.</summary>
    public bool? FavoritesOnly { get; init; }

    /// <summary>Gets the inclusive UTC creation lower bound.</summary>
    public DateTime? FromUtc { get; init; }

    /// <summary>Gets the inclusive UTC creation upper bound.</summary>
    public DateTime? ToUtc { get; init; }

    /// <summary>Gets the requested sort order.</summary>
    public HistorySortOrder SortOrder { get; init; }

    /// <summary>Gets the number of entries to skip.</summary>
    public int? Skip { get; init; }

    /// <summary>Gets the maximum number of entries to return.</summary>
    public int? Take { get; init; }
}
