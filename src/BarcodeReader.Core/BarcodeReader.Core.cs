namespace BarcodeReader.Core
{
public sealed record SyncQueueItem
{
    /// <summary>
    /// No required modifier, so an initializer that omits it leaves 0; required members must be
    /// set, while Status, Attempts and LastAttemptAtUtc take their enum, 0 and null defaults.
    /// </summary>
    public long QueueId {get;init=>field=value;}
    public required System.Guid ScanId {get;init=>field=value;}
    public required System.Guid TargetDeviceId {get;init=>field=value;}
    public required global::BarcodeReader.Core.SyncOperationType OperationType {get;init=>field=value;}
    public required System.String PayloadJson {get;init=>field=value;}
    public global::BarcodeReader.Core.SyncQueueStatus Status {get;init=>field=value;}
    public System.Int32 Attempts {get;init=>field=value;}
    public required System.DateTime CreatedAtUtc {get;init=>field=value;}
    /// <summary>
    /// Null when no attempt has been recorded; the record is immutable, so updating it means
    /// building a copy with a with-expression.
    /// </summary>
    public System.Nullable<System.DateTime> LastAttemptAtUtc {get;init=>field=value;}
}
}
namespace BarcodeReader.Core
{
public sealed record Tombstone
{
    public required System.Guid ScanId {get;init=>field=value;}
    public required System.DateTime DeletedAtUtc {get;init=>field=value;}
    public required System.DateTime CreatedAtUtc {get;init=>field=value;}
}
}
namespace BarcodeReader.Core
{
public sealed record TrustRecord
{
    public required System.Guid DeviceId {get;init=>field=value;}
    public required System.String DeviceName {get;init=>field=value;}
    public required System.String Platform {get;init=>field=value;}
    public required System.DateTime PairedAtUtc {get;init=>field=value;}
    public required System.String TrustKeyId {get;init=>field=value;}
    public required global::BarcodeReader.Core.TrustStatus Status {get;init=>field=value;}
}
}
namespace BarcodeReader.Core.Metadata
{
public sealed record UrlMetadata(System.String Url);
}
namespace BarcodeReader.Core.Metadata
{
/// <summary>
/// Subject and Body default to null, not an empty string, when the scanned code omits them.
/// </summary>
public sealed record EmailMetadata(System.String Address, System.String Subject = default, System.String Body = default);
}
namespace BarcodeReader.Core.Metadata
{
public sealed record PhoneMetadata(System.String Number);
}
namespace BarcodeReader.Core.Metadata
{
public sealed record SmsMetadata(System.String Number, System.String Message = default);
}
namespace BarcodeReader.Core.Metadata
{
/// <summary>
/// Security and Password default to null and Hidden to false when absent.
/// </summary>
public sealed record WifiMetadata(System.String Ssid, System.String Security = default, System.String Password = default, System.Boolean Hidden = default);
}
