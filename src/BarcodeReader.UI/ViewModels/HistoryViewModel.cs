/*
 * Lists local scan history, newest first, narrowed by search text and a filter string. Changing
 * the filter or the search text re-queries through the base RefreshAsync. Deleting everything is
 * followed by a refresh so the list empties. Export reuses BuildQuery, so the CSV holds the same
 * filtered set the page shows.
 */
using System.Windows;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace BarcodeReader.UI.ViewModels;

/// <summary>
/// Filterable list of all local scan history.
/// </summary>
public sealed partial class HistoryViewModel : HistoryListViewModelBase
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _selectedFilter = "all";

    public HistoryViewModel(IHistoryService historyService, ScanResultDetailViewModel detail)
        : base(historyService, detail)
    {
    }

    partial void OnSelectedFilterChanged(string value) => _ = RefreshAsync();

    /// <summary>
    /// A blank or whitespace search becomes null, and "favorites" sets FavoritesOnly with no type
    /// filter. Any other value except "all" becomes a ResultType; for example, "url" gives only url
    /// results and leaves FavoritesOnly null.
    /// </summary>
    protected override HistoryQuery BuildQuery() => new()
    {
        SearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText,
        FavoritesOnly = SelectedFilter == "favorites" ? true : null,
        ResultTypeFilter = SelectedFilter is not ("all" or "favorites") ? new ResultType(SelectedFilter) : null,
        SortOrder = HistorySortOrder.NewestFirst
    };

    [RelayCommand]
    private async Task DeleteAllAsync()
    {
        await HistoryService.DeleteAllAsync();
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        var dialog = new SaveFileDialog { Filter = "CSV file (*.csv)|*.csv", FileName = "scan-history.csv" };
        // ShowDialog returns a nullable bool, and only true (the user confirmed a file) exports;
        // cancelling does nothing.
        if (dialog.ShowDialog() == true)
        {
            await HistoryService.ExportAsync(HistoryExportFormat.Csv, dialog.FileName, BuildQuery());
        }
    }
}
