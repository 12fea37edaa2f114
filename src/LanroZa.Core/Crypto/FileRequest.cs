/*
 * Implements drop sealing. A recipient P-256 key pair is generated, and its private scalar is
 * stored wrapped under a symmetric key. SealFile agrees a secret between a fresh ephemeral key and
 * the drop public key, then encrypts the file key and padded name under it, passing the version's
 * 12 ObjectId bytes to each Seal call. OpenFile repeats the agreement with the private key and
 * decrypts both. The secret is zeroed on both paths.
 */
using System.Security.Cryptography;

namespace LanroZa.Core.Crypto;

public sealed record DropKeyPair(byte[] PublicKey, byte[] PrivateScalar);

public sealed record DropSeal(byte[] EphemeralPublicKey, byte[] FileKeyWrap, byte[] NameWrap);

public static class FileRequest
{
    public static DropKeyPair GenerateKeyPair()
    {
        using var key = P256.GenerateKey();
        return new DropKeyPair(P256.ExportPublicKey(key), P256.ExportPrivateScalar(key));
    }

    public static byte[] WrapPrivateKey(ReadOnlySpan<byte> wrapKey, ReadOnlySpan<byte> privateScalar)
    {
        // Only a 32-byte scalar is accepted, matching the length that UnwrapPrivateKey checks
        // after decryption.
        E2E.ExpectLength(privateScalar, E2E.KeySize, "drop private scalar");
        return Seal.Encrypt(wrapKey, SealLabel.DropPrivate, privateScalar);
    }

    public static byte[] UnwrapPrivateKey(ReadOnlySpan<byte> wrapKey, ReadOnlySpan<byte> dropPrivateWrap) =>
        E2E.ExpectUnwrapped(Seal.Decrypt(wrapKey, SealLabel.DropPrivate, dropPrivateWrap), E2E.KeySize, "drop private scalar");

    public static DropSeal SealFile(ReadOnlySpan<byte> dropPublicKey, string versionId, ReadOnlySpan<byte> fileKey, string name)
    {
        using var ephemeral = P256.GenerateKey();
        // One random buffer supplies both 12-byte nonces: the first for the file key wrap, the
        // second for the name.
        Span<byte> nonces = stackalloc byte[E2E.NonceSize * 2];
        RandomNumberGenerator.Fill(nonces);
        return SealFile(dropPublicKey, versionId, fileKey, name, ephemeral, nonces[..E2E.NonceSize], nonces[E2E.NonceSize..]);
    }

    /// <summary>
    /// Takes the ephemeral key and nonces as parameters, so equal inputs yield equal seals; the
    /// public overload passes fresh random ones.
    /// </summary>
    internal static DropSeal SealFile(
        ReadOnlySpan<byte> dropPublicKey,
        string versionId,
        ReadOnlySpan<byte> fileKey,
        string name,
        ECDiffieHellman ephemeral,
        ReadOnlySpan<byte> fileKeyNonce,
        ReadOnlySpan<byte> nameNonce)
    {
        E2E.ExpectLength(fileKey, E2E.KeySize, "file key");
        var version = E2E.ObjectId(versionId);
        var ephemeralPublic = P256.ExportPublicKey(ephemeral);
        var secret = P256.AgreeKey(ephemeral, dropPublicKey, "drop", ephemeralPublic);
        try
        {
            return new DropSeal(
                ephemeralPublic,
                Seal.EncryptWithNonce(secret, SealLabel.DropFileKey, fileKey, version, fileKeyNonce),
                Seal.EncryptWithNonce(secret, SealLabel.DropName, Names.Pad(name), version, nameNonce));
        }
        finally
        {
            E2E.Zero(secret);
        }
    }

    public static (byte[] FileKey, string Name) OpenFile(DropKeyPair dropKeyPair, string versionId, DropSeal drop)
    {
        var version = E2E.ObjectId(versionId);
        using var key = P256.ImportPrivateKey(dropKeyPair.PrivateScalar, dropKeyPair.PublicKey);
        // The stored ephemeral public key serves both as the peer key and as the same context
        // argument SealFile passed.
        var secret = P256.AgreeKey(key, drop.EphemeralPublicKey, "drop", drop.EphemeralPublicKey);
        try
        {
            var fileKey = E2E.ExpectUnwrapped(Seal.Decrypt(secret, SealLabel.DropFileKey, drop.FileKeyWrap, version), E2E.KeySize, "file key");
            var name = Names.Unpad(Seal.Decrypt(secret, SealLabel.DropName, drop.NameWrap, version));
            return (fileKey, name);
        }
        finally
        {
            E2E.Zero(secret);
        }
    }
}
