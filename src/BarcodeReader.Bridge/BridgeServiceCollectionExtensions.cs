using BarcodeReader.Application.Services;
using BarcodeReader.Bridge.Pairing;
using BarcodeReader.Bridge.Sync;
using BarcodeReader.Bridge.Transport;
using BarcodeReader.Bridge.Transport.Lan;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BarcodeReader.Bridge;

public static class BridgeServiceCollectionExtensions
{
    /// <summary>
    /// All registrations are singletons so the router, handlers and BridgeService share one set of
    /// event subscriptions and one peer map.
    /// </summary>
    public static IServiceCollection AddBridge(this IServiceCollection services)
    {
        // Default LAN ports and broadcast discovery, unless the caller registered its own options.
        services.TryAddSingleton(new LanOptions());
        services.AddSingleton<LanDiscoveryService>();
        services.AddSingleton<LanTransport>();
        // Forwards the interface to the concrete singleton so both resolve to the same instance
        // rather than two separate LAN transports.
        services.AddSingleton<ILanTransport>(sp => sp.GetRequiredService<LanTransport>());

        // No Bluetooth transport is implemented in this build; the no-op keeps DI complete while
        // connecting or sending through it fails with an explicit "not available" error.
        services.AddSingleton<IBluetoothTransport, NoOpBluetoothTransport>();

        services.AddSingleton<BridgeTransportRouter>();
        services.AddSingleton<IPairingService, PairingService>();

        services.AddSingleton<ConflictResolver>();
        services.AddSingleton<PendingFavoriteBuffer>();
        services.AddSingleton<ScanShareHandler>();
        services.AddSingleton<SyncOrchestrator>();
        services.AddSingleton<IBridgeService, BridgeService>();

        return services;
    }
}
