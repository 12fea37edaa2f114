/*
 * Turns a random 30-byte recovery key into a typed string and back, and uses that key to wrap and
 * unwrap the master key. Encode packs the 240 key bits and a 20-bit checksum into 260 bits,
 * exactly 52 five-bit symbols, printed in dash-separated groups of four; Decode runs the same
 * BitBuffer in reverse and rejects a wrong symbol count or checksum. Wrapping derives a
 * key-encryption key from the recovery key, seals under the MkRecovery label with the user id as
 * context, and zeroes the derived key afterwards.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanroZa.Core.Crypto;

/// <summary>Crockford Base32 recovery key with a SHA-256 checksum.</summary>
public static class RecoveryKey
{
    public const int Size = 30;
    public const int CharacterCount = 52;
    /// <summary>
    /// Thirty-two symbols, one per five-bit value; I, L, O and U are absent, which is why Decode
    /// folds I, L and O and has no match for U.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static byte[] Generate() => E2E.RandomBytes(Size);

    public static string Encode(ReadOnlySpan<byte> recoveryKey)
    {
        var key = E2E.Expect(recoveryKey, Size, "recovery key");
        var bits = new BitBuffer(Size * 8 + 20);
        foreach (var b in key) bits.Append(b, 8);
        bits.Append(Checksum(key), 20);
        E2E.Zero(key);

        // 52 symbols plus a dash before every group after the first: 13 groups, 12 dashes, 64
        // characters.
        var chars = new char[CharacterCount + CharacterCount / 4 - 1];
        var n = 0;
        for (var i = 0; i < CharacterCount; i++)
        {
            if (i > 0 && i % 4 == 0) chars[n++] = '-';
            chars[n++] = Alphabet[(int)bits.Read(i * 5, 5)];
        }
        bits.Clear();
        return new string(chars);
    }

    /// <summary>Decode user input. Whitespace and dashes are ignored and anything outside
    /// printable ASCII is rejected; the confusable characters I l O o fold onto 1 and 0 as
    /// the Crockford Base32 profile requires.</summary>
    public static byte[] Decode(string input)
    {
        var characters = new List<uint>(CharacterCount);
        foreach (var raw in input)
        {
            // Tab, newline and carriage return are the only control characters let through, and
            // only so they can be skipped below.
            if ((raw < ' ' || raw > '~') && raw is not ('\t' or '\n' or '\r'))
            {
                throw E2ECryptoException.Invalid("recovery key has invalid characters");
            }

            if (raw is '\t' or '\n' or '\r' or ' ')
            {
                continue;
            }

            if (raw == '-')
            {
                continue;
            }
            var value = char.ToUpperInvariant(raw) switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                var c => c,
            };
            var index = Alphabet.IndexOf(value, StringComparison.Ordinal);
            if (index < 0) throw E2ECryptoException.Invalid("recovery key has invalid characters");
            characters.Add((uint)index);
        }
        // The count is taken after separators are skipped, so spacing and grouping do not matter;
        // only the 52 symbols must all be present.
        if (characters.Count != CharacterCount) throw E2ECryptoException.Invalid("recovery key has the wrong length");

        var bits = new BitBuffer(CharacterCount * 5);
        foreach (var c in characters) bits.Append(c, 5);
        var key = new byte[Size];
        for (var i = 0; i < Size; i++) key[i] = (byte)bits.Read(i * 8, 8);
        // The key bytes fill bits 0 to 239, so the checksum is the last 20 of the 260 bits.
        var checksum = bits.Read(Size * 8, 20);
        bits.Clear();
        characters.Clear();
        if (checksum != Checksum(key))
        {
            // The decoded bytes are zeroed before throwing, since the caller never receives this
            // array.
            E2E.Zero(key);
            throw new E2ECryptoException(E2ECryptoError.Checksum, "recovery key checksum mismatch");
        }

        return key;
    }

    public static byte[] DeriveKek(ReadOnlySpan<byte> recoveryKey)
    {
        E2E.ExpectLength(recoveryKey, Size, "recovery key");
        return E2E.Hkdf(recoveryKey, "recovery-kek");
    }

    public static byte[] WrapMasterKey(ReadOnlySpan<byte> recoveryKey, string userId, ReadOnlySpan<byte> masterKey)
    {
        Span<byte> nonce = stackalloc byte[E2E.NonceSize];
        RandomNumberGenerator.Fill(nonce);
        return WrapMasterKey(recoveryKey, userId, masterKey, nonce);
    }

    internal static byte[] WrapMasterKey(ReadOnlySpan<byte> recoveryKey, string userId, ReadOnlySpan<byte> masterKey, ReadOnlySpan<byte> nonce)
    {
        E2E.ExpectLength(masterKey, E2E.KeySize, "master key");
        var objectId = E2E.ObjectId(userId);
        var kek = DeriveKek(recoveryKey);
        try
        {
            return Seal.EncryptWithNonce(kek, SealLabel.MkRecovery, masterKey, objectId, nonce);
        }
        finally
        {
            E2E.Zero(kek);
        }
    }

    public static byte[] UnwrapMasterKey(ReadOnlySpan<byte> recoveryKey, string userId, ReadOnlySpan<byte> recoveryWrap)
    {
        var objectId = E2E.ObjectId(userId);
        var kek = DeriveKek(recoveryKey);
        try
        {
            // A wrong recovery key, another user id or an altered wrap all surface as Seal's
            // single authentication error.
            var masterKey = Seal.Decrypt(kek, SealLabel.MkRecovery, recoveryWrap, objectId);
            return E2E.ExpectUnwrapped(masterKey, E2E.KeySize, "master key");
        }
        finally
        {
            E2E.Zero(kek);
        }
    }

    private static uint Checksum(byte[] key)
    {
        var digest = E2E.Sha256(E2E.Label("recovery-check"), key);
        // Keeps the top 20 bits of the labelled hash: a digest beginning AB CD EF gives 0xABCDE.
        return ((uint)digest[0] << 12) | ((uint)digest[1] << 4) | (uint)(digest[2] >> 4);
    }

    /// <summary>MSB-first bit packing helper.</summary>
    private sealed class BitBuffer(int capacity)
    {
        /// <summary>
        /// One bool per bit; Append fills from the front and never wraps, so the capacity must
        /// cover the sum of every appended width.
        /// </summary>
        private readonly bool[] _bits = new bool[capacity];
        private int _count;

        public void Append(uint value, int width)
        {
            for (var i = width - 1; i >= 0; i--)
            {
                _bits[_count++] = ((value >> i) & 1) == 1;
            }
        }

        public uint Read(int offset, int width)
        {
            uint value = 0;
            // Assembles most significant bit first, so a width above 32 would shift the earliest
            // bits out of the uint.
            for (var i = offset; i < offset + width; i++) value = (value << 1) | (_bits[i] ? 1u : 0u);
            return value;
        }

        public void Clear() => Array.Clear(_bits);
    }
}
