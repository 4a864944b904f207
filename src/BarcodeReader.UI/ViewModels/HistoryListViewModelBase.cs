using System.Collections.ObjectModel;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;
using CommunityToolkit.Mvvm.Input;

namespace BarcodeReader.UI.ViewModels;

public abstract partial class HistoryListViewModelBase : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Subclasses use this for operations beyond the shared query, favourite and delete paths.
    /// </summary>
    protected readonly IHistoryService HistoryService;

    public ObservableCollection<ScanResult> Items { get; } = [];
    public ScanResultDetailViewModel Detail { get; }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _searchText = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private ScanResult? _selectedScan;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Counts the refreshes started, so only the latest one fills the list and ends the loading
    /// state.
    /// </summary>
    private int _refreshCount;

    protected HistoryListViewModelBase(IHistoryService historyService, ScanResultDetailViewModel detail)
    {
        HistoryService = historyService;
        Detail = detail;

        // The detail pane clears itself after deleting, so the list must re-query or it would
        // still show the removed entry.
        Detail.Deleted += async (_, _) => await RefreshAsync();

        // Load results as soon as the page is opened, rather than waiting for a
        // Refresh tap; fire-and-forget on the UI thread here is intentional
        _ = RefreshAsync();
    }

    // search text changes re-query automatically
    partial void OnSearchTextChanged(string value) => _ = RefreshAsync();

    // any selection change drives the shared detail pane so history/favorites never
    // have to wire that up separately
    partial void OnSelectedScanChanged(ScanResult? value)
    {
        if (value is not null)
        {
            Detail.Load(value);
        }
    }

    /// <summary>
    /// Called on every refresh, so it must read the current search and filter state rather than
    /// cache it.
    /// </summary>
    protected abstract HistoryQuery BuildQuery();

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // IsLoading is reset in finally so a failed query never leaves the page stuck in its
        // loading state; a refresh overtaken by a newer one changes neither it nor the list.
        var refresh = ++_refreshCount;
        IsLoading = true;
        try
        {
            var results = await HistoryService.QueryAsync(BuildQuery());
            if (refresh != _refreshCount)
            {
                return;
            }
            // The list is cleared only after the query returns, so it keeps showing old results
            // while a query is pending.
            Items.Clear();
            foreach (var result in results)
            {
                Items.Add(result);
            }
        }
        finally
        {
            if (refresh == _refreshCount)
            {
                IsLoading = false;
            }
        }
    }

    [RelayCommand]
    private async Task ToggleFavoriteAsync(ScanResult? scan)
    {
        if (scan is null)
        {
            return;
        }
        // Flips the state held by the passed item, then re-queries so the list reflects the stored
        // value.
        await HistoryService.SetFavoriteAsync(scan.ScanId, !scan.IsFavorite);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync(ScanResult? scan)
    {
        if (scan is null)
        {
            return;
        }
        await HistoryService.DeleteAsync(scan.ScanId);
        await RefreshAsync();
    }
}
