namespace BarcodeReader.Core;

/// <summary>
/// What a scanned payload was classified as; the lowercase value is what is stored, sent and
/// filtered on.
/// </summary>
public sealed record ResultType(string Value)
{
    public static readonly ResultType Text = new("text");
    public static readonly ResultType Url = new("url");
    public static readonly ResultType Wifi = new("wifi");
    public static readonly ResultType Email = new("email");
    public static readonly ResultType Phone = new("phone");
    public static readonly ResultType Sms = new("sms");
    public static readonly ResultType Geo = new("geo");
    public static readonly ResultType Contact = new("contact");
    public static readonly ResultType CalendarEvent = new("calendar");

    public static implicit operator ResultType(string value) => new(value);
}
