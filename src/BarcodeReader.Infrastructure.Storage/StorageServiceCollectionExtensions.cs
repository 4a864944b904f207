using BarcodeReader.Application.Ports;
using Microsoft.Extensions.DependencyInjection;

namespace BarcodeReader.Infrastructure.Storage;

public static class StorageServiceCollectionExtensions
{
    /// <summary>
    /// Registers the SQLite storage over the database file at databasePath; SchemaMigrator must run
    /// before the repositories are used.
    /// </summary>
    public static IServiceCollection AddStorage(this IServiceCollection services, string databasePath)
    {
        services.AddSingleton(new SqliteConnectionFactory(databasePath));
        services.AddSingleton<SchemaMigrator>();
        services.AddSingleton<IScanRepository, ScanRepository>();
        services.AddSingleton<IDeviceRepository, DeviceRepository>();
        services.AddSingleton<IPairingRepository, PairingRepository>();
        services.AddSingleton<ISyncQueueRepository, SyncQueueRepository>();
        services.AddSingleton<ISettingsRepository, SettingsRepository>();
        services.AddSingleton<ISecretStore, SecretStore>();
        return services;
    }
}
