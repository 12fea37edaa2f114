using System.Security.Cryptography;

namespace LanroZa.Core.Crypto;

/// <summary>
/// Self-contained sealed-blob envelope: <c>format(1) || nonce(12) || ciphertext || tag(16)</c>.
/// AEAD failures surface as one normalized, sanitized error. Each envelope kind is sealed
/// with its own label, which stops a name ciphertext being replayed as a file key.
/// </summary>
public static class Seal
{
    public const byte Format = 1;
    /// <summary>
    /// The overhead is one format byte, a 12-byte nonce and a 16-byte GCM tag, so every envelope is
    /// plaintext length + 29 bytes.
    /// </summary>
    public const int Overhead = 1 + E2E.NonceSize + E2E.TagSize;

    /// <summary>The fixed AEAD label for an envelope kind.</summary>
    public static string LabelName(SealLabel label) => label switch
    {
        SealLabel.FileKey => "file-key",
        SealLabel.Name => "name",
        SealLabel.MkRecovery => "mk-recovery",
        SealLabel.DeviceGrant => "device-grant",
        SealLabel.DropPrivate => "drop-private",
        SealLabel.ShareSecret => "share-secret",
        SealLabel.Share => "share",
        SealLabel.DropFileKey => "drop-file-key",
        SealLabel.DropName => "drop-name",
        SealLabel.ShareKey => "share-key",
        SealLabel.ShareItem => "share-item",
        _ => throw E2ECryptoException.Invalid($"unknown seal label {label}"),
    };

    /// <summary>Seal <paramref name="plaintext"/> under <paramref name="key"/>. The AAD is
    /// the envelope's label followed by <paramref name="context"/>.</summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> key, SealLabel label, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> context = default)
    {
        Span<byte> nonce = stackalloc byte[E2E.NonceSize];
        // Each call uses a fresh random 96-bit nonce, because GCM nonces must never repeat under
        // the same key.
        RandomNumberGenerator.Fill(nonce);
        return EncryptWithNonce(key, label, plaintext, context, nonce);
    }

    internal static byte[] EncryptWithNonce(ReadOnlySpan<byte> key, SealLabel label, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> context, ReadOnlySpan<byte> nonce)
    {
        E2E.ExpectLength(nonce, E2E.NonceSize, nameof(nonce));
        using var aes = CreateAes(key);
        var output = new byte[Overhead + plaintext.Length];
        output[0] = Format;
        nonce.CopyTo(output.AsSpan(1));
        // The ciphertext starts at offset 13 and the tag fills the last 16 bytes. The body length
        // equals plaintext length + 16.
        var body = output.AsSpan(Overhead - E2E.TagSize);
        aes.Encrypt(
            nonce: nonce,
            plaintext: plaintext,
            ciphertext: body[..plaintext.Length],
            tag: body[plaintext.Length..],
            associatedData: Aad(label, context));
        return output;
    }

    public static byte[] Decrypt(ReadOnlySpan<byte> key, SealLabel label, ReadOnlySpan<byte> sealedBlob, ReadOnlySpan<byte> context = default)
    {
        if (sealedBlob.Length < Overhead) throw E2ECryptoException.Invalid("sealed blob too short");
        // An unknown format byte gets its own error kind instead of looking like an authentication
        // failure.
        if (sealedBlob[0] != Format) throw new E2ECryptoException(E2ECryptoError.UnsupportedFormat, $"format byte {sealedBlob[0]}");
        using var aes = CreateAes(key);
        var nonce = sealedBlob.Slice(1, E2E.NonceSize);
        var body = sealedBlob.Slice(1 + E2E.NonceSize);
        // This is never negative because of the length check above. A 29-byte blob yields an empty
        // plaintext.
        var ciphertextLength = body.Length - E2E.TagSize;
        var plaintext = new byte[ciphertextLength];
        try
        {
            aes.Decrypt(
                nonce: nonce,
                ciphertext: body[..ciphertextLength],
                tag: body[ciphertextLength..],
                plaintext: plaintext,
                associatedData: Aad(label, context));
        }
        catch (CryptographicException error)
        {
            // This layer cannot tell a wrong key from tampering and must not: both are
            // one normalized "does not decrypt" case.
            throw new E2ECryptoException(E2ECryptoError.Authentication, null, error);
        }
        // This line is reached only when the tag verifies; on a mismatch the catch throws instead.
        return plaintext;
    }

    internal static AesGcm CreateAes(ReadOnlySpan<byte> key)
    {
        E2E.ExpectLength(key, E2E.KeySize, "AES key");
        // The key must be exactly 32 bytes for AES-256, and the tag size is fixed at 16.
        return new AesGcm(key, E2E.TagSize);
    }

    private static byte[] Aad(SealLabel label, ReadOnlySpan<byte> context)
    {
        var objectAad = E2E.Label(LabelName(label));
        // The AAD is the label bytes followed by the context. An empty context leaves only the
        // label.
        var result = new byte[objectAad.Length + context.Length];
        objectAad.CopyTo(result, 0);
        context.CopyTo(result.AsSpan(objectAad.Length));
        return result;
    }
}
