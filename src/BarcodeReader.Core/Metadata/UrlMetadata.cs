namespace BarcodeReader.Core.Metadata;

public sealed record UrlMetadata(string Url);
