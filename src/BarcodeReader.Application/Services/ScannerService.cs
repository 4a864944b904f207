/*
 * Runs live camera scanning and file decoding over the capture, decoder, parser, history, identity
 * and settings ports. StartAsync loads scanner settings, attaches the frame handler and starts the
 * camera. Each frame is raised for preview and, unless paused, decoded on a pool thread with at
 * most one decode in flight. A value that is not a repeat within the duplicate window is
 * classified, saved if AutoSave is on and raised through ScanDecoded; exceptions go to ScanError.
 */
using BarcodeReader.Application.Ports;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

public sealed class ScannerService : IScannerService, IDisposable
{
    private readonly ICameraDeviceProvider _cameraDeviceProvider;
    private readonly ICameraCaptureService _cameraCaptureService;
    private readonly IBarcodeDecoder _barcodeDecoder;
    private readonly IScanResultParser _scanResultParser;
    private readonly IHistoryService _historyService;
    private readonly IDeviceIdentityService _deviceIdentityService;
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// An explicit SelectCameraAsync choice wins; otherwise StartAsync fills it from the preferred
    /// camera in settings.
    /// </summary>
    private string? _selectedCameraId;
    /// <summary>
    /// Holds defaults until the first StartAsync loads the saved settings.
    /// </summary>
    private ScannerSettings _settings;
    /// <summary>
    /// Volatile so a change made on one thread is seen by the frame handler on another.
    /// </summary>
    private volatile bool _paused;
    /// <summary>
    /// Holds 1 while a decode task runs and 0 otherwise; it is only changed through Interlocked.
    /// </summary>
    private int _decoding;
    /// <summary>
    /// The last accepted value and time, used for duplicate suppression; only the single running
    /// decode task touches them.
    /// </summary>
    private string? _lastRawValue;
    private DateTime _lastScanUtc;

    public ScannerService(
        ICameraDeviceProvider cameraDeviceProvider,
        ICameraCaptureService cameraCaptureService,
        IBarcodeDecoder barcodeDecoder,
        IScanResultParser scanResultParser,
        IHistoryService historyService,
        IDeviceIdentityService deviceIdentityService,
        ISettingsService settingsService)
    {
        _cameraDeviceProvider = cameraDeviceProvider;
        _cameraCaptureService = cameraCaptureService;
        _barcodeDecoder = barcodeDecoder;
        _scanResultParser = scanResultParser;
        _historyService = historyService;
        _deviceIdentityService = deviceIdentityService;
        _settingsService = settingsService;
        _settings = new ScannerSettings();
    }

    public bool IsRunning => _cameraCaptureService.IsRunning;
    public bool IsPaused => _paused;
    public bool SupportsTorch => _cameraCaptureService.SupportsTorch;
    public bool SupportsZoom => _cameraCaptureService.SupportsZoom;
    public bool IsTorchOn => _cameraCaptureService.IsTorchOn;
    public double Zoom => _cameraCaptureService.Zoom;

    public event EventHandler<ScanResult>? ScanDecoded;
    public event EventHandler<CapturedFrame>? PreviewFrameAvailable;
    public event EventHandler<Exception>? ScanError;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        _settings = await _settingsService.GetScannerSettingsAsync(cancellationToken);
        _selectedCameraId ??= _settings.PreferredCameraId;
        // Subscribing before the capture starts means the first frames are not missed; StopAsync
        // removes the handler again, and so does a start first, so a start retried after a failure
        // or made while running never handles frames twice.
        _cameraCaptureService.FrameCaptured -= OnFrameCaptured;
        _cameraCaptureService.FrameCaptured += OnFrameCaptured;
        await _cameraCaptureService.StartAsync(_selectedCameraId, cancellationToken);
        // The torch is switched on only when settings ask for it and the camera supports it.
        if (_settings.FlashEnabled && _cameraCaptureService.SupportsTorch)
            await _cameraCaptureService.SetTorchAsync(true);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        _cameraCaptureService.FrameCaptured -= OnFrameCaptured;
        await _cameraCaptureService.StopAsync();
    }

    public void Pause() => _paused = true;
    public void Resume() => _paused = false;

    /// <summary>
    /// A file decode skips duplicate suppression, history and ScanDecoded; it returns null when no
    /// barcode is found.
    /// </summary>
    public async Task<ScanResult?> DecodeFromFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var decoded = _barcodeDecoder.DecodeFromFile(filePath);
        if (decoded is null)
            return null;

        var identity = await _deviceIdentityService.GetOrCreateAsync(cancellationToken);
        return _scanResultParser.Classify(decoded.Format, decoded.RawValue, Guid.NewGuid(), identity.DeviceId, DateTime.UtcNow);
    }

    public IReadOnlyList<CameraDeviceInfo> GetAvailableCameras() => _cameraDeviceProvider.GetAvailableCameras();

    public async Task SelectCameraAsync(string cameraId, CancellationToken cancellationToken = default)
    {
        // While stopped, the id is only stored for the next start; while running, the camera is
        // restarted, which also reloads settings.
        _selectedCameraId = cameraId;
        if (!IsRunning) return;
        await StopAsync(cancellationToken);
        await StartAsync(cancellationToken);
    }

    public Task SetTorchAsync(bool on, CancellationToken cancellationToken = default) =>
        _cameraCaptureService.SetTorchAsync(on);

    public Task SetZoomAsync(double zoom, CancellationToken cancellationToken = default) =>
        _cameraCaptureService.SetZoomAsync(zoom);

    private void OnFrameCaptured(object? sender, CapturedFrame frame)
    {
        // Preview is raised for every frame, even when paused.
        PreviewFrameAvailable?.Invoke(this, frame);
        if (_paused) return;
        // Frames that arrive while a decode runs are dropped, not queued.
        if (Interlocked.CompareExchange(ref _decoding, 1, 0) != 0) return;

        // Fire-and-forget: failures in decoding, classifying or saving reach callers only through
        // ScanError, and the finally clears the flag so the next frame can decode.
        _ = Task.Run(async () =>
        {
            try
            {
                var decoded = _barcodeDecoder.Decode(frame);
                if (decoded is not null)
                    await HandleDecodedAsync(decoded);
            }
            catch (Exception ex)
            {
                ScanError?.Invoke(this, ex);
            }
            finally
            {
                Interlocked.Exchange(ref _decoding, 0);
            }
        });
    }

    private async Task HandleDecodedAsync(DecodedBarcode decoded)
    {
        var now = DateTime.UtcNow;
        // With a 3-second window, the same value 2 s after the last accepted scan is dropped and
        // at 4 s is accepted again; a window of 0 or less turns the check off.
        var window = TimeSpan.FromSeconds(_settings.DuplicateScanWindowSeconds);
        if (_settings.DuplicateScanWindowSeconds > 0 &&
            decoded.RawValue == _lastRawValue &&
            now - _lastScanUtc < window)
            return;

        // The time moves only on an accepted scan, so a code held in view is accepted once per
        // window.
        _lastRawValue = decoded.RawValue;
        _lastScanUtc = now;

        var identity = await _deviceIdentityService.GetOrCreateAsync();
        var scan = _scanResultParser.Classify(
            decoded.Format, decoded.RawValue, Guid.NewGuid(), identity.DeviceId, now);

        if (_settings.AutoSave)
            await _historyService.AddAsync(scan);

        ScanDecoded?.Invoke(this, scan);
    }

    public void Dispose() => _cameraCaptureService.Dispose();
}
