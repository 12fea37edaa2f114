/*
 * Shared crypto helpers: fixed sizes, HKDF-SHA256 with labels that carry a domain prefix, hashing,
 * random bytes, length checks, hex ObjectId parsing, concatenation, NFC normalization and buffer
 * zeroing. Input faults surface as E2ECryptoException with InvalidInput instead of framework
 * exceptions.
 */
using System.Security.Cryptography;
using System.Text;

namespace LanroZa.Core.Crypto;

internal static class E2E
{
    public const int KeySize = 32;
    public const int NonceSize = 12;
    public const int TagSize = 16;
    public const string Domain = "lanroza/v1/";
    /// <summary>
    /// Throws on invalid bytes instead of substituting replacement characters, and emits no BOM.
    /// </summary>
    public static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// For example, "name" becomes the UTF-8 bytes of "lanroza/v1/name".
    /// </summary>
    public static byte[] Label(string name) => Encoding.UTF8.GetBytes(Domain + name);

    public static byte[] Hkdf(ReadOnlySpan<byte> ikm, string info, ReadOnlySpan<byte> salt = default)
    {
        var key = new byte[KeySize];
        // The output is always 32 bytes. The info string goes through Label, so it carries the
        // Domain prefix.
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, key, salt, Label(info));
        return key;
    }

    public static byte[] Sha256(params ReadOnlySpan<byte[]> parts)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var part in parts)
        {
            // Parts are hashed back to back with no length prefixes, so the split points do not
            // affect the digest.
            hash.AppendData(part);
        }

        return hash.GetHashAndReset();
    }

    public static byte[] RandomBytes(int count) => RandomNumberGenerator.GetBytes(count);

    public static byte[] Expect(ReadOnlySpan<byte> data, int length, string what)
    {
        ExpectLength(data, length, what);
        // Returns a copy, so the caller owns the result.
        return data.ToArray();
    }

    public static void ExpectLength(ReadOnlySpan<byte> data, int length, string what)
    {
        if (data.Length != length)
        {
            throw E2ECryptoException.Invalid($"{what} must be {length} bytes, got {data.Length}");
        }
    }

    public static byte[] ExpectUnwrapped(byte[] data, int length, string what)
    {
        if (data.Length != length)
        {
            // The rejected plaintext is wiped before throwing, because the caller never receives
            // it to wipe.
            CryptographicOperations.ZeroMemory(data);
            throw E2ECryptoException.Invalid($"unwrapped {what} is not {length} bytes");
        }

        return data;
    }

    public static byte[] ObjectId(string id)
    {
        // Exactly 24 hex characters in either case decode to 12 bytes.
        if (id.Length != 24 || !IsHex(id))
        {
            throw E2ECryptoException.Invalid("invalid ObjectId");
        }

        return Convert.FromHexString(id);
    }

    public static string ToHex(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(bytes);

    public static byte[] Concat(params ReadOnlySpan<byte[]> parts)
    {
        var length = 0;
        foreach (var part in parts)
        {
            length += part.Length;
        }

        var result = new byte[length];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(result.AsSpan(offset));
            offset += part.Length;
        }

        return result;
    }

    public static string Nfc(string text)
    {
        try
        {
            return text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException exception)
        {
            // Normalize rejects invalid text such as lone surrogates; that error is rethrown as
            // InvalidInput.
            throw new E2ECryptoException(E2ECryptoError.InvalidInput, "invalid Unicode string", exception);
        }
    }

    public static void Zero(byte[]? data)
    {
        if (data is not null)
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    private static bool IsHex(string text)
    {
        foreach (var c in text)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }
}
