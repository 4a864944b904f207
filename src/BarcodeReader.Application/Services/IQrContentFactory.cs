namespace BarcodeReader.Application.Services;

/// <summary>Identifies the QR content kinds that can be requested.</summary>
public abstract record QrContentRequest;

/// <summary>Requests a URL QR.</summary>
public sealed record UrlQrRequest(string Url) : QrContentRequest;

/// <summary>Requests a plain-text QR.</summary>
public sealed record TextQrRequest(string Text) : QrContentRequest;

/// <summary>Requests a Wi-Fi QR using the de-facto WIFI: string format.</summary>
/// <param name="Ssid">Network name.</param>
/// <param name="Security">Security token: WPA, WEP, or nopass.</param>
/// <param name="Password">WPA/WEP passphrase, or null for nopass networks.</param>
/// <param name="Hidden">Whether the SSID is hidden.</param>
public sealed record WifiQrRequest(string Ssid, string Security, string? Password, bool Hidden) : QrContentRequest;
