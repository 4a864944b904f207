using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BarcodeReader.Bridge.Protocol;

namespace BarcodeReader.Bridge.Transport.Lan;

/// <summary>
/// Encrypts a <see cref="BridgeMessage"/> into a <see cref="SecureFrame"/> using AES-256-GCM and a
/// per-message random nonce. A fresh nonce is mandatory per message — never reuse one with the
/// same key.
/// </summary>
public static class EnvelopeCipher
{
    /// <summary>
    /// Changing either size breaks compatibility with frames produced by the other side.
    /// </summary>
    private const int NonceSize = 12;  // AES-GCM standard nonce size in bytes.
    private const int TagSize = 16;    // AES-GCM standard authentication tag size in bytes.

    private static readonly JsonSerializerOptions FrameOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static SecureFrame Encrypt(BridgeMessage message, byte[] key, Guid senderDeviceId)
    {
        var plaintext = Encoding.UTF8.GetBytes(BridgeMessageSerializer.Serialize(message));
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // Buffer holds ciphertext followed by the 16-byte tag; e.g. a 100-byte payload yields a
        // 116-byte array.
        var ciphertext = new byte[plaintext.Length + TagSize];

        // AesGcm accepts 16, 24 or 32-byte keys; the key length decides the AES variant.
        using var gcm = new AesGcm(key, TagSize);
        gcm.Encrypt(nonce, plaintext, ciphertext.AsSpan(0, plaintext.Length), ciphertext.AsSpan(plaintext.Length, TagSize));

        return new SecureFrame(senderDeviceId, nonce, ciphertext);
    }

    public static BridgeMessage Decrypt(SecureFrame frame, byte[] key)
    {
        // Shorter input cannot hold a tag and would make the plaintext length negative.
        if (frame.Ciphertext.Length < TagSize)
            throw new CryptographicException("Ciphertext too short to contain an authentication tag.");

        var plaintext = new byte[frame.Ciphertext.Length - TagSize];

        using var gcm = new AesGcm(key, TagSize);
        // Throws if the tag does not verify, so tampered or wrong-key frames never reach
        // deserialization.
        gcm.Decrypt(frame.Nonce, frame.Ciphertext.AsSpan(0, plaintext.Length), frame.Ciphertext.AsSpan(plaintext.Length, TagSize), plaintext);

        return BridgeMessageSerializer.Deserialize(Encoding.UTF8.GetString(plaintext));
    }

    public static string SerializeFrame(SecureFrame frame) => JsonSerializer.Serialize(frame, FrameOptions);

    /// <summary>
    /// A JSON null literal yields null, reported as an invalid message rather than returned.
    /// </summary>
    public static SecureFrame DeserializeFrame(string json) =>
        JsonSerializer.Deserialize<SecureFrame>(json, FrameOptions)
        ?? throw new InvalidBridgeMessageException("Secure frame deserialized to null.");
}
