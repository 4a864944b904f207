using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// A generated QR code (FR-GENERATOR-001..010): the PNG bytes plus the content
/// model the QR was built from.
/// </summary>
public sealed record GeneratedQrCode(byte[] PngBytes, QrContent Content);

/// <summary>
/// Generate-QR feature service (FR-GENERATOR-001..010).
/// </summary>
public interface IQrGeneratorService
{
    /// <summary>
    /// Returns the PNG bytes together with the QrContent they were built from.
    /// </summary>
    GeneratedQrCode Generate(QrContentRequest request);
}
