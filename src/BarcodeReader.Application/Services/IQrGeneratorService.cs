using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// Generate-QR feature service.
/// </summary>
public interface IQrGeneratorService
{
    /// <summary>
    /// Returns the PNG bytes together with the text they encode.
    /// </summary>
    GeneratedQrCode Generate(QrContentRequest request);
}
