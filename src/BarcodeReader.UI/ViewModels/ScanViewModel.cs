/*
 * Backs the Scan page. The constructor subscribes to the scanner service and the peer bridge, then
 * starts the camera in the background. Every event handler hands its work to the WPF dispatcher
 * before touching bound state. Live frames are copied into one reused bitmap, and scans, whether
 * decoded locally or received from paired devices, are shown through the detail view model.
 * Commands pause the scanner, toggle the torch or decode an image file, and Dispose removes all
 * four handlers and stops the scanner.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BarcodeReader.Application.Ports;
using BarcodeReader.Application.Services;
using BarcodeReader.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;

namespace BarcodeReader.UI.ViewModels;

public sealed partial class ScanViewModel : ObservableObject, IDisposable
{
    private readonly IScannerService _scannerService;
    private readonly IHistoryService _historyService;
    private readonly IBridgeService _bridgeService;
    private readonly IDeviceRepository _deviceRepository;

    /// <summary>
    /// Replaced only when the frame size changes, so a steady stream of same-sized frames writes
    /// into one bitmap instead of creating one per frame.
    /// </summary>
    private WriteableBitmap? _previewBitmap;

    [ObservableProperty]
    private ImageSource? previewImage;

    [ObservableProperty]
    private bool isPaused;

    [ObservableProperty]
    private bool flashOn;

    [ObservableProperty]
    private string? cameraErrorMessage;

    public ScanResultDetailViewModel Detail { get; }
    public IReadOnlyList<CameraDeviceInfo> AvailableCameras { get; private set; } = Array.Empty<CameraDeviceInfo>();

    public ScanViewModel(
        IScannerService scannerService,
        IHistoryService historyService,
        IBridgeService bridgeService,
        IDeviceRepository deviceRepository,
        ScanResultDetailViewModel detail)
    {
        _scannerService = scannerService;
        _historyService = historyService;
        _bridgeService = bridgeService;
        _deviceRepository = deviceRepository;
        Detail = detail;
        // The scanner outlives this page, so the page opens showing its current pause state.
        IsPaused = _scannerService.IsPaused;

        _scannerService.ScanDecoded += OnScanDecoded;
        _scannerService.PreviewFrameAvailable += OnPreviewFrameAvailable;
        _scannerService.ScanError += OnScanError;
        _bridgeService.ScanReceived += OnScanReceivedFromPeer;

        // Not awaited; StartAsync catches its own exceptions and reports them through
        // CameraErrorMessage, so the constructor returns before the camera is running.
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            // Run startup off the UI thread so camera enumeration and start-up don't block it.
            AvailableCameras = await Task.Run(async () =>
            {
                var cameras = _scannerService.GetAvailableCameras();
                await _scannerService.StartAsync();
                return cameras;
            });
            CameraErrorMessage = null;
        }
        catch (Exception)
        {
            CameraErrorMessage = "Camera unavailable. Check that a webcam is connected and not in use by another app.";
        }
    }

    private void OnPreviewFrameAvailable(object? sender, CapturedFrame frame)
    {
        // Frames can arrive off the UI thread, but the bitmap and bound properties must be touched
        // on the dispatcher thread; with no current Application the frame is dropped.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => UpdatePreviewBitmap(frame));
    }

    private void UpdatePreviewBitmap(CapturedFrame frame)
    {
        // For example, if frames switch from 640x480 to 1280x720, a new bitmap is created and
        // PreviewImage is rebound; otherwise pixels overwrite the existing bitmap.
        if (_previewBitmap is null || _previewBitmap.PixelWidth != frame.Width || _previewBitmap.PixelHeight != frame.Height)
        {
            // Bgr24 means frame.Pixels must hold three bytes per pixel in blue-green-red order,
            // with rows frame.Stride bytes apart.
            _previewBitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr24, null);
            PreviewImage = _previewBitmap;
        }

        _previewBitmap.WritePixels(
            new Int32Rect(0, 0, frame.Width, frame.Height),
            frame.Pixels, frame.Stride, 0);
    }

    private void OnScanDecoded(object? sender, ScanResult scan)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Detail.Load(scan));
    }

    private void OnScanError(object? sender, Exception ex)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The exception itself is not shown; every scan error produces this same message.
            CameraErrorMessage = "We couldn't recognize this code. Try moving closer or improving lighting.";
        });
    }

    private void OnScanReceivedFromPeer(object? sender, ScanResult scan)
    {
        _ = HandleScanReceivedFromPeerAsync(scan);
    }

    private async Task HandleScanReceivedFromPeerAsync(ScanResult scan)
    {
        try
        {
            // The lookup runs before dispatching, so the UI thread never waits on the repository;
            // an unknown device falls back to a generic name.
            var device = await _deviceRepository.GetByIdAsync(scan.SourceDeviceId);
            var deviceName = device?.DeviceName ?? "a paired device";
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Detail.Load(scan, deviceName));
        }
        catch (Exception ex)
        {
            // Nothing awaits this task, so without this catch a failure would go unobserved.
            Log.Error(ex, "Failed to show a scan received from a paired device on the Scan page");
        }
    }

    [RelayCommand]
    private void TogglePause()
    {
        // The flag changes only after the service call, so if Pause or Resume throws, IsPaused
        // keeps its old value.
        if (IsPaused)
        {
            _scannerService.Resume();
            IsPaused = false;
        }
        else
        {
            _scannerService.Pause();
            IsPaused = true;
        }
    }

    [RelayCommand]
    private async Task ToggleFlashAsync()
    {
        // The flag flips before the torch call, so if SetTorchAsync throws, FlashOn still shows
        // the new state.
        FlashOn = !FlashOn;
        await _scannerService.SetTorchAsync(FlashOn);
    }

    [RelayCommand]
    private async Task ScanFromFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A null result means no code was found, and nothing is added to history.
        var result = await _scannerService.DecodeFromFileAsync(dialog.FileName);
        if (result is null)
        {
            CameraErrorMessage = "We couldn't recognize a code in that image.";
            return;
        }

        await _historyService.AddAsync(result);
        Detail.Load(result);
    }

    public void Dispose()
    {
        _scannerService.ScanDecoded -= OnScanDecoded;
        _scannerService.PreviewFrameAvailable -= OnPreviewFrameAvailable;
        _scannerService.ScanError -= OnScanError;
        _bridgeService.ScanReceived -= OnScanReceivedFromPeer;
        // StopAsync is not awaited, so Dispose returns while the scanner may still be stopping;
        // the handlers are removed first so later events no longer call into this instance.
        _ = _scannerService.StopAsync();
    }
}
