using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace LanroZa.Core.Crypto;

/// <summary>
/// P-256 ECDH with uncompressed SEC1 points and fixed 32-byte coordinate and scalar fields.
/// </summary>
/// <remarks>Incoming points are checked to lie on the curve: without that check a point off
/// the real curve could steer the derived key into a small subgroup of an invalid curve.</remarks>
public static class P256
{
    /// <summary>
    /// The 0x04 prefix byte is followed by two 32-byte coordinates, so 1 + 32 + 32 = 65.
    /// </summary>
    public const int PublicKeySize = 65;
    public const int PrivateScalarSize = 32;
    private const int CoordinateSize = 32;

    /// <summary>P-256 field prime p = 2^256 - 2^224 + 2^192 + 2^96 - 1 (SEC 2).</summary>
    private static readonly BigInteger Prime = Parse("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");

    /// <summary>Curve coefficient b in y² = x³ - 3x + b.</summary>
    private static readonly BigInteger B = Parse("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");

    public static ECDiffieHellman GenerateKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public static byte[] ExportPublicKey(ECDiffieHellman key)
    {
        var point = key.ExportParameters(includePrivateParameters: false).Q;
        var uncompressed = new byte[PublicKeySize];
        // This is the SEC1 uncompressed prefix. ParsePoint rejects any other first byte, so
        // exported keys round-trip through ImportPublicKey.
        uncompressed[0] = 0x04;
        // Coordinates can come back shorter than 32 bytes when they have leading zeros. Padding
        // keeps X and Y at the fixed offsets 1 and 33.
        LeftPad(point.X!, uncompressed.AsSpan(1, CoordinateSize));
        LeftPad(point.Y!, uncompressed.AsSpan(1 + CoordinateSize, CoordinateSize));
        return uncompressed;
    }

    /// <summary>The 32-byte big-endian private scalar.</summary>
    public static byte[] ExportPrivateScalar(ECDiffieHellman key)
    {
        var parameters = key.ExportParameters(includePrivateParameters: true);
        try
        {
            if (parameters.D is null) throw E2ECryptoException.Invalid("not a private key");
            var scalar = new byte[PrivateScalarSize];
            LeftPad(parameters.D, scalar);
            return scalar;
        }
        finally
        {
            // This runs on success and also when the null check throws, so the exported scalar is
            // wiped either way.
            E2E.Zero(parameters.D);
        }
    }

    public static ECDiffieHellman ImportPublicKey(ReadOnlySpan<byte> publicKey)
    {
        var point = ParsePoint(publicKey);
        try
        {
            return ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = point });
        }
        catch (CryptographicException error)
        {
            // Callers get the module's own error type rather than a platform exception.
            throw new E2ECryptoException(E2ECryptoError.InvalidInput, "public key is not on P-256", error);
        }
    }

    public static ECDiffieHellman ImportPrivateKey(ReadOnlySpan<byte> privateScalar, ReadOnlySpan<byte> publicKey)
    {
        var point = ParsePoint(publicKey);
        var scalar = E2E.Expect(privateScalar, PrivateScalarSize, "private scalar");
        try
        {
            return ECDiffieHellman.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = point,
                D = scalar,
            });
        }
        catch (CryptographicException error)
        {
            throw new E2ECryptoException(E2ECryptoError.InvalidInput, "invalid P-256 private key", error);
        }
        finally
        {
            // The scalar is wiped whether or not the platform accepts the key.
            E2E.Zero(scalar);
        }
    }

    /// <summary>
    /// ECDH key agreement whose shared secret is run through HKDF-SHA256: extracted with
    /// <paramref name="salt"/> (32 zero bytes when empty) and expanded with the labelled
    /// <paramref name="info"/> into a 32-byte key.
    /// </summary>
    internal static byte[] AgreeKey(ECDiffieHellman privateKey, ReadOnlySpan<byte> peerPublicKey, string info, ReadOnlySpan<byte> salt)
    {
        using var peer = ImportPublicKey(peerPublicKey);
        var realSalt = salt.IsEmpty ? new byte[CoordinateSize] : salt.ToArray();
        // With the salt as the HMAC key, this is the HKDF extract step, HMAC-SHA256(salt, shared
        // secret). The expand below completes HKDF.
        byte[] ikm = privateKey.DeriveKeyFromHmac(peer.PublicKey, HashAlgorithmName.SHA256, realSalt);
        try
        {
            var key = new byte[E2E.KeySize];
            HKDF.Expand(HashAlgorithmName.SHA256, ikm, key, E2E.Label(info));
            return key;
        }
        finally
        {
            // The extracted secret is wiped once the derived key exists, and also when expansion
            // throws.
            E2E.Zero(ikm);
        }
    }

    private static ECPoint ParsePoint(ReadOnlySpan<byte> publicKey)
    {
        E2E.ExpectLength(publicKey, PublicKeySize, "public key");
        if (publicKey[0] != 0x04) throw E2ECryptoException.Invalid("public key must be uncompressed");
        var x = publicKey.Slice(1, CoordinateSize);
        var y = publicKey.Slice(1 + CoordinateSize, CoordinateSize);

        var xValue = new BigInteger(x, isUnsigned: true, isBigEndian: true);
        var yValue = new BigInteger(y, isUnsigned: true, isBigEndian: true);
        // Both coordinates must be reduced field elements below p, and the point must satisfy the
        // curve equation modulo p. This runs before the platform ever sees the point.
        if (xValue >= Prime || yValue >= Prime
            || BigInteger.ModPow(yValue, 2, Prime) != Mod(BigInteger.ModPow(xValue, 3, Prime) - 3 * xValue + B))
        {
            throw E2ECryptoException.Invalid("public key is not on P-256");
        }

        return new ECPoint { X = x.ToArray(), Y = y.ToArray() };
    }

    private static BigInteger Mod(BigInteger value)
    {
        var reduced = value % Prime;
        // C# % keeps the dividend's sign, so x³ - 3x + b can leave a negative remainder. Adding p
        // brings it into [0, p); for example, -7 becomes p - 7.
        return reduced.Sign < 0 ? reduced + Prime : reduced;
    }

    private static BigInteger Parse(string hex) => new(Convert.FromHexString(hex), isUnsigned: true, isBigEndian: true);

    /// <summary>Left-pads a big-endian integer that may have had its leading zero stripped.</summary>
    private static void LeftPad(byte[] value, Span<byte> destination)
    {
        // A value wider than the field is a malformed export, not one that needs padding.
        if (value.Length > destination.Length) throw E2ECryptoException.Invalid("P-256 coordinate too long");
        destination.Clear();
        // For example, a 31-byte value lands at offsets 1..31, which leaves one leading zero byte.
        value.CopyTo(destination[(destination.Length - value.Length)..]);
    }
}
