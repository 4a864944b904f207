/*
 * Immutable record of camera and capture options, each with a default.
 */
namespace BarcodeReader.Core;

public sealed record ScannerSettings
{
    /// <summary>
    /// Null means no camera is preferred.
    /// </summary>
    public string? PreferredCameraId { get; init; }
    public bool FlashEnabled { get; init; } = false;
    public bool SoundEnabled { get; init; } = true;
    public bool AutoSave { get; init; } = true;
    /// <summary>
    /// Holds 5 unless set; no check rejects zero or negative values.
    /// </summary>
    public int DuplicateScanWindowSeconds { get; init; } = 5;
}
