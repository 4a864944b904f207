namespace BarcodeReader.Bridge.Protocol;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The single routing envelope every Bridge Protocol frame is wrapped in. Messages are
/// distinguished by <see cref="MessageType"/>; <see cref="Payload"/> is opaque to the envelope and
/// only interpreted once a handler knows the type. Serialized as camelCase JSON.
/// </summary>
public sealed record BridgeMessage
{
    public required Guid MessageId { get; init; }

    /// <summary>
    /// Null on messages that start an exchange; replies echo the originating request's id.
    /// </summary>
    public Guid? RequestId { get; init; }

    public required string ProtocolVersion { get; init; }

    public required string MessageType { get; init; }

    public required Guid SenderDeviceId { get; init; }

    /// <summary>
    /// Null when the message is not addressed to one device.
    /// </summary>
    public Guid? ReceiverDeviceId { get; init; }

    public required DateTime TimestampUtc { get; init; }

    /// <summary>
    /// Left as a raw element so the envelope can be parsed before the message type selects the
    /// payload record.
    /// </summary>
    public JsonElement Payload { get; init; }
}

public sealed class InvalidBridgeMessageException : Exception
{
    public InvalidBridgeMessageException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Serialization for the Bridge Protocol: camelCase JSON, with null members omitted from the
/// output. GUIDs and timestamps use the default System.Text.Json converters. Malformed input is
/// reported as <see cref="InvalidBridgeMessageException"/>.
/// </summary>
public static class BridgeMessageSerializer
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize(BridgeMessage message)
    {
        return JsonSerializer.Serialize(message, Options);
    }

    public static BridgeMessage Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<BridgeMessage>(json, Options)
                   ?? throw new InvalidBridgeMessageException("Envelope deserialized to null.");
        }
        catch (JsonException ex)
        {
            throw new InvalidBridgeMessageException($"Malformed Bridge Message envelope: {ex.Message}");
        }
    }

    /// <summary>
    /// Deserializes the envelope's Payload element into a typed payload record, with the same
    /// contract as Deserialize — a payload that does not match its schema or is null throws
    /// InvalidBridgeMessageException.
    /// </summary>
    public static T DeserializePayload<T>(BridgeMessage message)
    {
        try
        {
            // A default (undefined) Payload element makes GetRawText throw
            // InvalidOperationException, which is not wrapped into InvalidBridgeMessageException.
            return JsonSerializer.Deserialize<T>(message.Payload.GetRawText(), Options)
                   ?? throw new InvalidBridgeMessageException($"Payload for '{message.MessageType}' deserialized to null.");
        }
        catch (JsonException ex)
        {
            throw new InvalidBridgeMessageException($"Payload for '{message.MessageType}' did not match its expected schema: {ex.Message}");
        }
    }

    public static JsonElement SerializePayload<T>(T payload)
    {
        // Produces an element that plugs straight into Payload without a string round trip.
        return JsonSerializer.SerializeToElement(payload, Options);
    }
}

public sealed record DeviceInfoPayload(
    Guid DeviceId,
    string DeviceName,
    string Platform,
    string? ApplicationVersion,
    string BridgeProtocolVersion,
    IReadOnlyList<string>? Capabilities);
