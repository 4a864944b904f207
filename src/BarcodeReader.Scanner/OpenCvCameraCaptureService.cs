using System;
using System.Threading;
using System.Threading.Tasks;

using OpenCvSharp;

using BarcodeReader.Application.Ports;

namespace BarcodeReader.Scanner;

/// <summary>
/// Real <see cref="ICameraCaptureService"/> implementation backed by
/// <see cref="OpenCvSharp.VideoCapture"/>. Owns a single capture loop on a
/// dedicated <see cref="Task"/>; consumers subscribe to
/// <see cref="FrameCaptured"/> to receive each frame as <see cref="CapturedFrame"/>.
/// </summary>
public sealed class OpenCvCameraCaptureService : ICameraCaptureService, IDisposable
{
    private VideoCapture? _capture;
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;

    public bool IsRunning { get; private set; }
    public bool SupportsTorch => false;
    public bool SupportsZoom => false;
    public bool SupportsFocus => false;
    public bool IsTorchOn => false;
    public double Zoom => 1.0;

    public event EventHandler<CapturedFrame>? FrameCaptured;

    public Task StartAsync(string cameraId, CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            // A camera id that is not an integer, including null, falls back to index 0, the first
            // DirectShow device.
            var index = int.TryParse(cameraId, out var parsed) ? parsed : 0;
            var capture = new VideoCapture(index, VideoCaptureAPIs.DSHOW);
            // A device that fails to open is disposed before throwing, so a failed start holds no
            // native handle and leaves IsRunning false.
            if (!capture.IsOpened())
            {
                capture.Dispose();
                throw new InvalidOperationException(
                    $"Unable to open camera '{cameraId ?? "0"}'.");
            }

            _capture = capture;
            IsRunning = true;
            _loopCts = new CancellationTokenSource();
            // The loop runs on its own task, so StartAsync completes once the camera is open
            // rather than when capture ends. Its token is taken now: a stop, or a stop and a new
            // start, may change the field before the task begins.
            var token = _loopCts.Token;
            _loopTask = Task.Run(() => CaptureLoop(capture, token));
        }, cancellationToken);
    }

    private void CaptureLoop(VideoCapture capture, CancellationToken token)
    {
        using var mat = new Mat();
        while (!token.IsCancellationRequested)
        {
            // A failed or empty read is retried after 10 ms instead of ending the loop, so a
            // briefly stalled camera does not stop capture.
            if (!capture.Read(mat) || mat.Empty())
            {
                Thread.Sleep(10);
                continue;
            }

            // Handlers run on the capture thread and each receives its own copied buffer, so the
            // reused Mat can be overwritten by the next read. A frame whose conversion or handler
            // throws is dropped, as a failed read is, so it does not end capture.
            try
            {
                FrameCaptured?.Invoke(this, OpenCvFrameConverter.ToBgr24Frame(mat));
            }
            catch (Exception)
            {
            }
        }
    }

    public Task StopAsync()
    {
        if (!IsRunning)
        {
            return Task.CompletedTask;
        }

        IsRunning = false;
        var loopCts = _loopCts;
        var loopTask = _loopTask;
        var capture = _capture;
        // Fields are cleared before cleanup, so a StartAsync call made right after this can open a
        // new capture without touching the old one.
        _loopCts = null;
        _loopTask = null;
        _capture = null;
        loopCts?.Cancel();

        return Task.Run(() =>
        {
            // The device is released only once the loop has ended, so a read still blocked after
            // the cancel never has its capture freed under it; the stop waits at most 2 seconds
            // for that.
            var released = (loopTask ?? Task.CompletedTask).ContinueWith(_ =>
            {
                capture?.Release();
                capture?.Dispose();
                loopCts?.Dispose();
            });
            try { released.Wait(TimeSpan.FromSeconds(2)); }
            catch (AggregateException) { }
        });
    }

    public Task SetTorchAsync(bool on) => Task.CompletedTask;
    public Task SetZoomAsync(double zoom) => Task.CompletedTask;

    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
