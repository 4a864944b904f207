using BarcodeReader.Application.Ports;
using BarcodeReader.Core;

namespace BarcodeReader.Tests;

/// <summary>
/// Test double for the camera: Raise hands a frame to whoever subscribed, as the capture loop does.
/// </summary>
public sealed class FakeCamera : ICameraCaptureService, ICameraDeviceProvider
{
    /// <summary>
    /// Only StartAsync and StopAsync change this. Starting produces no frames; tests push them with
    /// Raise.
    /// </summary>
    public bool IsRunning { get; private set; }
    public bool SupportsTorch => false;
    public bool SupportsZoom => false;
    public bool SupportsFocus => false;
    public bool IsTorchOn => false;
    public double Zoom => 1.0;

    public event EventHandler<CapturedFrame>? FrameCaptured;

    /// <summary>
    /// Subscribers run on the caller's thread before Raise returns. With no subscriber the frame is
    /// dropped.
    /// </summary>
    public void Raise(CapturedFrame frame) => FrameCaptured?.Invoke(this, frame);

    public IReadOnlyList<CameraDeviceInfo> GetAvailableCameras() => [new("0", "Test camera")];

    public Task StartAsync(string cameraId, CancellationToken cancellationToken = default)
    {
        IsRunning = true;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        IsRunning = false;
        return Task.CompletedTask;
    }

    public Task SetTorchAsync(bool on) => Task.CompletedTask;
    public Task SetZoomAsync(double zoom) => Task.CompletedTask;
    public void Dispose() { }
}

/// <summary>
/// Test double for the keyboard: records what would have been typed, and where.
/// </summary>
public sealed class FakeKeyboard : IKeyboardInjector
{
    public List<(string ProcessName, string? TitleHint, string Text, AutoTypeTrailingKey TrailingKey)> Typed { get; } = [];

    public IReadOnlyList<RunningAppInfo> GetRunningApplications() => [new("notepad", "Untitled - Notepad")];

    public Task<AutoTypeDeliveryResult> TypeIntoAsync(string processName, string? windowTitleHint, string text,
        AutoTypeTrailingKey trailingKey, CancellationToken cancellationToken = default)
    {
        // List<T> is not safe for concurrent Add, and typing can arrive from another thread.
        // Readers of Typed should take the same lock.
        lock (Typed)
            Typed.Add((processName, windowTitleHint, text, trailingKey));
        // Delivery always succeeds here, so no failure path is taken through this double.
        return Task.FromResult(AutoTypeDeliveryResult.Ok());
    }
}
