/*
 * Share links carry a 16-byte secret as a 22-character base64url fragment, and DeriveSecrets turns
 * that secret, optionally mixed with a PBKDF2 key from a password salted by the share id, into a
 * share key, an access token and a hex SHA-256 hash of that token. The share key then seals and
 * opens the share payload and per-node item payloads. A separate wrap key seals the raw secret or
 * the share key. Each seal call passes its own SealLabel and an id-derived value to Seal. Payloads
 * are written as a fixed-order JSON object by hand and read back with JsonDocument. Password
 * bytes, key material and decrypted JSON buffers are zeroed after use.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanroZa.Core.Crypto;

/// <summary>Key material derived from a share secret.</summary>
public sealed record ShareSecrets(byte[] ShareKey, byte[] AccessToken, string AccessHash);

public static class ShareLink
{
    public const int SecretSize = 16;
    public const int PasswordMaxLength = 128;
    public const int PasswordIterations = 600_000;

    /// <summary>
    /// 16 bytes in unpadded base64 need ceil(16 * 4 / 3) = 22 characters, so any other length
    /// cannot be a valid secret.
    /// </summary>
    private const int FragmentLength = 22;

    public static byte[] GenerateSecret() => E2E.RandomBytes(SecretSize);

    public static string EncodeFragment(ReadOnlySpan<byte> secret)
    {
        E2E.ExpectLength(secret, SecretSize, "share secret");
        return Base64Url.Encode(secret);
    }

    public static byte[] DecodeFragment(string fragment)
    {
        // A leading '#' is optional, so both a full URL fragment and the bare value decode; the
        // length check applies after stripping it.
        var raw = fragment.StartsWith('#') ? fragment[1..] : fragment;
        if (raw.Length != FragmentLength)
            throw E2ECryptoException.Invalid("share fragment must be 22 chars");
        return Base64Url.Decode(raw);
    }

    /// <summary>
    /// Derive the share key, access token and access hash from share secret + optional password.
    /// With a password the secret is mixed with PBKDF2 output (600k, SHA-256).
    /// </summary>
    public static ShareSecrets DeriveSecrets(
        ReadOnlySpan<byte> secret, string shareId, string? password = null)
    {
        E2E.ExpectLength(secret, SecretSize, "share secret");
        // Declared outside the try so the finally block can zero whatever was allocated, including
        // when password derivation throws.
        byte[]? passwordKey = null;
        byte[]? keyMaterial = null;
        try
        {
            // A null or empty password skips mixing, so both derive exactly the same secrets as a
            // share without a password.
            if (!string.IsNullOrEmpty(password))
            {
                passwordKey = DerivePasswordKey(password, shareId);
                // Layout is the 16 secret bytes followed by the password key, so the HKDF input
                // depends on both.
                keyMaterial = new byte[SecretSize + passwordKey.Length];
                secret.CopyTo(keyMaterial);
                passwordKey.CopyTo(keyMaterial, SecretSize);
            }
            ReadOnlySpan<byte> ikm = keyMaterial is null ? secret : keyMaterial;
            // Different HKDF labels on the same input give a share key and an access token that
            // are independent of each other.
            var accessToken = E2E.Hkdf(ikm, "share-access");
            return new ShareSecrets(
                E2E.Hkdf(ikm, "share"),
                accessToken,
                E2E.ToHex(SHA256.HashData(accessToken)));
        }
        finally
        {
            E2E.Zero(passwordKey);
            E2E.Zero(keyMaterial);
        }
    }

    internal static byte[] DerivePasswordKey(string password, string shareId)
    {
        // Runes are counted after NFC, so the 1 to 128 limit counts code points rather than UTF-16
        // chars; an emoji is two chars but one rune.
        var normalized = E2E.Nfc(password);
        var count = 0;
        foreach (var _ in normalized.EnumerateRunes()) count++;
        if (count < 1 || count > PasswordMaxLength)
            throw E2ECryptoException.Invalid("invalid share password");

        var passwordBytes = Encoding.UTF8.GetBytes(normalized);
        try
        {
            // The salt is a fixed label followed by the share's object id, so the same password on
            // two shares yields different keys.
            ReadOnlySpan<byte[]> salt =
            [
                E2E.Label("share-password"),
                E2E.ObjectId(shareId),
            ];
            var saltBytes = E2E.Concat(salt);
            return Rfc2898DeriveBytes.Pbkdf2(
                passwordBytes, saltBytes, PasswordIterations, HashAlgorithmName.SHA256, E2E.KeySize);
        }
        finally
        {
            E2E.Zero(passwordBytes);
        }
    }

    public static byte[] SealPayload(ReadOnlySpan<byte> shareKey, string shareId, SharePayload payload) =>
        Seal.Encrypt(shareKey, SealLabel.Share, EncodePayload(payload), E2E.ObjectId(shareId));

    public static SharePayload OpenPayload(
        ReadOnlySpan<byte> shareKey, string shareId, ReadOnlySpan<byte> sealedPayload) =>
        DecodePayload(Seal.Decrypt(shareKey, SealLabel.Share, sealedPayload, E2E.ObjectId(shareId)));

    public static byte[] SealItem(ReadOnlySpan<byte> shareKey, string nodeId, SharePayload payload) =>
        Seal.Encrypt(shareKey, SealLabel.ShareItem, EncodePayload(payload), E2E.ObjectId(nodeId));

    public static SharePayload OpenItem(ReadOnlySpan<byte> shareKey, string nodeId, ReadOnlySpan<byte> sealedItem) =>
        DecodePayload(Seal.Decrypt(shareKey, SealLabel.ShareItem, sealedItem, E2E.ObjectId(nodeId)));

    public static byte[] WrapSecret(ReadOnlySpan<byte> wrapKey, string shareId, ReadOnlySpan<byte> secret)
    {
        E2E.ExpectLength(secret, SecretSize, "share secret");
        return Seal.Encrypt(wrapKey, SealLabel.ShareSecret, secret, E2E.ObjectId(shareId));
    }

    public static byte[] UnwrapSecret(ReadOnlySpan<byte> wrapKey, string shareId, ReadOnlySpan<byte> ownerWrap) =>
        E2E.ExpectUnwrapped(
            Seal.Decrypt(wrapKey, SealLabel.ShareSecret, ownerWrap, E2E.ObjectId(shareId)),
            SecretSize,
            "share secret");

    public static byte[] WrapKey(ReadOnlySpan<byte> wrapKey, string shareId, ReadOnlySpan<byte> shareKey)
    {
        E2E.ExpectLength(shareKey, E2E.KeySize, "share key");
        return Seal.Encrypt(wrapKey, SealLabel.ShareKey, shareKey, E2E.ObjectId(shareId));
    }

    public static byte[] UnwrapKey(ReadOnlySpan<byte> wrapKey, string shareId, ReadOnlySpan<byte> keyWrap) =>
        E2E.ExpectUnwrapped(
            Seal.Decrypt(wrapKey, SealLabel.ShareKey, keyWrap, E2E.ObjectId(shareId)),
            E2E.KeySize,
            "share key");

    internal static byte[] EncodePayload(SharePayload payload)
    {
        // Fields are always written in the order fileKey, name, mimeType. Only the name is
        // NFC-normalized; the mime type is written as given.
        var builder = new StringBuilder("{\"fileKey\":");
        if (payload.FileKey is null)
        {
            builder.Append("null");
        }
        else
        {
            E2E.ExpectLength(payload.FileKey, E2E.KeySize, "file key");
            AppendJsonString(builder, Base64Url.Encode(payload.FileKey));
        }
        builder.Append(",\"name\":");
        AppendJsonString(builder, E2E.Nfc(payload.Name));
        builder.Append(",\"mimeType\":");
        if (payload.MimeType is null) builder.Append("null");
        else AppendJsonString(builder, payload.MimeType);
        builder.Append('}');
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    internal static SharePayload DecodePayload(byte[] json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw E2ECryptoException.Invalid("invalid share payload");
            // fileKey must be present as a string or null, and name must be a string. mimeType may
            // be missing, and missing or null both decode to null.
            if (!root.TryGetProperty("fileKey", out var keyElement)
                || keyElement.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)
                || !root.TryGetProperty("name", out var nameElement)
                || nameElement.ValueKind != JsonValueKind.String)
            {
                throw E2ECryptoException.Invalid("invalid share payload");
            }
            string? mimeType = null;
            if (root.TryGetProperty("mimeType", out var mimeElement))
            {
                mimeType = mimeElement.ValueKind switch
                {
                    JsonValueKind.String => mimeElement.GetString(),
                    JsonValueKind.Null => null,
                    _ => throw E2ECryptoException.Invalid("invalid share payload"),
                };
            }
            byte[]? fileKey = null;
            if (keyElement.ValueKind == JsonValueKind.String)
            {
                // The base64url text is decoded first, then checked against the key size, so a
                // well-formed but short key is still rejected.
                fileKey = Base64Url.Decode(keyElement.GetString()!);
                E2E.ExpectUnwrapped(fileKey, E2E.KeySize, "file key");
            }
            return new SharePayload(fileKey, nameElement.GetString()!, mimeType);
        }
        catch (JsonException cause)
        {
            throw new E2ECryptoException(
                E2ECryptoError.InvalidInput, "share payload is not JSON", cause);
        }
        catch (InvalidOperationException cause)
        {
            throw new E2ECryptoException(E2ECryptoError.InvalidInput, "invalid share payload", cause);
        }
        finally
        {
            // The input buffer is wiped on every path, including failures, so callers must not
            // reuse it. OpenPayload and OpenItem pass Seal's fresh output straight in.
            E2E.Zero(json);
        }
    }

    private static void AppendJsonString(StringBuilder builder, string value)
    {
        builder.Append('"');
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            switch (c)
            {
                case '"':
                    builder.Append("\\\"");
                    continue;
                case '\\':
                    builder.Append("\\\\");
                    continue;
                case '\b':
                    builder.Append("\\b");
                    continue;
                case '\f':
                    builder.Append("\\f");
                    continue;
                case '\n':
                    builder.Append("\\n");
                    continue;
                case '\r':
                    builder.Append("\\r");
                    continue;
                case '\t':
                    builder.Append("\\t");
                    continue;
                case '\v':
                    break;
            }
            var danglingSurrogate = char.IsHighSurrogate(c)
                ? i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1])
                : char.IsLowSurrogate(c) && (i == 0 || !char.IsHighSurrogate(value[i - 1]));
            // Escaping lone surrogates keeps them out of Encoding.UTF8.GetBytes, which would
            // otherwise replace them with U+FFFD and change the name.
            if (c < 0x20 || danglingSurrogate)
                builder.Append("\\u").Append(((int)c).ToString(
                    "x4", System.Globalization.CultureInfo.InvariantCulture));
            else
                builder.Append(c);
        }
        builder.Append('"');
    }
}
