namespace BarcodeReader.Bridge.Transport.Lan;

/// <summary>
/// An encrypted BridgeMessage on the wire: AES-GCM ciphertext with its tag, the nonce it was sealed
/// with, and the sender whose trust key opens it.
/// </summary>
public sealed record SecureFrame(Guid SenderDeviceId, byte[] Nonce, byte[] Ciphertext);
