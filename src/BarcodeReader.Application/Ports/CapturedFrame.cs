namespace BarcodeReader.Application.Ports;

/// <summary>
/// Pixel format of a <see cref="CapturedFrame"/>.
/// </summary>
public enum CapturedFramePixelFormat
{
    /// <summary>8-bit blue, green, red.</summary>
    Bgr24,
    /// <summary>8-bit blue, green, red, alpha.</summary>
    Bgra32,
    /// <summary>8-bit grayscale.</summary>
    Gray8
}

/// <summary>
/// A single captured camera frame, independent of the native capture API it
/// came from. Pixels are stored row by row with <paramref name="Stride"/> bytes
/// per row — rows may be padded wider than <c>Width * bytes-per-pixel</c>.
/// </summary>
public sealed record CapturedFrame(
    byte[] Pixels,
    int Width,
    int Height,
    int Stride,
    CapturedFramePixelFormat PixelFormat);
