namespace BarcodeReader.Bridge.Transport.Lan;

/// <summary>
/// Where the LAN transport listens and where discovery probes go. The defaults broadcast on the
/// local network; a caller may register its own before AddBridge.
/// </summary>
public sealed record LanOptions
{
    /// <summary>TCP port the LAN server accepts peer connections on.</summary>
    public int TcpPort { get; init; } = 47810;

    /// <summary>UDP port discovery probes are sent to and answered on.</summary>
    public int DiscoveryPort { get; init; } = 47811;

    /// <summary>Address discovery probes are sent to.</summary>
    public string DiscoveryAddress { get; init; } = "255.255.255.255";

    /// <summary>How long discovery waits for answers.</summary>
    public TimeSpan DiscoveryWindow { get; init; } = TimeSpan.FromSeconds(2);
}
