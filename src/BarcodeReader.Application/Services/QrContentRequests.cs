namespace BarcodeReader.Application.Services;

/// <summary>
/// Описывает полезную нагрузку контактного QR-кода.
/// </summary>
public sealed record ContactQrRequest(string Name, string Org, string Phone, string Email) : QrContentRequest;

/// <summary>
/// Описывает полезную нагрузку QR-кода на отправку e-mail.
/// </summary>
public sealed record EmailQrRequest(string Address, string Subject, string Body) : QrContentRequest;

/// <summary>
/// Описывает полезную нагрузку QR-кода на телефонный звонок.
/// </summary>
public sealed record PhoneQrRequest(string Number) : QrContentRequest;

/// <summary>
/// Описывает полезную нагрузку QR-кода на отправку SMS-сообщения.
/// </summary>
public sealed record SmsQrRequest(string Number, string Message) : QrContentRequest;

/// <summary>
/// Описывает полезную нагрузку QR-кода с координатами.
/// </summary>
public sealed record LocationQrRequest(double Latitude, double Longitude) : QrContentRequest;

/// <summary>
/// Описывает полезную нагрузку QR-кода события календаря.
/// </summary>
public sealed record CalendarQrRequest(string Title, DateTime StartUtc, DateTime EndUtc, string? Location) : QrContentRequest;
