/*
 * Prepares file names for storage. Fold and Hmac give a lowercase-hex keyed digest of a
 * case-folded name. Pad, Encrypt, Decrypt and Unpad seal names padded to multiples of 32 bytes
 * under a name key, and both directions enforce the same ciphertext size cap.
 */
using System.Security.Cryptography;
using System.Text;

namespace LanroZa.Core.Crypto;

public static class Names
{
    public const int Padding = 32;
    public const int MaxEncryptedSize = 1100;

    public static string Fold(string name)
    {
        var text = E2E.Nfc(name);
        var result = new StringBuilder(text.Length + 4);
        foreach (var rune in text.EnumerateRunes())
        {
            if (rune.Value == 0x0130)
            {
                result.Append("i̇");
                continue;
            }

            var lower = Rune.ToLowerInvariant(rune);
            // Final sigma folds to ordinary sigma, so both spellings fold to the same text.
            result.Append(lower.Value == 0x03C2 ? new Rune(0x03C3) : lower);
        }

        return result.ToString();
    }

    public static string Hmac(ReadOnlySpan<byte> nameIndexKey, string name)
    {
        E2E.ExpectLength(nameIndexKey, E2E.KeySize, "name index key");
        return E2E.ToHex(HMACSHA256.HashData(nameIndexKey, Encoding.UTF8.GetBytes(Fold(name))));
    }

    public static string EncryptedNameKey(string hmac) => "h:" + hmac;

    public static byte[] Pad(string name)
    {
        var bytes = Encoding.UTF8.GetBytes(E2E.Nfc(name));
        // A NUL byte would be indistinguishable from padding when Unpad strips trailing zeros.
        if (bytes.Length == 0 || bytes.AsSpan().Contains((byte)0))
        {
            throw E2ECryptoException.Invalid("name is empty or contains NUL");
        }

        // Rounds up to the next multiple of 32 and zero-fills; for example, a 33-byte name becomes
        // 64 bytes.
        var padded = new byte[((bytes.Length + Padding - 1) / Padding) * Padding];
        bytes.CopyTo(padded, 0);
        return padded;
    }

    public static string Unpad(ReadOnlySpan<byte> padded)
    {
        // The text ends after the last non-zero byte; empty or all-zero input gives 0 and is
        // refused.
        var end = padded.LastIndexOfAnyExcept((byte)0) + 1;
        if (end == 0 || (padded.Length % Padding) != 0)
        {
            throw E2ECryptoException.Invalid("invalid padded name");
        }

        try
        {
            return E2E.StrictUtf8.GetString(padded[..end]);
        }
        catch (DecoderFallbackException exception)
        {
            throw new E2ECryptoException(E2ECryptoError.InvalidInput, "invalid UTF-8", exception);
        }
    }

    public static byte[] Encrypt(ReadOnlySpan<byte> nameKey, string name)
    {
        var encrypted = Seal.Encrypt(nameKey, SealLabel.Name, Pad(name));
        // Refused here too, or the name would be stored where Decrypt can never read it back.
        return encrypted.Length > MaxEncryptedSize ? throw E2ECryptoException.Invalid("name too long") : encrypted;
    }

    public static string Decrypt(ReadOnlySpan<byte> nameKey, ReadOnlySpan<byte> encryptedName)
    {
        // Oversized input is rejected before any decryption work.
        if (encryptedName.Length > MaxEncryptedSize)
        {
            throw E2ECryptoException.Invalid("encrypted name too long");
        }

        return Unpad(Seal.Decrypt(nameKey, SealLabel.Name, encryptedName));
    }
}
