/*
 * Turns a decoded barcode's raw text into a ScanResult with a type, JSON metadata and a display
 * value. TryClassify tests prefixes in a fixed order and hands the text to one helper. That helper
 * pulls out fields with a regex, a query split or a colon split, then serializes a metadata
 * record. Text that no helper takes, or that makes a helper throw, ends as plain text with
 * metadata "{}".
 */
using System.Text.RegularExpressions;
using BarcodeReader.Application.Services.Json;
using BarcodeReader.Core;
using BarcodeReader.Core.Metadata;

namespace BarcodeReader.Application.Services;

public sealed partial class ScanResultParser : IScanResultParser
{
    /// <summary>
    /// A new scan is never a favorite, and its modified time starts equal to the scanned time.
    /// </summary>
    public ScanResult Classify(
        BarcodeFormat format,
        string rawValue,
        Guid scanId,
        Guid sourceDeviceId,
        DateTime scannedAtUtc)
    {
        var (type, metadataJson, displayValue) = TryClassify(rawValue);
        return new ScanResult
        {
            ScanId = scanId,
            Format = format,
            RawValue = rawValue,
            DisplayValue = displayValue,
            ResultType = type,
            MetadataJson = metadataJson,
            ScannedAtUtc = scannedAtUtc,
            SourceDeviceId = sourceDeviceId,
            IsFavorite = false,
            ModifiedAtUtc = scannedAtUtc
        };
    }

    /// <summary>
    /// The order decides the type: a vCard holding BEGIN:VEVENT is a contact, since the vCard test
    /// runs first, and only text that no prefix matched can become an http or https URL. Prefixes
    /// match in any case.
    /// </summary>
    private static (ResultType Type, string Metadata, string Display) TryClassify(string raw)
    {
        try
        {
            if (raw.StartsWith("WIFI:", StringComparison.OrdinalIgnoreCase))
                return ClassifyWifi(raw);
            if (raw.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                return ClassifyMailto(raw);
            if (raw.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                return (ResultType.Phone, MetadataJson.Serialize(new PhoneMetadata(raw[4..])), raw[4..]);
            if (raw.StartsWith("sms:", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("smsto:", StringComparison.OrdinalIgnoreCase))
                return ClassifySms(raw);
            if (raw.StartsWith("geo:", StringComparison.OrdinalIgnoreCase))
                return ClassifyGeo(raw);
            if (raw.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
                return ClassifyVCard(raw);
            // Contains rather than StartsWith lets an event wrapped in a BEGIN:VCALENDAR block
            // still match.
            if (raw.Contains("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase))
                return ClassifyEvent(raw);

            if (Uri.TryCreate(raw, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return (ResultType.Url, MetadataJson.Serialize(new UrlMetadata(raw)), raw);

            return (ResultType.Text, "{}", raw);
        }
        catch
        {
            // Any exception from a helper, such as a latitude that double.Parse cannot read, makes
            // the scan plain text.
            return (ResultType.Text, "{}", raw);
        }
    }

    /// <summary>
    /// The value runs to the first unescaped ';': a backslash and the next character are taken
    /// together, so "\;" stays in the value.
    /// </summary>
    [GeneratedRegex(@"(?<key>[A-Za-z]+):(?<value>(?:\\.|[^;])*)")]
    private static partial Regex WifiFieldPattern();

    private static (ResultType, string, string) ClassifyWifi(string raw)
    {
        // Example: "WIFI:S:Home;T:WPA;P:a\;b;;" gives body "S:Home;T:WPA;P:a\;b;;", and the
        // password becomes "a;b" after unescaping. The closing ';' are left to the field pattern,
        // so an escaped ';' at the end of the last value stays in it.
        var body = raw[5..];
        string? ssid = null, security = null, password = null;
        bool hidden = false;

        // Fields may come in any order; unknown keys are ignored and a repeated key keeps its last
        // value.
        foreach (Match match in WifiFieldPattern().Matches(body))
        {
            var key = match.Groups["key"].Value.ToUpperInvariant();
            var value = Unescape(match.Groups["value"].Value);
            switch (key)
            {
                case "S": ssid = value; break;
                case "T": security = value; break;
                case "P": password = value; break;
                // Only "true", in any case, marks the network hidden.
                case "H": hidden = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); break;
            }
        }

        // Without an S field the display value would be null, so the scan is kept as plain text.
        if (ssid is null)
            return (ResultType.Text, "{}", raw);
        return (ResultType.Wifi, MetadataJson.Serialize(new WifiMetadata(ssid, security, password, hidden)), ssid);
    }

    /// <summary>
    /// Undoes the backslash escapes for ';', ',', ':' and '\'; for example "a\,b\:c" becomes
    /// "a,b:c".
    /// </summary>
    private static string Unescape(string value) =>
        value.Replace("\\;", ";").Replace("\\,", ",").Replace("\\:", ":").Replace("\\\\", "\\");

    /// <summary>
    /// Decodes each key and value, with '+' as a space: "?subject=Hi%20there" gives subject "Hi
    /// there". Keys ignore case, a repeated key keeps its last value, and a pair without '=' maps
    /// to an empty string.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            var k = System.Net.WebUtility.UrlDecode(kv[0]);
            var v = kv.Length > 1 ? System.Net.WebUtility.UrlDecode(kv[1]) : string.Empty;
            map[k] = v;
        }
        return map;
    }

    private static (ResultType, string, string) ClassifyMailto(string raw)
    {
        var body = raw[(raw.IndexOf(':') + 1)..];
        var q = body.IndexOf('?');
        var address = q >= 0 ? body[..q] : body;
        var query = q >= 0 ? ParseQuery(body[q..]) : new Dictionary<string, string>();
        query.TryGetValue("subject", out var subject);
        query.TryGetValue("body", out var text);
        return (ResultType.Email, MetadataJson.Serialize(new EmailMetadata(address, subject, text)), address);
    }

    private static (ResultType, string, string) ClassifySms(string raw)
    {
        var body = raw[(raw.IndexOf(':') + 1)..];
        var q = body.IndexOf('?');
        string number;
        string? message = null;
        if (q >= 0)
        {
            number = body[..q];
            var query = ParseQuery(body[q..]);
            query.TryGetValue("body", out message);
        }
        else
        {
            // The colon form splits only at the next ':', so "SMSTO:555:Hi: there" gives number
            // "555" and message "Hi: there".
            var parts = body.Split(':', 2);
            number = parts[0];
            message = parts.Length > 1 ? parts[1] : null;
        }
        return (ResultType.Sms, MetadataJson.Serialize(new SmsMetadata(number, message)), number);
    }

    private static (ResultType, string, string) ClassifyGeo(string raw)
    {
        // Parameters after the first ';' are dropped: "geo:48.1,11.5,500;u=10" gives latitude
        // 48.1, longitude 11.5 and altitude 500.
        var body = raw[4..];
        var q = body.IndexOf(';');
        var coordPart = q >= 0 ? body[..q] : body;
        var parts = coordPart.Split(',');
        if (parts.Length < 2)
            return (ResultType.Text, "{}", raw);
        // A coordinate that cannot be read throws and ends as plain text, while a bad altitude
        // only becomes null.
        var lat = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
        var lon = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
        double? alt = parts.Length > 2 && double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var altitude) ? altitude : null;
        return (ResultType.Geo, MetadataJson.Serialize(new GeoMetadata(lat, lon, alt)), $"{lat}, {lon}");
    }

    /// <summary>
    /// Matches an upper-case key, optional ';' parameters without ':', then the value:
    /// "TEL;TYPE=CELL:555" gives key TEL and value 555.
    /// </summary>
    [GeneratedRegex(@"^(?<key>[A-Z]+)(?:;[^:]*)?:(?<value>.*)$")]
    private static partial Regex VCardLinePattern();

    private static (ResultType, string, string) ClassifyVCard(string raw)
    {
        string? name = null, org = null;
        var phones = new List<string>();
        var emails = new List<string>();

        var lines = raw.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            var match = VCardLinePattern().Match(line);
            if (!match.Success) continue;
            var key = match.Groups["key"].Value.ToUpperInvariant();
            var value = match.Groups["value"].Value;
            switch (key)
            {
                case "FN": name = value; break;
                case "ORG": org = value; break;
                // Every TEL and EMAIL line is kept, while a repeated FN or ORG keeps its last
                // value.
                case "TEL": phones.Add(value); break;
                case "EMAIL": emails.Add(value); break;
            }
        }

        // The display falls back from the full name to the first phone, then to the whole raw
        // text.
        var display = name ?? (phones.Count > 0 ? phones[0] : raw);
        return (ResultType.Contact,
            MetadataJson.Serialize(new ContactMetadata(name, org, phones, emails, raw)), display);
    }

    private static (ResultType, string, string) ClassifyEvent(string raw)
    {
        string? summary = null, location = null;
        DateTime? start = null, end = null;

        var lines = raw.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            var match = VCardLinePattern().Match(line);
            if (!match.Success) continue;
            var key = match.Groups["key"].Value.ToUpperInvariant();
            var value = match.Groups["value"].Value;
            switch (key)
            {
                case "SUMMARY": summary = value; break;
                case "LOCATION": location = value; break;
                case "DTSTART": start = ParseICalDate(value); break;
                case "DTEND": end = ParseICalDate(value); break;
            }
        }

        var display = summary ?? raw;
        return (ResultType.CalendarEvent,
            MetadataJson.Serialize(new CalendarEventMetadata(summary, start, end, location)), display);
    }

    /// <summary>
    /// Only the UTC form yyyyMMddTHHmmssZ, with its trailing 'Z', parses, giving a Utc DateTime; a
    /// date-only value or a local time gives null.
    /// </summary>
    private static DateTime? ParseICalDate(string value)
    {
        return DateTime.TryParseExact(value, "yyyyMMddTHHmmssZ",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var dt) ? dt : null;
    }
}
