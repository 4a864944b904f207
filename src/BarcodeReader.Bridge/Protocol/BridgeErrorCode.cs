/*
 * Fixed upper-case codes that name the kinds of failure in bridge messaging. As constants, they
 * can be compared directly and used as switch labels.
 */
namespace BarcodeReader.Bridge.Protocol;

public static class BridgeErrorCode
{
    public const string InvalidMessage = "INVALID_MESSAGE";
    public const string UnsupportedVersion = "UNSUPPORTED_VERSION";
    public const string Unauthorized = "UNAUTHORIZED";
    public const string PairingRequired = "PAIRING_REQUIRED";
    public const string DeviceNotFound = "DEVICE_NOT_FOUND";
    public const string TransportUnavailable = "TRANSPORT_UNAVAILABLE";
    public const string MessageTimeout = "MESSAGE_TIMEOUT";
    public const string MessageTooLarge = "MESSAGE_TOO_LARGE";
    public const string InvalidPayload = "INVALID_PAYLOAD";
    public const string SyncFailed = "SYNC_FAILED";
    public const string InternalError = "INTERNAL_ERROR";
    public const string UnsupportedMessage = "UNSUPPORTED_MESSAGE";
}
