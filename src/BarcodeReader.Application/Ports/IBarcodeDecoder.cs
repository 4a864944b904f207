using BarcodeReader.Core;

namespace BarcodeReader.Application.Ports;

/// <summary>
/// A format-agnostic decoded barcode result: the symbology plus the raw payload,
/// independent of which decoder produced it — an image file
/// and a <see cref="CapturedFrame"/> from the live camera both
/// decode to this.
/// </summary>
public sealed record DecodedBarcode(BarcodeFormat Format, string RawValue);

/// <summary>
/// Adapter-level abstraction over the barcode decoding library, so the
/// application layer never depends on a specific decoding library.
/// </summary>
public interface IBarcodeDecoder
{
    /// <summary>Decodes a barcode/QR from a captured frame.</summary>
    /// <returns>The decoded result, or <c>null</c> when no barcode was found.</returns>
    DecodedBarcode? Decode(CapturedFrame frame);

    /// <summary>
    /// Decodes a barcode/QR from an image file at <paramref name="filePath"/>.
    /// </summary>
    /// <returns>The decoded result, or <c>null</c> when no barcode was found.</returns>
    DecodedBarcode? DecodeFromFile(string filePath);
}
