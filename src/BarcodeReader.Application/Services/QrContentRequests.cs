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

/// <summary>
/// Describes the payload of a contact QR code.
/// </summary>
public sealed record ContactQrRequest(string Name, string Org, string Phone, string Email) : QrContentRequest;

/// <summary>
/// Describes the payload of a QR code that sends an e-mail.
/// </summary>
public sealed record EmailQrRequest(string Address, string Subject, string Body) : QrContentRequest;

/// <summary>
/// Describes the payload of a QR code that places a phone call.
/// </summary>
public sealed record PhoneQrRequest(string Number) : QrContentRequest;

/// <summary>
/// Describes the payload of a QR code that sends an SMS message.
/// </summary>
public sealed record SmsQrRequest(string Number, string Message) : QrContentRequest;

/// <summary>
/// Describes the payload of a QR code with coordinates.
/// </summary>
public sealed record LocationQrRequest(double Latitude, double Longitude) : QrContentRequest;

/// <summary>
/// Describes the payload of a calendar event QR code.
/// </summary>
public sealed record CalendarQrRequest(string Title, DateTime StartUtc, DateTime EndUtc, string? Location) : QrContentRequest;
