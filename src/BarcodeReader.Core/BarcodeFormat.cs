namespace BarcodeReader.Core;

/// <summary>
/// The symbology a code was read in, as the decoder names it (for example "QR_CODE").
/// </summary>
public sealed record BarcodeFormat(string Value)
{
    public static implicit operator BarcodeFormat(string value) => new(value);
}
