/*
 * Dotted lower-case names for the values of BridgeMessage.MessageType, grouped by their prefix.
 * They are compile-time constants, which lets PairingService use them as case labels in its
 * switch.
 */
namespace BarcodeReader.Bridge.Protocol;

public static class BridgeMessageType
{
    /// <summary>
    /// Only the pair and unpair types are handled in PairingService.
    /// </summary>
    public const string DeviceInfo = "device.info";
    public const string PairRequest = "pair.request";
    public const string PairAccept = "pair.accept";
    public const string PairReject = "pair.reject";
    public const string DeviceUnpair = "device.unpair";

    public const string ScanResult = "scan.result";
    public const string ScanResultAck = "scan.result.ack";

    public const string SyncRequest = "sync.request";
    public const string SyncResponse = "sync.response";
    public const string SyncItem = "sync.item";
    public const string SyncComplete = "sync.complete";
    public const string SyncAck = "sync.ack";

    public const string HistoryRequest = "history.request";
    public const string HistoryResponse = "history.response";

    public const string FavoriteAdd = "favorite.add";
    public const string FavoriteRemove = "favorite.remove";

    public const string Ping = "ping";
    public const string Pong = "pong";

    public const string Error = "error";
}
