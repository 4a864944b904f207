/*
 * Immutable records holding the payloads of bridge messages for pairing, unpairing, scan delivery
 * and acknowledgement, sync and deletion; each is a sealed positional record with value equality.
 */
using System;
using System.Text.Json;

namespace BarcodeReader.Bridge.Protocol;

public sealed record PairRequestPayload(
    string DeviceName,
    string Platform,
    string ApplicationVersion,
    string BridgeProtocolVersion,
    string PublicKey);

/// <summary>
/// Has the same fields as the pair request, so both sides exchange matching device details and a
/// public key.
/// </summary>
public sealed record PairAcceptPayload(
    string DeviceName,
    string Platform,
    string ApplicationVersion,
    string BridgeProtocolVersion,
    string PublicKey);

public sealed record PairRejectPayload(string Reason);

public sealed record DeviceUnpairPayload;

/// <summary>
/// Metadata is a raw JsonElement, so its JSON shape is not fixed by a typed record.
/// </summary>
public sealed record BridgeScanResultPayload(
    Guid ScanId,
    string Format,
    string RawValue,
    string DisplayValue,
    string ResultType,
    JsonElement Metadata,
    DateTime ScannedAtUtc,
    Guid SourceDeviceId,
    bool IsFavorite);

public sealed record ScanResultAckPayload(Guid ScanId, string Status);

public sealed record SyncRequestPayload(DateTime? SinceUtc);

public sealed record SyncResponsePayload(int ItemCount);

public sealed record TombstonePayload(Guid ScanId, DateTime DeletedAtUtc);
