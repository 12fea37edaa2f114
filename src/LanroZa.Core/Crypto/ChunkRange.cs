namespace LanroZa.Core.Crypto;

/// <summary>One chunk's place on both sides of the boundary. See <see cref="ContentLayout"/>.</summary>
public readonly record struct ChunkRange(
    long Index,
    bool IsLast,
    long PlainStart,
    long PlainEnd,
    long CipherStart,
    long CipherEnd)
{
    /// <summary>Plaintext bytes this chunk holds.</summary>
    public int PlainLength => (int)(PlainEnd - PlainStart);

    /// <summary>Ciphertext bytes it occupies, tag included.</summary>
    public int CipherLength => (int)(CipherEnd - CipherStart);
}
