namespace BarcodeReader.Core.Metadata;

public sealed record SmsMetadata(string Number, string? Message = null);
