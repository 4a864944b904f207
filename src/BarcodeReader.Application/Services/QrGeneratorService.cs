/*
 * Turns a typed QR content request into a payload string and renders it as a PNG QR image.
 * Generate calls Encode, which picks a per-type encoder by the request's runtime type. It then
 * returns the payload together with the image bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QRCoder;

namespace BarcodeReader.Application.Services;

/// <summary>
/// QR generation powered by QRCoder (pure managed — no native libs, no GDI+).
/// </summary>
public sealed class QrGeneratorService : IQrGeneratorService
{
    public GeneratedQrCode Generate(QrContentRequest request)
    {
        // Encode the payload string from the typed request, then build the QR image.
        string payload = Encode(request);

        // Medium error correction is used. The payload is not forced into UTF-8.
        QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(
            payload,
            QRCodeGenerator.ECCLevel.M,
            forceUtf8: false,
            utf8BOM: false,
            eciMode: QRCodeGenerator.EciMode.Default,
            requestedVersion: -1);

        PngByteQRCode png = new(data);
        // At 20 pixels per module, a 25-module code is 500 pixels wide before the quiet zone that
        // the true argument adds.
        const int pixelsPerModule = 20;
        byte[] bytes = png.GetGraphic(pixelsPerModule, true);

        return new GeneratedQrCode(payload, bytes);
    }

    /// <summary>
    /// Any request type not matched here throws NotSupportedException. Coordinates use the
    /// invariant culture, so 52.5 stays "52.5" and never "52,5", which would clash with the comma
    /// separator.
    /// </summary>
    private static string Encode(QrContentRequest request) => request switch
    {
        UrlQrRequest r => r.Url,
        TextQrRequest r => r.Text,
        WifiQrRequest r => EncodeWifi(r),
        ContactQrRequest r => EncodeContact(r),
        EmailQrRequest r => EncodeEmail(r),
        PhoneQrRequest r => "tel:" + r.Number,
        SmsQrRequest r => EncodeSms(r),
        LocationQrRequest r => "geo:" + r.Latitude.ToString(CultureInfo.InvariantCulture) + "," + r.Longitude.ToString(CultureInfo.InvariantCulture), // geo URI — RFC 5870
        CalendarQrRequest r => EncodeCalendar(r),
        _ => throw new NotSupportedException("Unsupported QR content request type: " + request.GetType().Name)
    };


    // ---- per-type encoders ----

    // WIFI: field separators ';', ',' and ':' must be escaped with a backslash when value contains them.
    private static string EscapeWifiField(string value) =>
        value.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace(":", "\\:");

    /// <summary>
    /// The escaper doubles backslashes first, so the backslashes it later adds before ';', ',' and
    /// ':' are not doubled again.
    /// </summary>
    private static string EncodeWifi(WifiQrRequest r)
    {
        // A null or empty security value becomes "nopass". A null password becomes an empty P
        // field.
        var security = string.IsNullOrEmpty(r.Security) ? "nopass" : r.Security;
        return $"WIFI:T:{security};S:{EscapeWifiField(r.Ssid)};P:{EscapeWifiField(r.Password ?? string.Empty)};H:{(r.Hidden ? "true" : "false")};;";
    }

    private static string EncodeContact(ContactQrRequest r)
    {
        var sb = new StringBuilder();
        // FN is always written, even when the name is empty. ORG, TEL and EMAIL lines are left out
        // when their value is null or empty.
        sb.Append("BEGIN:VCARD\nVERSION:3.0\n");
        sb.Append($"FN:{r.Name}\n");
        if (!string.IsNullOrEmpty(r.Org)) sb.Append($"ORG:{r.Org}\n");
        if (!string.IsNullOrEmpty(r.Phone)) sb.Append($"TEL:{r.Phone}\n");
        if (!string.IsNullOrEmpty(r.Email)) sb.Append($"EMAIL:{r.Email}\n");
        sb.Append("END:VCARD");
        return sb.ToString();
    }

    private static string EncodeEmail(EmailQrRequest r)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(r.Subject)) parts.Add("subject=" + Uri.EscapeDataString(r.Subject));
        if (!string.IsNullOrEmpty(r.Body)) parts.Add("body=" + Uri.EscapeDataString(r.Body));
        // The query is added only if at least one part exists. A subject of "Hi there" alone
        // yields "?subject=Hi%20there".
        var query = parts.Count > 0 ? "?" + string.Join("&", parts) : string.Empty;
        return "mailto:" + r.Address + query;
    }

    private static string EncodeSms(SmsQrRequest r)
    {
        // Without a message, the payload is just "sms:" plus the number.
        var body = string.IsNullOrEmpty(r.Message) ? string.Empty : "?body=" + Uri.EscapeDataString(r.Message);
        return "sms:" + r.Number + body;
    }

    private static string EncodeCalendar(CalendarQrRequest r)
    {
        var sb = new StringBuilder();
        sb.Append("BEGIN:VCALENDAR\nVERSION:2.0\nBEGIN:VEVENT\n");
        sb.Append($"SUMMARY:{r.Title}\n");
        // The times are printed as given, with a literal Z, and are not converted. Callers must
        // pass UTC values.
        sb.Append($"DTSTART:{r.StartUtc:yyyyMMddTHHmmssZ}\n");
        sb.Append($"DTEND:{r.EndUtc:yyyyMMddTHHmmssZ}\n");
        if (!string.IsNullOrEmpty(r.Location)) sb.Append($"LOCATION:{r.Location}\n");
        sb.Append("END:VEVENT\nEND:VCALENDAR");
        return sb.ToString();
    }
}
