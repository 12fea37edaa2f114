/*
 * Runs the cryptographic half of adding a device: the new device commits to its public key and a
 * random nonce, both devices derive a six-digit short code from the request id, both public keys
 * and that nonce, and the approver seals the master key for the device. Both sides reach the same
 * seal key through P256.AgreeKey, each pairing its own private key with the other's public key and
 * both building the HKDF salt as approver key followed by device key. The device id is the Seal
 * context, so a grant opens only under the id it was made for.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;

namespace LanroZa.Core.Crypto;

/// <summary>
/// A wrapped master-key grant for a new device. The approver's ephemeral public key
/// is carried alongside so the new device can derive the same seal key.
/// </summary>
public sealed record DeviceGrant(byte[] ApproverPublicKey, byte[] Wrap);

/// <summary>
/// Device pairing: the commitment to a device key, the short code both devices show,
/// and the master-key grant sealed for the new device.
/// </summary>
public static class Pairing
{
    public const int NonceSize = 32;

    public static byte[] GenerateNonce() => E2E.RandomBytes(NonceSize);

    public static byte[] Commitment(ReadOnlySpan<byte> devicePublicKey, ReadOnlySpan<byte> nonce) =>
        E2E.Sha256(E2E.Label("pair-commit"), E2E.Expect(devicePublicKey, P256.PublicKeySize, "device public key"), E2E.Expect(nonce, NonceSize, "pairing nonce"));

    public static void VerifyCommitment(ReadOnlySpan<byte> commitment, ReadOnlySpan<byte> devicePublicKey, ReadOnlySpan<byte> nonce)
    {
        // Recomputes the hash and compares in fixed time, so timing does not show how many leading
        // bytes matched; a commitment of the wrong length also lands here as a mismatch.
        if (!CryptographicOperations.FixedTimeEquals(Commitment(devicePublicKey, nonce), commitment))
        {
            throw new E2ECryptoException(E2ECryptoError.Commitment, "pairing commitment mismatch");
        }
    }

    /// <summary>
    /// Six decimal digits both devices display, written as two groups of three.
    /// </summary>
    public static string Sas(string requestId, ReadOnlySpan<byte> devicePublicKey, ReadOnlySpan<byte> approverPublicKey, ReadOnlySpan<byte> nonce)
    {
        var digest = E2E.Sha256(
            E2E.Label("sas"),
            E2E.ObjectId(requestId),
            E2E.Expect(devicePublicKey, P256.PublicKeySize, "device public key"),
            E2E.Expect(approverPublicKey, P256.PublicKeySize, "approver public key"),
            E2E.Expect(nonce, NonceSize, "pairing nonce"));
        // The first four digest bytes, read as a big-endian number, are reduced modulo one million
        // and zero-padded: 4,000,123,456 gives 123456, shown as "123 456", and 42 gives "000 042".
        var code = (BinaryPrimitives.ReadUInt32BigEndian(digest) % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        return $"{code[..3]} {code[3..]}";
    }

    public static DeviceGrant CreateGrant(ReadOnlySpan<byte> masterKey, string deviceId, ReadOnlySpan<byte> devicePublicKey, ECDiffieHellman ephemeral)
    {
        Span<byte> nonce = stackalloc byte[E2E.NonceSize];
        RandomNumberGenerator.Fill(nonce);
        return CreateGrant(masterKey, deviceId, devicePublicKey, ephemeral, nonce);
    }

    internal static DeviceGrant CreateGrant(ReadOnlySpan<byte> masterKey, string deviceId, ReadOnlySpan<byte> devicePublicKey, ECDiffieHellman ephemeral, ReadOnlySpan<byte> nonce)
    {
        E2E.ExpectLength(masterKey, E2E.KeySize, "master key");
        var objectId = E2E.ObjectId(deviceId);
        var approverPublicKey = P256.ExportPublicKey(ephemeral);
        // The device key's length and curve membership are checked inside P256.AgreeKey, which
        // imports it as the peer key.
        byte[] key = GrantKey(ephemeral, devicePublicKey, approverPublicKey, devicePublicKey.ToArray());
        try
        {
            var wrap = Seal.EncryptWithNonce(key, SealLabel.DeviceGrant, masterKey, objectId, nonce);
            return new DeviceGrant(approverPublicKey, wrap);
        }
        finally
        {
            E2E.Zero(key);
        }
    }

    public static byte[] OpenGrant(DeviceGrant grant, ECDiffieHellman deviceKey, string deviceId)
    {
        var objectId = E2E.ObjectId(deviceId);
        // The device passes the approver key as the peer and its own exported public key second,
        // so the salt bytes come out in the same order as in CreateGrant.
        byte[] key = GrantKey(deviceKey, grant.ApproverPublicKey, grant.ApproverPublicKey, P256.ExportPublicKey(deviceKey));
        try
        {
            // A wrong device key, a different device id or an altered wrap all fail here as the
            // one authentication error Seal.Decrypt raises.
            var masterKey = Seal.Decrypt(key, SealLabel.DeviceGrant, grant.Wrap, objectId);
            return E2E.ExpectUnwrapped(masterKey, E2E.KeySize, "master key");
        }
        finally
        {
            E2E.Zero(key);
        }
    }

    private static byte[] GrantKey(ECDiffieHellman privateKey, ReadOnlySpan<byte> peerPublicKey, byte[] approverPublicKey, byte[] devicePublicKey) =>
        P256.AgreeKey(privateKey, peerPublicKey, "device-grant", E2E.Concat(approverPublicKey, devicePublicKey));
}
