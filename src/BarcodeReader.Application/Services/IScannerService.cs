using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Application.Ports;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// Scanner feature facade — platform-neutral, independent of any one scanner control.
/// </summary>
public interface IScannerService
{
    bool IsRunning { get; }
    /// <summary>
    /// Toggled by Pause and Resume, separately from IsRunning.
    /// </summary>
    bool IsPaused { get; }

    bool SupportsTorch { get; }
    bool SupportsZoom { get; }
    bool IsTorchOn { get; }
    /// <summary>
    /// Zoom factor; ICameraCaptureService uses 1.0 to mean no zoom.
    /// </summary>
    double Zoom { get; }

    /// <summary>
    /// Raised for each successfully decoded-and-classified scan.
    /// </summary>
    event EventHandler<ScanResult>? ScanDecoded;

    /// <summary>
    /// Raised for each captured camera frame — the UI adapter
    /// consumes this to render the live preview; this service itself owns no UI.
    /// </summary>
    event EventHandler<CapturedFrame>? PreviewFrameAvailable;

    /// <summary>
    /// Raised when a live-capture/decode failure occurs.
    /// </summary>
    event EventHandler<Exception>? ScanError;

    /// <summary>
    /// Starts a live preview/capture session.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    void Pause();

    void Resume();

    /// <summary>
    /// Nullable result; IBarcodeDecoder.DecodeFromFile reports a file with no barcode as null.
    /// </summary>
    Task<ScanResult?> DecodeFromFileAsync(string filePath, CancellationToken cancellationToken = default);

    IReadOnlyList<CameraDeviceInfo> GetAvailableCameras();

    /// <summary>
    /// cameraId should be one of the cameras listed by GetAvailableCameras.
    /// </summary>
    Task SelectCameraAsync(string cameraId, CancellationToken cancellationToken = default);

    Task SetTorchAsync(bool on, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check SupportsZoom before calling; a camera may not offer zoom.
    /// </summary>
    Task SetZoomAsync(double zoom, CancellationToken cancellationToken = default);
}
