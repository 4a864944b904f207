/*
 * Immutable record of two privacy flags, both true by default.
 */
namespace BarcodeReader.Core;

public sealed record PrivacySettings
{
    public bool LocalOnly { get; init; } = true;
    public bool AllowSharing { get; init; } = true;
}
