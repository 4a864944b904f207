using BarcodeReader.Application.Services;

namespace BarcodeReader.UI.ViewModels;

public sealed class FavoritesViewModel : HistoryListViewModelBase
{
    public FavoritesViewModel(IHistoryService historyService, ScanResultDetailViewModel detail)
        : base(historyService, detail)
    {
    }

    /// <summary>
    /// Blank or whitespace search text becomes null, which means no text filter; results
    /// are always favourites only, newest first.
    /// </summary>
    protected override HistoryQuery BuildQuery() => new()
    {
        SearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText,
        FavoritesOnly = true,
        SortOrder = HistorySortOrder.NewestFirst
    };
}
