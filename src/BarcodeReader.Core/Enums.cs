/*
 * Defines enumerations whose members carry explicit integer values, so each member's number stays
 * fixed even if members are reordered.
 */
namespace BarcodeReader.Core;

public enum TrustStatus
{
    Trusted = 0,
    Revoked = 1,
    Expired = 2
}

public enum AppTheme
{
    Light = 0,
    Dark = 1,
    System = 2
}

public enum SyncOperationType
{
    Share = 0,
    Sync = 1,
    FavoriteChange = 2,
    Tombstone = 3
}

public enum SyncQueueStatus
{
    Pending = 0,
    Sent = 1,
    Delivered = 2,
    Failed = 3
}

public enum ConnectionState
{
    /// <summary>
    /// Zero is the default for an unset ConnectionState, so such a value reads as Disconnected.
    /// </summary>
    Disconnected = 0,
    Discovering = 1,
    Connecting = 2,
    Pairing = 3,
    Authenticating = 4,
    Connected = 5,
    Synchronizing = 6,
    Reconnecting = 7,
    Failed = 8
}

public enum AutoTypeTrailingKey
{
    None = 0,
    Enter = 1,
    Tab = 2
}
