namespace BarcodeReader.Core.Metadata;

/// <summary>
/// Subject and Body default to null, not an empty string, when the scanned code omits them.
/// </summary>
public sealed record EmailMetadata(string Address, string? Subject = null, string? Body = null);
