using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;
using BarcodeReader.Infrastructure.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace BarcodeReader.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly TestDatabase _database = new();

    public void Dispose() => _database.Dispose();

    /// <summary>
    /// Each call gets a fresh ScanId and SourceDeviceId. ModifiedAtUtc equals the scan time, so the
    /// change queries see the scan as last changed when it was taken.
    /// </summary>
    private static ScanResult Scan(string raw, ResultType type, DateTime scannedAtUtc) => new()
    {
        ScanId = Guid.NewGuid(),
        Format = "QR_CODE",
        RawValue = raw,
        DisplayValue = raw,
        ResultType = type,
        ScannedAtUtc = scannedAtUtc,
        SourceDeviceId = Guid.NewGuid(),
        ModifiedAtUtc = scannedAtUtc,
    };

    [Fact]
    public async Task Scans_are_queried_deleted_and_reported_to_sync()
    {
        using var provider = await _database.BuildAsync();
        var scans = provider.GetRequiredService<IScanRepository>();
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var url = Scan("https://example.org/a", ResultType.Url, t0);
        var text = Scan("hello example", ResultType.Text, t0.AddMinutes(1));
        var other = Scan("other", ResultType.Text, t0.AddMinutes(2));
        foreach (var scan in new[] { url, text, other })
            await scans.UpsertAsync(scan);

        // "example" matches the URL and the text scan but not "other". The default order is newest
        // first: text at t0+1 min, then url at t0.
        var found = await scans.QueryAsync(new HistoryQuery { SearchText = "example" });
        Assert.Equal([text.ScanId, url.ScanId], found.Select(s => s.ScanId));
        // Oldest first gives url, text, other, so skipping one and taking one leaves text.
        var oldest = await scans.QueryAsync(new HistoryQuery { SortOrder = HistorySortOrder.OldestFirst, Take = 1, Skip = 1 });
        Assert.Equal(text.ScanId, Assert.Single(oldest).ScanId);
        var urls = await scans.QueryAsync(new HistoryQuery { ResultTypeFilter = ResultType.Url });
        // This compares the whole value, so a stored scan must come back with every field as
        // written.
        Assert.Equal(url, Assert.Single(urls));

        var changedAt = t0.AddHours(1);
        await scans.SetFavoriteAsync(other.ScanId, true, changedAt);
        var favourite = Assert.Single(await scans.QueryAsync(new HistoryQuery { FavoritesOnly = true }));
        Assert.Equal(changedAt, favourite.FavoriteChangedAtUtc);
        // Only the favourite changed at changedAt, and the bound is inclusive. url and text were
        // last modified before it.
        Assert.Equal(other.ScanId, Assert.Single(await scans.GetChangedSinceAsync(changedAt)).ScanId);

        await scans.DeleteAsync(url.ScanId, changedAt);
        Assert.Null(await scans.GetByIdAsync(url.ScanId));
        Assert.Equal(changedAt, (await scans.GetTombstoneAsync(url.ScanId))!.DeletedAtUtc);
        Assert.Equal(url.ScanId, Assert.Single(await scans.GetTombstonesSinceAsync(changedAt)).ScanId);
        // One tick past the deletion time excludes the tombstone, so the lower bound is inclusive.
        Assert.Empty(await scans.GetTombstonesSinceAsync(changedAt.AddTicks(1)));
    }

    [Fact]
    public async Task Trust_record_carries_the_device_name_and_platform_until_deleted()
    {
        using var provider = await _database.BuildAsync();
        var devices = provider.GetRequiredService<IDeviceRepository>();
        var pairings = provider.GetRequiredService<IPairingRepository>();
        var deviceId = Guid.NewGuid();
        await devices.UpsertAsync(new KnownDevice
        {
            DeviceId = deviceId, DeviceName = "Desk", Platform = "windows", Capabilities = ["share"], CreatedAtUtc = DateTime.UtcNow,
        });
        // The name and platform given here are not what comes back. The record reports them from
        // the device row stored above.
        await pairings.UpsertAsync(new TrustRecord
        {
            DeviceId = deviceId, DeviceName = "ignored", Platform = "ignored", PairedAtUtc = DateTime.UtcNow,
            TrustKeyId = deviceId.ToString(), Status = TrustStatus.Trusted,
        });

        var record = Assert.Single(await pairings.GetAllAsync());
        Assert.Equal(("Desk", "windows", TrustStatus.Trusted), (record.DeviceName, record.Platform, record.Status));
        Assert.Equal(["share"], (await devices.GetByIdAsync(deviceId))!.Capabilities);

        // Removing the trust record must leave the device row in place.
        await pairings.DeleteAsync(deviceId);
        Assert.Null(await pairings.GetByDeviceIdAsync(deviceId));
        Assert.NotNull(await devices.GetByIdAsync(deviceId));
    }

    [Fact]
    public async Task Delivered_queue_item_leaves_the_pending_list()
    {
        using var provider = await _database.BuildAsync();
        var queue = provider.GetRequiredService<ISyncQueueRepository>();
        var queueId = await queue.EnqueueAsync(new SyncQueueItem
        {
            ScanId = Guid.NewGuid(), TargetDeviceId = Guid.NewGuid(), OperationType = SyncOperationType.Share,
            PayloadJson = "{}", CreatedAtUtc = DateTime.UtcNow,
        });

        // Marking it Sent counts one attempt but keeps it pending; only Delivered takes it off the
        // list.
        await queue.UpdateStatusAsync(queueId, SyncQueueStatus.Sent);
        var pending = Assert.Single(await queue.GetPendingAsync());
        Assert.Equal((queueId, SyncQueueStatus.Sent, 1), (pending.QueueId, pending.Status, pending.Attempts));

        await queue.UpdateStatusAsync(queueId, SyncQueueStatus.Delivered);
        Assert.Empty(await queue.GetPendingAsync());
    }

    [Fact]
    public async Task Settings_and_secrets_are_overwritten_deleted_and_survive_a_second_migration()
    {
        // This provider has no using because it is disposed by hand before the second build. That
        // build migrates the same file again and must keep the data.
        var provider = await _database.BuildAsync();
        var settings = provider.GetRequiredService<ISettingsRepository>();
        var secrets = provider.GetRequiredService<ISecretStore>();
        await settings.SetAsync("k", "1");
        await settings.SetAsync("k", "2");
        await secrets.SetAsync("a", "x");
        await secrets.SetAsync("a", "y");
        await secrets.SetAsync("b", "z");
        await secrets.DeleteAsync("b");
        await provider.DisposeAsync();

        using var again = await _database.BuildAsync();
        Assert.Equal("2", await again.GetRequiredService<ISettingsRepository>().GetAsync("k"));
        Assert.Equal("y", await again.GetRequiredService<ISecretStore>().GetAsync("a"));
        Assert.Null(await again.GetRequiredService<ISecretStore>().GetAsync("b"));
        Assert.Null(await again.GetRequiredService<ISettingsRepository>().GetAsync("missing"));
    }
}
