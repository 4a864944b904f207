using System.IO;
using System.Windows;
using BarcodeReader.Application;
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Bridge;
using BarcodeReader.Infrastructure.Storage;
using BarcodeReader.Scanner;
using BarcodeReader.UI.Input;
using BarcodeReader.UI.Theming;
using BarcodeReader.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace BarcodeReader.UI;

/// <summary>
/// The program's start: composes every part in one container over the database under
/// %LOCALAPPDATA%\BarcodeReader, applies the saved settings and shows the shell.
/// </summary>
public partial class App : System.Windows.Application
{
    private ServiceProvider? _serviceProvider;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BarcodeReader");
        Directory.CreateDirectory(dataFolder);
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(dataFolder, "logs", "barcodereader-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        try
        {
            var services = new ServiceCollection();
            services.AddApplication()
                .AddStorage(Path.Combine(dataFolder, "barcodereader.db"))
                .AddScanner()
                .AddBridge()
                .AddUi();
            services.AddSingleton<IKeyboardInjector, Win32KeyboardInjector>();
            _serviceProvider = services.BuildServiceProvider();

            await _serviceProvider.GetRequiredService<SchemaMigrator>().MigrateAsync();
            var settings = _serviceProvider.GetRequiredService<ISettingsService>();
            _serviceProvider.GetRequiredService<IThemeService>().ApplyTheme((await settings.GetAppearanceSettingsAsync()).Theme);

            // Resolving these subscribes their handlers: the bridge's to the transports, AutoType's
            // to decoded scans.
            var bridge = _serviceProvider.GetRequiredService<IBridgeService>();
            _serviceProvider.GetRequiredService<IAutoTypeService>();

            await bridge.RefreshTrustedDevicesAsync();
            var bridgeSettings = await settings.GetBridgeSettingsAsync();
            if (bridgeSettings.LanEnabled)
                await bridge.EnableLanAsync();
            if (bridgeSettings.BluetoothEnabled)
                await bridge.EnableBluetoothAsync();
            if (bridgeSettings.AutoConnect)
                _ = bridge.DiscoverAsync();

            _serviceProvider.GetRequiredService<ShellWindow>().Show();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "BarcodeReader failed to start");
            MessageBox.Show(ex.Message, "BarcodeReader could not start", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _serviceProvider?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
