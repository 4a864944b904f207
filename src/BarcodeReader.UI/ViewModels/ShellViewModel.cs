using BarcodeReader.UI.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BarcodeReader.UI.ViewModels;

/// <summary>
/// The shell: the list of pages and the one shown, which starts on Scan.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly INavigationService _navigationService;

    /// <summary>
    /// The order here is the order on screen. The first item is the start page the constructor
    /// selects.
    /// </summary>
    public IReadOnlyList<NavItemViewModel> NavItems { get; } =
    [
        new() { Label = "Scan", Glyph = "\uE722", ViewModelType = typeof(ScanViewModel) },
        new() { Label = "History", Glyph = "\uE81C", ViewModelType = typeof(HistoryViewModel) },
        new() { Label = "Favorites", Glyph = "\uE734", ViewModelType = typeof(FavoritesViewModel) },
        new() { Label = "Generate", Glyph = "\uED14", ViewModelType = typeof(GenerateViewModel) },
        new() { Label = "Connected devices", Glyph = "\uE703", ViewModelType = typeof(ConnectedDevicesViewModel) },
        new() { Label = "Settings", Glyph = "\uE713", ViewModelType = typeof(SettingsViewModel) },
        new() { Label = "About", Glyph = "\uE946", ViewModelType = typeof(AboutViewModel) },
    ];

    [ObservableProperty]
    private NavItemViewModel? _selectedNavItem;

    public object? CurrentViewModel => _navigationService.CurrentViewModel;

    public ShellViewModel(INavigationService navigationService)
    {
        _navigationService = navigationService;
        // Forwards each navigation as a change of CurrentViewModel so the bound content updates.
        // Without it, bindings keep the old page.
        _navigationService.CurrentViewModelChanged += (_, _) => OnPropertyChanged(nameof(CurrentViewModel));
        // Set through the property so OnSelectedNavItemChanged runs and navigates. Assigning the
        // field would skip that navigation.
        SelectedNavItem = NavItems[0];
    }

    partial void OnSelectedNavItemChanged(NavItemViewModel? value)
    {
        // A null selection leaves the current page in place.
        if (value is not null)
            _navigationService.NavigateTo(value.ViewModelType);
    }
}
