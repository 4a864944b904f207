namespace BarcodeReader.Core.Metadata;

/// <summary>
/// Security and Password default to null and Hidden to false when absent.
/// </summary>
public sealed record WifiMetadata(string Ssid, string? Security = null, string? Password = null, bool Hidden = false);
