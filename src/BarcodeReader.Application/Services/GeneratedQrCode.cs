namespace BarcodeReader.Application.Services;

/// <summary>
/// The result of generating a QR code: the text encoded and its PNG image.
/// </summary>
public sealed record GeneratedQrCode(string EncodedText, byte[] PngBytes);
