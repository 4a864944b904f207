using System.Runtime.InteropServices;
using System.Text.Json;
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;
using Microsoft.Extensions.DependencyInjection;
using OpenCvSharp;

namespace BarcodeReader.Tests;

/// <summary>
/// xUnit creates a new instance per test, so each test gets its own database and its own list of
/// temporary files.
/// </summary>
public sealed class ApplicationTests : IDisposable
{
    private readonly TestDatabase _database = new TestDatabase().WithApplication();
    private readonly List<string> _files = [];

    public void Dispose()
    {
        // File.Delete does not throw for a missing file. Paths registered but never written are
        // therefore harmless here.
        _files.ForEach(File.Delete);
        _database.Dispose();
    }

    private string TempFile(string extension)
    {
        // The "N" format gives 32 hex digits with no hyphens, so parallel tests never share a file
        // name.
        var path = Path.Combine(Path.GetTempPath(), $"barcodereader-{Guid.NewGuid():N}{extension}");
        // Registered before anything writes to the path, so a file left by a failing test is still
        // deleted.
        _files.Add(path);
        return path;
    }

    private string WritePng(byte[] png)
    {
        var path = TempFile(".png");
        File.WriteAllBytes(path, png);
        return path;
    }

    /// <summary>
    /// ImreadModes.Color decodes to 8-bit, 3-channel BGR, which matches the Bgr24 format passed on.
    /// </summary>
    private static CapturedFrame FrameOf(byte[] png)
    {
        using var mat = Cv2.ImDecode(png, ImreadModes.Color);
        // Step is the row length in bytes including any padding, so whole rows are copied. A
        // 100×100 image with no padding gives a step of 300 and 30,000 bytes.
        var pixels = new byte[mat.Step() * mat.Rows];
        Marshal.Copy(mat.Data, pixels, 0, pixels.Length);
        return new CapturedFrame(pixels, mat.Width, mat.Height, (int)mat.Step(), CapturedFramePixelFormat.Bgr24);
    }

    [Fact]
    public async Task Scan_from_file_decodes_classifies_and_saves()
    {
        using var provider = await _database.BuildAsync();
        var png = provider.GetRequiredService<IQrGeneratorService>().Generate(new UrlQrRequest("https://example.org/file")).PngBytes;
        var scanner = provider.GetRequiredService<IScannerService>();
        var history = provider.GetRequiredService<IHistoryService>();

        var scan = await scanner.DecodeFromFileAsync(WritePng(png));

        Assert.NotNull(scan);
        Assert.Equal((ResultType.Url, "QR_CODE", "https://example.org/file"), (scan.ResultType, scan.Format.Value, scan.RawValue));
        await history.AddAsync(scan);
        Assert.Equal(scan, await history.GetByIdAsync(scan.ScanId));

        // A plain white image holds no code, so decoding must return null rather than throw.
        using var blank = new Mat(200, 200, MatType.CV_8UC3, Scalar.White);
        var blankPath = TempFile(".png");
        Cv2.ImWrite(blankPath, blank);
        Assert.Null(await scanner.DecodeFromFileAsync(blankPath));
    }

    [Fact]
    public async Task Live_scan_saves_once_drops_duplicates_and_skips_while_paused()
    {
        using var provider = await _database.BuildAsync();
        var generator = provider.GetRequiredService<IQrGeneratorService>();
        var first = FrameOf(generator.Generate(new TextQrRequest("first")).PngBytes);
        var second = FrameOf(generator.Generate(new TextQrRequest("second")).PngBytes);
        var scanner = provider.GetRequiredService<IScannerService>();
        var history = provider.GetRequiredService<IHistoryService>();
        var decoded = new List<ScanResult>();
        // The event can be raised off the test thread, so the list is only touched under its lock.
        scanner.ScanDecoded += (_, scan) => { lock (decoded) decoded.Add(scan); };
        await scanner.StartAsync();

        _database.Camera.Raise(first);
        await TestDatabase.Eventually(() => Task.FromResult(decoded.Count == 1));
        Assert.Equal("first", Assert.Single(await history.QueryAsync(new HistoryQuery())).RawValue);

        // While paused, a new value must not be decoded. The one-second wait gives a wrongly
        // handled frame time to show up.
        scanner.Pause();
        _database.Camera.Raise(second);
        await Task.Delay(1000);
        Assert.Single(decoded);

        scanner.Resume();
        // After resuming, the same value again is dropped as a duplicate, so the count stays at
        // one.
        _database.Camera.Raise(first);
        await Task.Delay(1000);
        Assert.Single(decoded);

        _database.Camera.Raise(second);
        await TestDatabase.Eventually(() => Task.FromResult(decoded.Count == 2));
        Assert.Equal("second", decoded[1].RawValue);
        await scanner.StopAsync();
    }

    [Fact]
    public async Task History_filters_favourites_deletes_and_exports()
    {
        using var provider = await _database.BuildAsync();
        var history = provider.GetRequiredService<IHistoryService>();
        var parser = provider.GetRequiredService<IScanResultParser>();
        // Each scan gets its own minute, so the three timestamps are distinct and ordered.
        ScanResult Add(string raw, int minute) => parser.Classify("QR_CODE", raw, Guid.NewGuid(), Guid.NewGuid(),
            new DateTime(2026, 1, 1, 0, minute, 0, DateTimeKind.Utc));
        var url = await history.AddAsync(Add("https://example.org", 1));
        // A quote, a comma and a newline in one value. The CSV check below expects the field
        // quoted, with quotes doubled and the newline kept inside.
        var text = await history.AddAsync(Add("say \"hi\", twice\nthen stop", 2));
        var phone = await history.AddAsync(Add("tel:+123", 3));

        Assert.Equal(text, Assert.Single(await history.QueryAsync(new HistoryQuery { SearchText = "twice" })));
        // The "tel:" value is expected to be classified as the "phone" type.
        Assert.Equal(phone, Assert.Single(await history.QueryAsync(new HistoryQuery { ResultTypeFilter = new ResultType("phone") })));
        await history.SetFavoriteAsync(url.ScanId, true);
        Assert.Equal(url.ScanId, Assert.Single(await history.QueryAsync(new HistoryQuery { FavoritesOnly = true })).ScanId);

        var csv = await File.ReadAllTextAsync(await history.ExportAsync(HistoryExportFormat.Csv, TempFile(".csv")));
        Assert.StartsWith("\"ScanId\",\"ScannedAtUtc\",\"Format\",\"ResultType\",\"RawValue\"", csv);
        Assert.Contains("\"say \"\"hi\"\", twice\nthen stop\"", csv);
        // The query applies to export too, so only the favourite URL is written.
        var json = await history.ExportAsync(HistoryExportFormat.Json, TempFile(".json"), new HistoryQuery { FavoritesOnly = true });
        var exported = JsonDocument.Parse(await File.ReadAllTextAsync(json)).RootElement;
        Assert.Equal("https://example.org", Assert.Single(exported.EnumerateArray()).GetProperty("RawValue").GetString());

        await history.DeleteAsync(text.ScanId);
        Assert.Equal(2, (await history.QueryAsync(new HistoryQuery())).Count);
        await history.DeleteAllAsync();
        Assert.Empty(await history.QueryAsync(new HistoryQuery()));
        // One tombstone from the single delete plus two from deleting the rest gives 3.
        Assert.Equal(3, (await provider.GetRequiredService<IScanRepository>().GetTombstonesSinceAsync(null)).Count);
    }

    /// <summary>
    /// Metadata is checked with Contains, so the contact entry lists only the fields it cares
    /// about. The Wi-Fi SSID and password contain ';' and ':', separators in the Wi-Fi payload
    /// syntax, so reading them back intact depends on escaping.
    /// </summary>
    public static TheoryData<QrContentRequest, string, string> QrKinds => new()
    {
        { new UrlQrRequest("https://example.org/q"), "url", "{\"url\":\"https://example.org/q\"}" },
        { new TextQrRequest("plain words"), "text", "{}" },
        { new WifiQrRequest("Home;Net", "WPA", "pa:ss", true), "wifi", "{\"ssid\":\"Home;Net\",\"security\":\"WPA\",\"password\":\"pa:ss\",\"hidden\":true}" },
        { new ContactQrRequest("Ann Lee", "Acme", "+111", "ann@example.org"), "contact", "\"name\":\"Ann Lee\",\"org\":\"Acme\",\"phones\":[\"+111\"],\"emails\":[\"ann@example.org\"]" },
        { new EmailQrRequest("bob@example.org", "Hi there", "Body & more"), "email", "{\"address\":\"bob@example.org\",\"subject\":\"Hi there\",\"body\":\"Body & more\"}" },
        { new PhoneQrRequest("+4912345"), "phone", "{\"number\":\"+4912345\"}" },
        { new SmsQrRequest("+222", "on my way"), "sms", "{\"number\":\"+222\",\"message\":\"on my way\"}" },
        { new LocationQrRequest(52.5, 13.25), "geo", "{\"latitude\":52.5,\"longitude\":13.25}" },
        { new CalendarQrRequest("Launch", new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc), new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc), "Hall"),
            "calendar", "{\"title\":\"Launch\",\"startUtc\":\"2026-03-01T09:00:00Z\",\"endUtc\":\"2026-03-01T10:00:00Z\",\"location\":\"Hall\"}" },
    };

    [Theory]
    [MemberData(nameof(QrKinds))]
    public async Task Generated_code_decodes_back_and_classifies(QrContentRequest request, string resultType, string metadata)
    {
        using var provider = await _database.BuildAsync();
        var code = provider.GetRequiredService<IQrGeneratorService>().Generate(request);

        var decoded = provider.GetRequiredService<IBarcodeDecoder>().DecodeFromFile(WritePng(code.PngBytes));

        Assert.Equal(code.EncodedText, decoded?.RawValue);
        var scan = provider.GetRequiredService<IScanResultParser>().Classify(decoded!.Format, decoded.RawValue, Guid.NewGuid(), Guid.NewGuid(), DateTime.UtcNow);
        Assert.Equal(resultType, scan.ResultType.Value);
        Assert.Contains(metadata, scan.MetadataJson);
    }

    [Fact]
    public async Task Settings_slices_are_saved_and_appearance_change_is_raised()
    {
        using var provider = await _database.BuildAsync();
        var settings = provider.GetRequiredService<ISettingsService>();
        AppearanceSettings? raised = null;
        settings.AppearanceChanged += (_, a) => raised = a;

        var scanner = new ScannerSettings { PreferredCameraId = "1", AutoSave = false, DuplicateScanWindowSeconds = 0 };
        var appearance = new AppearanceSettings { Theme = AppTheme.Dark };
        var bridge = new BridgeSettings { LanEnabled = true, AutoSync = true };
        var historySettings = new HistorySettings { RetentionDays = 30 };
        var privacy = new PrivacySettings { LocalOnly = false };
        var autoType = new AutoTypeSettings { IsEnabled = true, TargetProcessName = "notepad", TrailingKey = AutoTypeTrailingKey.Tab };
        await settings.SaveScannerSettingsAsync(scanner);
        await settings.SaveAppearanceSettingsAsync(appearance);
        await settings.SaveBridgeSettingsAsync(bridge);
        await settings.SaveHistorySettingsAsync(historySettings);
        await settings.SavePrivacySettingsAsync(privacy);
        await settings.SaveAutoTypeSettingsAsync(autoType);

        Assert.Equal(appearance, raised);
        Assert.Equal(scanner, await settings.GetScannerSettingsAsync());
        Assert.Equal(appearance, await settings.GetAppearanceSettingsAsync());
        Assert.Equal(bridge, await settings.GetBridgeSettingsAsync());
        Assert.Equal(historySettings, await settings.GetHistorySettingsAsync());
        Assert.Equal(privacy, await settings.GetPrivacySettingsAsync());
        Assert.Equal(autoType, await settings.GetAutoTypeSettingsAsync());
    }

    [Fact]
    public async Task Device_identity_persists_and_rename_keeps_the_id()
    {
        DeviceIdentity first;
        using (var provider = await _database.BuildAsync())
        {
            var identities = provider.GetRequiredService<IDeviceIdentityService>();
            // Four concurrent calls must agree on one device id, so first creation cannot produce
            // two identities.
            var concurrent = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => identities.GetOrCreateAsync()));
            first = concurrent[0];
            Assert.All(concurrent, i => Assert.Equal(first.DeviceId, i.DeviceId));
            Assert.Equal(("windows", "1.0"), (first.Platform, first.BridgeProtocolVersion));
            await identities.SetDeviceNameAsync("Front desk");
        }

        using var again = await _database.BuildAsync();
        // A new provider on the same database must read the stored identity, with only the name
        // changed.
        Assert.Equal(first with { DeviceName = "Front desk" }, await again.GetRequiredService<IDeviceIdentityService>().GetOrCreateAsync());
    }

    [Fact]
    public async Task AutoType_types_the_test_value_and_each_decoded_scan_into_the_saved_target()
    {
        using var provider = await _database.BuildAsync();
        var autoType = provider.GetRequiredService<IAutoTypeService>();
        var settings = provider.GetRequiredService<ISettingsService>();
        var attempts = new List<AutoTypeDeliveryResult>();
        autoType.DeliveryAttempted += (_, r) => { lock (attempts) attempts.Add(r); };

        // Without a saved target the test send fails and types nothing, yet still counts as an
        // attempt.
        var missing = await autoType.SendTestValueAsync();
        Assert.False(missing.Success);
        Assert.Contains("target", missing.FailureReason);
        Assert.Empty(_database.Keyboard.Typed);

        Assert.Equal(autoType.GetRunningApplications(), _database.Keyboard.GetRunningApplications());
        // IsEnabled is left false here; the test send still succeeds, so it does not depend on
        // that flag.
        await settings.SaveAutoTypeSettingsAsync(new AutoTypeSettings
        {
            TargetProcessName = "notepad", TargetWindowTitleHint = "Untitled", TrailingKey = AutoTypeTrailingKey.Tab,
        });
        Assert.True((await autoType.SendTestValueAsync()).Success);
        var test = Assert.Single(_database.Keyboard.Typed);
        Assert.Equal(("notepad", "Untitled", AutoTypeTrailingKey.Tab), (test.ProcessName, test.TitleHint, test.TrailingKey));

        // No hint and no trailing key are given, so the scan below is typed with a null hint and
        // the default Enter.
        await settings.SaveAutoTypeSettingsAsync(new AutoTypeSettings { IsEnabled = true, TargetProcessName = "notepad" });
        var scanner = provider.GetRequiredService<IScannerService>();
        await scanner.StartAsync();
        _database.Camera.Raise(FrameOf(provider.GetRequiredService<IQrGeneratorService>().Generate(new TextQrRequest("typed")).PngBytes));
        await TestDatabase.Eventually(() => Task.FromResult(_database.Keyboard.Typed.Count == 2));
        Assert.Equal(("notepad", null, "typed", AutoTypeTrailingKey.Enter), _database.Keyboard.Typed[1]);
        // Three attempts: the failed test send, the successful one, and the decoded scan.
        Assert.Equal(3, attempts.Count);
        await scanner.StopAsync();
    }
}
