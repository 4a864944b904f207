using BarcodeReader.Application;
using BarcodeReader.Application.Ports;
using BarcodeReader.Infrastructure.Storage;
using BarcodeReader.Scanner;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace BarcodeReader.Tests;

/// <summary>
/// A temporary database file with the services composed over it; the caller adds the parts it
/// needs, then BuildAsync migrates the schema.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"barcodereader-{Guid.NewGuid():N}.db");

    public ServiceCollection Services { get; } = new();

    public FakeCamera Camera { get; } = new();

    public FakeKeyboard Keyboard { get; } = new();

    public TestDatabase() => Services.AddStorage(Path);

    /// <summary>
    /// Adds the Application and Scanner parts as the program does, with the camera and the keyboard
    /// replaced by doubles.
    /// </summary>
    public TestDatabase WithApplication()
    {
        Services.AddApplication().AddScanner();
        Services.AddSingleton<ICameraCaptureService>(Camera);
        Services.AddSingleton<ICameraDeviceProvider>(Camera);
        Services.AddSingleton<IKeyboardInjector>(Keyboard);
        return this;
    }

    public async Task<ServiceProvider> BuildAsync()
    {
        var provider = Services.BuildServiceProvider();
        await provider.GetRequiredService<SchemaMigrator>().MigrateAsync();
        return provider;
    }

    /// <summary>Waits, up to ten seconds, for what another thread or peer does.</summary>
    public static async Task Eventually(Func<Task<bool>> condition)
    {
        for (var waited = 0; !await condition(); waited += 50)
        {
            Assert.True(waited < 10_000, "The condition did not come true in time.");
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(Path + suffix);
    }
}
