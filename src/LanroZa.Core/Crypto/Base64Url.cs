namespace LanroZa.Core.Crypto;

/// <summary>Unpadded base64url, as it appears on the wire.</summary>
public static class Base64Url
{
    /// <summary>
    /// Emits no '=' padding, matching what TryDecode accepts.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);

    /// <summary>Decodes an unpadded base64url string.</summary>
    /// <exception cref="E2ECryptoException">Not valid base64url.</exception>
    public static byte[] Decode(string text)
    {
        if (!TryDecode(text, out var bytes))
        {
            throw E2ECryptoException.Invalid("invalid base64url");
        }

        return bytes;
    }

    /// <summary>Decodes, returning false rather than throwing. Also false on an impossible length.</summary>
    public static bool TryDecode(string text, out byte[] bytes)
    {
        bytes = [];

        // A length of 1 mod 4 leaves 6 bits at the end, too few for another whole byte.
        if (text.Length % 4 == 1)
        {
            return false;
        }

        // Exact for lengths 0, 2 and 3 mod 4: 22 chars is 132 bits, and 22*3/4 = 16 bytes.
        var output = new byte[text.Length * 3 / 4];
        var acc = 0;
        var bits = 0;
        var length = 0;
        foreach (var c in text)
        {
            var value = ValueOf(c);
            // '=', '+', '/' and whitespace all fall outside the alphabet, so they fail here.
            if (value < 0)
            {
                return false;
            }

            // The 24-bit mask keeps acc from overflowing on long input; only the low bits still
            // unconsumed matter.
            acc = ((acc << 6) | value) & 0xFFFFFF;
            bits += 6;

            if (bits >= 8)
            {
                bits -= 8;
                output[length++] = (byte)(acc >> bits);
            }
        }

        // Leftover bits past the last whole byte must be zero, as Encode emits them. Accepting near-misses
        // would give the same bytes two different encodings.
        if ((acc & ((1 << bits) - 1)) != 0)
        {
            return false;
        }

        bytes = output;
        return true;
    }

    private static int ValueOf(char c) => c switch
    {
        >= 'A' and <= 'Z' => c - 'A',
        >= 'a' and <= 'z' => c - 'a' + 26,
        >= '0' and <= '9' => c - '0' + 52,
        '-' => 62,
        '_' => 63,
        _ => -1,
    };
}
