using System.Net;
using System.Net.Sockets;
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Bridge;
using BarcodeReader.Bridge.Pairing;
using BarcodeReader.Bridge.Protocol;
using BarcodeReader.Bridge.Sync;
using BarcodeReader.Bridge.Transport;
using BarcodeReader.Bridge.Transport.Lan;
using BarcodeReader.Core;
using Microsoft.Extensions.DependencyInjection;

namespace BarcodeReader.Tests;

/// <summary>
/// One instance of the program's services with the Bridge part, on its own database and ports, all
/// on 127.0.0.1.
/// </summary>
public sealed class Peer : IAsyncDisposable
{
    private readonly TestDatabase _database = new TestDatabase().WithApplication();

    public ServiceProvider Provider { get; private set; } = null!;
    public IBridgeService Bridge => Provider.GetRequiredService<IBridgeService>();
    public IPairingService Pairing => Provider.GetRequiredService<IPairingService>();
    public IHistoryService History => Provider.GetRequiredService<IHistoryService>();
    public Guid Id { get; private set; }

    /// <summary>
    /// Both peers get the same discovery port, so each hears the other on loopback. Their TCP ports
    /// differ. The 500 ms window keeps each discovery short.
    /// </summary>
    public static async Task<Peer> StartAsync(int discoveryPort)
    {
        var peer = new Peer();
        peer._database.Services.AddSingleton(new LanOptions
        {
            TcpPort = FreePort(ProtocolType.Tcp), DiscoveryPort = discoveryPort, DiscoveryAddress = "127.0.0.1",
            DiscoveryWindow = TimeSpan.FromMilliseconds(500),
        });
        peer._database.Services.AddBridge();
        peer.Provider = await peer._database.BuildAsync();
        peer.Id = (await peer.Provider.GetRequiredService<IDeviceIdentityService>().GetOrCreateAsync()).DeviceId;
        return peer;
    }

    /// <summary>A port no socket of this protocol is bound to now.</summary>
    public static int FreePort(ProtocolType protocol)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, protocol == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram, protocol);
        // Binding to port 0 lets the OS pick a port. It is released when the socket is disposed on
        // return, and nothing holds it until a peer binds it.
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// The scan's device id is this peer's, so it is stored as originating here.
    /// </summary>
    public async Task<ScanResult> StoreAsync(string raw) => await History.AddAsync(
        Provider.GetRequiredService<IScanResultParser>().Classify("QR_CODE", raw, Guid.NewGuid(), Id, DateTime.UtcNow));

    public async ValueTask DisposeAsync()
    {
        // The provider goes first, since its services use the database disposed next.
        await Provider.DisposeAsync();
        _database.Dispose();
    }
}

public sealed class BridgeTests : IAsyncLifetime
{
    private Peer _a = null!;
    private Peer _b = null!;

    public async Task InitializeAsync()
    {
        // Picked once and shared by both peers, so their discovery traffic meets.
        var discoveryPort = Peer.FreePort(ProtocolType.Udp);
        _a = await Peer.StartAsync(discoveryPort);
        _b = await Peer.StartAsync(discoveryPort);
        // As the program's start does: resolving the bridge subscribes its handlers to the router.
        _ = _a.Bridge;
        // Only B listens on LAN; A finds it through discovery.
        await _b.Bridge.EnableLanAsync();
    }

    public async Task DisposeAsync()
    {
        await _a.DisposeAsync();
        await _b.DisposeAsync();
    }

    /// <summary>A discovers B and asks to pair; B answers with accept or reject.</summary>
    private async Task<(PairingResult Result, IncomingPairingRequest Request)> PairAsync(bool accept)
    {
        var target = Assert.Single(await _a.Bridge.DiscoverAsync());
        var requested = new TaskCompletionSource<IncomingPairingRequest>();
        // Removed in finally, so a later pairing in the same test is not answered through this
        // source. TrySetResult ignores repeats.
        EventHandler<IncomingPairingRequest> onRequest = (_, request) => requested.TrySetResult(request);
        _b.Pairing.PairingRequested += onRequest;
        try
        {
            var attempt = await _a.Pairing.InitiatePairingAsync(target);
            // The timeout turns a pairing that never arrives into a failure instead of a hang.
            var request = await requested.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await (accept ? request.AcceptAsync() : request.RejectAsync());
            return (await attempt.Completion.WaitAsync(TimeSpan.FromSeconds(10)), request);
        }
        finally
        {
            _b.Pairing.PairingRequested -= onRequest;
        }
    }

    [Fact]
    public async Task Discover_and_pair_trusts_both_sides_and_a_rejected_pairing_ends_rejected()
    {
        var target = Assert.Single(await _a.Bridge.DiscoverAsync());
        Assert.Equal((_b.Id, "lan", "127.0.0.1"), (target.DeviceId, target.Transport, target.Address));

        var (result, request) = await PairAsync(accept: true);

        Assert.Equal(PairingOutcome.Accepted, result.Outcome);
        Assert.Equal(request.PairingCode, result.PairingCode);
        Assert.Equal(TrustStatus.Trusted, (await _a.Provider.GetRequiredService<IPairingRepository>().GetByDeviceIdAsync(_b.Id))?.Status);
        Assert.Equal(TrustStatus.Trusted, (await _b.Provider.GetRequiredService<IPairingRepository>().GetByDeviceIdAsync(_a.Id))?.Status);

        Assert.Equal(PairingOutcome.Rejected, (await PairAsync(accept: false)).Result.Outcome);
    }

    [Fact]
    public async Task Pairing_attempt_ends_when_replaced_timed_out_or_answered_with_a_bad_key()
    {
        var target = Assert.Single(await _a.Bridge.DiscoverAsync());
        var requests = 0;
        _b.Pairing.PairingRequested += (_, _) => Interlocked.Increment(ref requests);
        // A separate service with a 500 ms timeout, so the unanswered attempt times out quickly.
        using var pairing = new PairingService(_a.Provider.GetRequiredService<BridgeTransportRouter>(),
            _a.Provider.GetRequiredService<IDeviceIdentityService>(), _a.Provider.GetRequiredService<IPairingRepository>(),
            _a.Provider.GetRequiredService<IDeviceRepository>(), _a.Provider.GetRequiredService<ISecretStore>(), TimeSpan.FromMilliseconds(500));

        var first = await pairing.InitiatePairingAsync(target);
        // The second attempt replaces the first, which ends Failed. B never answers the second, so
        // it times out.
        var second = await pairing.InitiatePairingAsync(target);
        Assert.Equal(PairingOutcome.Failed, (await first.Completion.WaitAsync(TimeSpan.FromSeconds(5))).Outcome);
        Assert.Equal(PairingOutcome.TimedOut, (await second.Completion.WaitAsync(TimeSpan.FromSeconds(5))).Outcome);

        var attempt = await _a.Pairing.InitiatePairingAsync(target);
        // Two requests from the separate service plus this one make 3.
        await TestDatabase.Eventually(() => Task.FromResult(Volatile.Read(ref requests) == 3));
        // B answers with an accept whose key A rejects. The attempt fails and A stores no pairing.
        await _b.Provider.GetRequiredService<BridgeTransportRouter>().SendAsync(new BridgeMessage
        {
            MessageId = Guid.NewGuid(), ProtocolVersion = "1.0", MessageType = BridgeMessageType.PairAccept,
            SenderDeviceId = _b.Id, ReceiverDeviceId = _a.Id, TimestampUtc = DateTime.UtcNow,
            Payload = BridgeMessageSerializer.SerializePayload(new PairAcceptPayload("B", "windows", "1.0", "1.0", Convert.ToBase64String(new byte[65]))),
        });
        Assert.Equal(PairingOutcome.Failed, (await attempt.Completion.WaitAsync(TimeSpan.FromSeconds(5))).Outcome);
        Assert.Null(await _a.Provider.GetRequiredService<IPairingRepository>().GetByDeviceIdAsync(_b.Id));
    }

    [Fact]
    public async Task Shared_scan_is_stored_by_the_peer_and_its_queue_item_delivered()
    {
        await PairAsync(accept: true);
        var received = new TaskCompletionSource<ScanResult>();
        _b.Bridge.ScanReceived += (_, scan) => received.TrySetResult(scan);
        var scan = await _a.StoreAsync("https://example.org/shared");

        var result = await _a.Bridge.ShareScanAsync(scan, _b.Id);

        Assert.True(result.Success, result.Reason);
        Assert.Equal(scan.ScanId, (await received.Task.WaitAsync(TimeSpan.FromSeconds(5))).ScanId);
        Assert.Equal(ResultType.Url, (await _b.History.GetByIdAsync(scan.ScanId))?.ResultType);
        Assert.Empty(await _a.Provider.GetRequiredService<ISyncQueueRepository>().GetPendingAsync());
    }

    [Fact]
    public async Task Favourite_change_that_arrives_before_its_scan_is_applied_when_the_scan_arrives()
    {
        await PairAsync(accept: true);
        var scan = await _a.StoreAsync("held favourite");
        await _a.Provider.GetRequiredService<BridgeTransportRouter>().SendAsync(new BridgeMessage
        {
            MessageId = Guid.NewGuid(), ProtocolVersion = "1.0", MessageType = BridgeMessageType.FavoriteAdd,
            SenderDeviceId = _a.Id, ReceiverDeviceId = _b.Id, TimestampUtc = DateTime.UtcNow,
            Payload = BridgeMessageSerializer.SerializePayload(new FavoriteChangePayload(scan.ScanId, DateTime.UtcNow)),
        });
        // Gives B time to receive the favourite change while it has no such scan, so the change is
        // held.
        await Task.Delay(300);

        Assert.True((await _a.Bridge.ShareScanAsync(scan, _b.Id)).Success);

        // The held change is applied once the scan arrives.
        await TestDatabase.Eventually(async () => (await _b.History.GetByIdAsync(scan.ScanId))?.IsFavorite == true);
    }

    [Fact]
    public async Task Sync_brings_live_scans_and_tombstones_and_then_only_what_changed_after_the_cursor()
    {
        await PairAsync(accept: true);
        var kept = await _b.StoreAsync("kept");
        var deleted = await _b.StoreAsync("deleted");
        await _b.History.DeleteAsync(deleted.ScanId);
        var scans = _a.Provider.GetRequiredService<IScanRepository>();

        Assert.True((await _a.Bridge.RequestSyncAsync(_b.Id)).Success);
        // A sync succeeds only once every item it brought is stored.
        Assert.NotNull(await scans.GetByIdAsync(kept.ScanId));
        Assert.NotNull(await scans.GetTombstoneAsync(deleted.ScanId));

        var synced = (await scans.GetByIdAsync(kept.ScanId))!;
        // A local edit on A after the first sync.
        await scans.UpsertAsync(synced with { DisplayValue = "edited on A" });
        var later = await _b.StoreAsync("later");
        // Only what changed after the cursor comes back, so the earlier scan is not re-sent over
        // A's edit.
        Assert.True((await _a.Bridge.RequestSyncAsync(_b.Id)).Success);
        await TestDatabase.Eventually(async () => await scans.GetByIdAsync(later.ScanId) is not null);
        // Allows any re-sent item to arrive before the edit is checked.
        await Task.Delay(300);
        Assert.Equal("edited on A", (await scans.GetByIdAsync(kept.ScanId))?.DisplayValue);
    }

    [Fact]
    public async Task Discovery_with_AutoConnect_and_AutoSync_connects_and_syncs_trusted_devices()
    {
        await PairAsync(accept: true);
        // Disconnected first, so a connection afterwards must come from auto-connect.
        await _a.Provider.GetRequiredService<BridgeTransportRouter>().DisconnectAsync(_b.Id);
        // The Settings page's LAN switch, off and at once on again.
        await _b.Bridge.DisableLanAsync();
        await _b.Bridge.EnableLanAsync();
        var scan = await _b.StoreAsync("auto synced");
        // Set on A after pairing, so the discovery below acts on them.
        await _a.Provider.GetRequiredService<ISettingsService>().SaveBridgeSettingsAsync(new BridgeSettings { AutoConnect = true, AutoSync = true });

        await _a.Bridge.DiscoverAsync();

        Assert.Equal(ConnectionState.Connected, _a.Bridge.State);
        await TestDatabase.Eventually(async () => await _a.History.GetByIdAsync(scan.ScanId) is not null);
    }

    [Fact]
    public async Task Unpair_removes_trust_on_both_sides_and_a_later_share_fails_without_throwing()
    {
        await PairAsync(accept: true);

        await _a.Bridge.UnpairAsync(_b.Id);

        Assert.Null(await _a.Provider.GetRequiredService<IPairingRepository>().GetByDeviceIdAsync(_b.Id));
        await TestDatabase.Eventually(async () => await _b.Provider.GetRequiredService<IPairingRepository>().GetByDeviceIdAsync(_a.Id) is null);
        var result = await _a.Bridge.ShareScanAsync(await _a.StoreAsync("after unpair"), _b.Id);
        Assert.False(result.Success);
        Assert.Contains(BridgeErrorCode.TransportUnavailable, result.Reason);
        // The failed share leaves its queue item marked Failed, still among the pending items.
        Assert.Equal(SyncQueueStatus.Failed, Assert.Single(await _a.Provider.GetRequiredService<ISyncQueueRepository>().GetPendingAsync()).Status);
    }

    [Fact]
    public async Task Lan_server_takes_only_pairing_messages_plain_and_drops_bad_lines_and_frames_it_cannot_open()
    {
        await PairAsync(accept: true);
        var received = new List<BridgeMessage>();
        _b.Provider.GetRequiredService<BridgeTransportRouter>().MessageReceived += (_, m) => { lock (received) received.Add(m); };
        BridgeMessage Message(string type, Guid sender) => new()
        {
            MessageId = Guid.NewGuid(), ProtocolVersion = "1.0", MessageType = type,
            SenderDeviceId = sender, ReceiverDeviceId = _b.Id, TimestampUtc = DateTime.UtcNow, Payload = BridgeMessageSerializer.SerializePayload(new { }),
        };
        var stranger = Guid.NewGuid();

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, _b.Provider.GetRequiredService<LanOptions>().TcpPort);
        using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        // Not JSON, so the line is dropped.
        await writer.WriteLineAsync("not json");
        // An encrypted frame from a device B has not paired with, so B cannot open it and drops
        // it.
        await writer.WriteLineAsync(EnvelopeCipher.SerializeFrame(EnvelopeCipher.Encrypt(Message(BridgeMessageType.Ping, stranger), new byte[32], stranger)));
        // A plain scan from the paired peer is dropped, since only pairing messages are taken
        // plain.
        await writer.WriteLineAsync(BridgeMessageSerializer.Serialize(Message(BridgeMessageType.ScanResult, _a.Id)));
        // A plain pairing message from an unknown sender is taken, and it is the only one raised.
        await writer.WriteLineAsync(BridgeMessageSerializer.Serialize(Message(BridgeMessageType.PairReject, stranger)));

        // Lines are read in order, so once the last is raised the others have been dropped.
        await TestDatabase.Eventually(() => Task.FromResult(received.Count > 0));
        Assert.Equal((BridgeMessageType.PairReject, stranger), (Assert.Single(received).MessageType, received[0].SenderDeviceId));
    }

    [Fact]
    public async Task Conflict_rules_keep_tombstones_and_newer_copies()
    {
        var resolver = _a.Provider.GetRequiredService<ConflictResolver>();
        var scans = _a.Provider.GetRequiredService<IScanRepository>();
        var stored = await _a.StoreAsync("stored");
        var gone = await _a.StoreAsync("gone");
        await _a.History.DeleteAsync(gone.ScanId);

        // An older copy must not replace the stored one.
        await resolver.ApplyScanResultAsync(stored with { DisplayValue = "older", ModifiedAtUtc = stored.ModifiedAtUtc.AddMinutes(-1) });
        // A tombstone outlasts even a copy dated a day ahead, so the scan stays deleted.
        await resolver.ApplyScanResultAsync(gone with { ModifiedAtUtc = DateTime.UtcNow.AddDays(1) });
        // A favourite change for an unknown scan returns false.
        Assert.False(await resolver.ApplyFavoriteChangeAsync(Guid.NewGuid(), true, DateTime.UtcNow));
        await scans.SetFavoriteAsync(stored.ScanId, true, DateTime.UtcNow);
        // A known scan returns true, but the older change must not undo the newer favourite, as
        // the check below shows.
        Assert.True(await resolver.ApplyFavoriteChangeAsync(stored.ScanId, false, DateTime.UtcNow.AddMinutes(-1)));

        Assert.Equal(("stored", true), ((await scans.GetByIdAsync(stored.ScanId))!.DisplayValue, (await scans.GetByIdAsync(stored.ScanId))!.IsFavorite));
        Assert.Null(await scans.GetByIdAsync(gone.ScanId));
        // A newer copy replaces the stored one.
        await resolver.ApplyScanResultAsync(stored with { DisplayValue = "newer", ModifiedAtUtc = DateTime.UtcNow.AddMinutes(1) });
        Assert.Equal("newer", (await scans.GetByIdAsync(stored.ScanId))?.DisplayValue);
    }
}
