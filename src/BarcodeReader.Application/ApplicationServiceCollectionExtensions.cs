using BarcodeReader.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BarcodeReader.Application;

public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Registers every Application service as a singleton. The ports they use come from AddStorage,
    /// AddScanner and the program (IKeyboardInjector).
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IHistoryService, HistoryService>();
        services.AddSingleton<IScanResultParser, ScanResultParser>();
        services.AddSingleton<IScannerService, ScannerService>();
        services.AddSingleton<IQrGeneratorService, QrGeneratorService>();
        services.AddSingleton<IDeviceIdentityService, DeviceIdentityService>();
        services.AddSingleton<IAutoTypeService, AutoTypeService>();
        return services;
    }
}
