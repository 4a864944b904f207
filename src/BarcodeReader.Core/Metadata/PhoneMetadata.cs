namespace BarcodeReader.Core.Metadata;

public sealed record PhoneMetadata(string Number);
