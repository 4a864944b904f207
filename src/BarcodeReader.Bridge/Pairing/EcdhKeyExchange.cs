/*
 * Creates a P-256 ECDH key pair, exports its public half as base64 SubjectPublicKeyInfo, and
 * combines it with a peer's public key into a raw shared secret that HKDF-SHA256 expands into a
 * six-digit pairing code and a 32-byte trust key. Both derivations use one salt built from the two
 * device GUIDs in sorted order, so each side gets the same results whichever order it passes its
 * own and the peer's ids.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace BarcodeReader.Bridge.Pairing;

public sealed record DerivedKeys (
    string PairingCode,
    byte[] TrustKey
);

public sealed class EcdhKeyExchange : IDisposable
{
    private static readonly byte[] PairingCodeInfo = "BarcodeReader.PairingCode.v1"u8.ToArray();
    private static readonly byte[] TrustKeyInfo = "BarcodeReader.TrustKey.v1"u8.ToArray();

    private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public string ExportPublicKey()
        => Convert.ToBase64String(_ecdh.PublicKey.ExportSubjectPublicKeyInfo());

    public DerivedKeys DeriveKeys(string peerPublicKeyBase64, Guid localDeviceId, Guid remoteDeviceId)
    {
        // Input that is not valid base64 throws FormatException here, before any key work starts.
        var peerPublicKeyBytes = Convert.FromBase64String(peerPublicKeyBase64);

        using var peerEcdh = ECDiffieHellman.Create();
        peerEcdh.ImportSubjectPublicKeyInfo(peerPublicKeyBytes, out _);

        var sharedSecret = _ecdh.DeriveRawSecretAgreement(peerEcdh.PublicKey);

        try
        {
            var salt = BuildSalt(localDeviceId, remoteDeviceId);

            // PairingCode: 4 bytes → uint32, mod 1,000,000, zero-pad to 6 digits
            var pairingCodeSeed = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 4, salt, PairingCodeInfo);
            // The four seed bytes are read as big-endian, so the value does not depend on the
            // platform; seed 00 00 00 07 gives 7, formatted as "000007".
            var pairingCodeValue = BinaryPrimitives.ReadUInt32BigEndian(pairingCodeSeed) % 1_000_000;
            var pairingCode = pairingCodeValue.ToString("D6");

            // TrustKey: 32 bytes
            var trustKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, salt, TrustKeyInfo);

            return new DerivedKeys(pairingCode, trustKey);
        }
        finally
        {
            // The raw secret is zeroed even when derivation throws; HKDF returns its own arrays,
            // so the returned keys stay intact.
            CryptographicOperations.ZeroMemory(sharedSecret);
        }
    }

    /// <summary>
    /// Returns 32 bytes, the smaller GUID's 16 followed by the other's; equal GUIDs give the same
    /// 16 bytes twice.
    /// </summary>
    private static byte[] BuildSalt(Guid a, Guid b)
    {
        // Order by GUID: lower first, so both sides produce the same salt
        var ordered = a.CompareTo(b) <= 0
            ? (first: a, second: b)
            : (first: b, second: a);

        var firstBytes = ordered.first.ToByteArray();
        var secondBytes = ordered.second.ToByteArray();

        var result = new byte[firstBytes.Length + secondBytes.Length];
        firstBytes.CopyTo(result, 0);
        secondBytes.CopyTo(result, firstBytes.Length);
        return result;
    }

    public void Dispose() => _ecdh.Dispose();
}
