/*
 * Registers the UI layer with the dependency-injection container through one AddUi extension call:
 * the navigation service, theme service and shell window as singletons, and each page view model
 * as transient. The same collection is returned so further registrations can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using BarcodeReader.UI.Navigation;
using BarcodeReader.UI.Theming;
using BarcodeReader.UI.ViewModels;
using BarcodeReader.UI.Views;

namespace BarcodeReader.UI;

public static class UiServiceCollectionExtensions
{
    public static IServiceCollection AddUi(this IServiceCollection services)
    {
        // Shell-wide singletons (every page shares the same instances)
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<ShellWindow>();

        services.AddTransient<ShellViewModel>();

        // Transient lifetime gives every resolution a new view model, so page state is not carried
        // over from an earlier instance.
        services.AddTransient<ScanResultDetailViewModel>();
        services.AddTransient<ScanViewModel>();
        services.AddTransient<HistoryViewModel>();
        services.AddTransient<FavoritesViewModel>();
        services.AddTransient<GenerateViewModel>();
        services.AddTransient<ConnectedDevicesViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<AboutViewModel>();

        return services;
    }
}
