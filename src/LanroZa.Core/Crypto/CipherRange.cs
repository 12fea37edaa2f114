/*
 * Describes a run of whole cipher chunks: its byte length, the plaintext offset it starts at, and
 * an inclusive HTTP Range header.
 */
namespace LanroZa.Core.Crypto;

public readonly record struct CipherRange(long FirstChunk, long LastChunk, long CipherStart, long CipherEnd)
{
    public long Length => CipherEnd - CipherStart;
    public long PlainStart => FirstChunk * ContentLayout.ChunkSize;
    public string HttpRange => $"bytes={CipherStart}-{CipherEnd - 1}";
}
