/*
 * Immutable contact details whose omitted fields, lists included, default to null, not empty.
 */
namespace BarcodeReader.Core.Metadata;

public sealed record ContactMetadata(
    string? Name = null,
    string? Org = null,
    IReadOnlyList<string>? Phones = null,
    IReadOnlyList<string>? Emails = null,
    string? Raw = null);
