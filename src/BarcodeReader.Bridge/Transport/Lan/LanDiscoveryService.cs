using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;

namespace BarcodeReader.Bridge.Transport.Lan;

/// <summary>
/// UDP discovery: a probe sent to the discovery address is answered by every device whose LAN
/// server runs, with its identity and the TCP port a connect needs.
/// </summary>
public sealed class LanDiscoveryService : IDisposable
{
    private static readonly byte[] Probe = "BarcodeReader.Discover.v1"u8.ToArray();

    private readonly LanOptions _options;
    private readonly IDeviceIdentityService _deviceIdentityService;
    private CancellationTokenSource? _responding;
    private UdpClient? _responder;

    public LanDiscoveryService(LanOptions options, IDeviceIdentityService deviceIdentityService)
    {
        _options = options;
        _deviceIdentityService = deviceIdentityService;
    }

    public event EventHandler<DiscoveredDeviceInfo>? DeviceDiscovered;

    /// <summary>
    /// Starts answering probes on the discovery port; the answer names tcpPort.
    /// </summary>
    public void StartResponding(int tcpPort)
    {
        if (_responding is not null) return;
        _responder = new UdpClient(new IPEndPoint(IPAddress.Any, _options.DiscoveryPort));
        _responding = new CancellationTokenSource();
        _ = RespondAsync(_responder, tcpPort, _responding.Token);
    }

    /// <summary>
    /// Stops answering and releases the discovery port before it returns.
    /// </summary>
    public void StopResponding()
    {
        _responding?.Cancel();
        _responding = null;
        _responder?.Dispose();
        _responder = null;
    }

    private async Task RespondAsync(UdpClient responder, int tcpPort, CancellationToken cancellationToken)
    {
        using (responder)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var probe = await responder.ReceiveAsync(cancellationToken);
                    if (!probe.Buffer.AsSpan().SequenceEqual(Probe)) continue;
                    var identity = await _deviceIdentityService.GetOrCreateAsync(cancellationToken);
                    var answer = new DiscoveryAnswer(identity.DeviceId, identity.DeviceName, identity.Platform, tcpPort);
                    await responder.SendAsync(JsonSerializer.SerializeToUtf8Bytes(answer), probe.RemoteEndPoint, cancellationToken);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // An answer that could not be delivered; keep answering others.
                }
            }
        }
    }

    /// <summary>
    /// Sends one probe, raises DeviceDiscovered once for each other device that answers, and
    /// completes when the discovery window ends.
    /// </summary>
    public async Task DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var identity = await _deviceIdentityService.GetOrCreateAsync(cancellationToken);
        using var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        await client.SendAsync(Probe, new IPEndPoint(IPAddress.Parse(_options.DiscoveryAddress), _options.DiscoveryPort), cancellationToken);

        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(_options.DiscoveryWindow);
        var seen = new HashSet<Guid> { identity.DeviceId };
        try
        {
            while (true)
            {
                var reply = await client.ReceiveAsync(window.Token);
                var answer = ReadAnswer(reply.Buffer);
                if (answer is null || !seen.Add(answer.DeviceId)) continue;
                DeviceDiscovered?.Invoke(this, new DiscoveredDeviceInfo
                {
                    DeviceId = answer.DeviceId,
                    DeviceName = answer.DeviceName,
                    Platform = answer.Platform,
                    Transport = "lan",
                    Address = reply.RemoteEndPoint.Address.ToString(),
                    Port = answer.Port,
                });
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The window is over.
        }
    }

    private static DiscoveryAnswer? ReadAnswer(byte[] datagram)
    {
        try
        {
            return JsonSerializer.Deserialize<DiscoveryAnswer>(datagram);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose() => StopResponding();

    private sealed record DiscoveryAnswer(Guid DeviceId, string DeviceName, string Platform, int Port);
}
