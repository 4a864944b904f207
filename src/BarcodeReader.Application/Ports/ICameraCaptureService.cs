using System.Threading;
using System.Threading.Tasks;

namespace BarcodeReader.Application.Ports;

/// <summary>
/// Platform-neutral camera-capture contract, consumed by feature services and
/// never by native capture APIs directly. The platform adapter starts capture
/// behind <see cref="StartAsync"/>, delivering frames on
/// <see cref="FrameCaptured"/>.
/// </summary>
public interface ICameraCaptureService : System.IDisposable
{
    /// <summary>Whether a capture session is currently running.</summary>
    bool IsRunning { get; }

    /// <summary>Whether the active device supports a torch (flash) toggle.</summary>
    bool SupportsTorch { get; }

    /// <summary>Whether the active device supports zoom.</summary>
    bool SupportsZoom { get; }

    /// <summary>Whether the active device supports focus control.</summary>
    bool SupportsFocus { get; }

    /// <summary>Current torch state.</summary>
    bool IsTorchOn { get; }

    /// <summary>Current zoom factor (1.0 = no zoom).</summary>
    double Zoom { get; }

    /// <summary>Raised for each captured frame.</summary>
    event System.EventHandler<CapturedFrame> FrameCaptured;

    /// <summary>
    /// Starts the capture session against <paramref name="cameraId"/>.
    /// </summary>
    Task StartAsync(string cameraId, CancellationToken cancellationToken = default);

    /// <summary>Stops the capture session and releases the device.</summary>
    Task StopAsync();

    /// <summary>Turns the torch on or off.</summary>
    Task SetTorchAsync(bool on);

    /// <summary>Sets the zoom factor.</summary>
    Task SetZoomAsync(double zoom);
}
