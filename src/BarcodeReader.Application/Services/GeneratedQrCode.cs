namespace BarcodeReader.Application.Services;

/// <summary>
/// Результат генерации QR-кода.
/// </summary>
public sealed record GeneratedQrCode(string EncodedText, byte[] PngBytes);
