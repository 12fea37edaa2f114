/*
 * Maps plaintext sizes and offsets onto a ciphertext where each 1 MiB plaintext chunk is followed
 * by its 16-byte tag, so chunk i starts at i * CipherChunkSize. The range helpers validate their
 * input, throw InvalidInput on faults, and return CipherRange values. ChunkNonce encodes a chunk's
 * index and last-chunk flag as its nonce.
 */
namespace LanroZa.Core.Crypto;

public static class ContentLayout
{
    public const int ChunkSize = 1048576;
    public const int CipherChunkSize = ChunkSize + E2E.TagSize;
    public const int EncryptedChunkSize = CipherChunkSize;
    public const int NonceSize = E2E.NonceSize;

    public static long ChunkCount(long size)
    {
        CheckSize(size);
        // An empty file still counts as one chunk and gets one tag; for example, size 0 gives 1
        // and size 1048577 gives 2.
        return Math.Max(1, (size + ChunkSize - 1) / ChunkSize);
    }

    /// <summary>
    /// For example, size 0 gives 0 + 16 * 1 = 16, a lone tag.
    /// </summary>
    public static long EncryptedSize(long size) => size + E2E.TagSize * ChunkCount(size);

    public static ChunkRange Chunk(long size, long index)
    {
        var count = ChunkCount(size);
        CheckIndex(index, count);
        var start = index * ChunkSize;
        var end = Math.Min(start + ChunkSize, size);
        var cipherStart = index * CipherChunkSize;
        // A short last chunk ends at its real length plus the tag, not at a full CipherChunkSize.
        return new ChunkRange(index, index == count - 1, start, end, cipherStart, cipherStart + (end - start) + E2E.TagSize);
    }

    public static CipherRange CipherRange(long size, long start, long end)
    {
        CheckSize(size);
        if (start < 0 || start >= end || end > size)
        {
            throw E2ECryptoException.Invalid("invalid plaintext range");
        }

        // End is exclusive, so plaintext 1048000 to 1048700 gives chunks 0 and 1.
        var first = start / ChunkSize;
        var last = (end - 1) / ChunkSize;
        // The end is clamped to the encrypted size so that a short final chunk is not overshot.
        return new CipherRange(first, last, first * CipherChunkSize, Math.Min((last + 1) * CipherChunkSize, EncryptedSize(size)));
    }

    public static CipherRange ChunkSpan(long size, long firstChunk, long lastChunk)
    {
        var count = ChunkCount(size);
        CheckIndex(firstChunk, count);
        CheckIndex(lastChunk, count);
        if (lastChunk < firstChunk)
        {
            throw E2ECryptoException.Invalid("lastChunk before firstChunk");
        }

        return new CipherRange(firstChunk, lastChunk, firstChunk * CipherChunkSize, Chunk(size, lastChunk).CipherEnd);
    }

    public static CipherRange CacheChunkRange(long size, long index, long cacheChunkSize)
    {
        if (cacheChunkSize <= 0 || cacheChunkSize % ChunkSize != 0 || index < 0)
        {
            throw E2ECryptoException.Invalid("invalid cache chunk");
        }

        var start = index * cacheChunkSize;
        // Each cache block must hold whole chunks. The last block is clamped to size, and an index
        // past the end fails inside CipherRange because start is not below end.
        return CipherRange(size, start, Math.Min(start + cacheChunkSize, size));
    }

    public static long CipherPartSize(long partSize)
    {
        if (partSize <= 0 || partSize % ChunkSize != 0)
        {
            throw E2ECryptoException.Invalid("partSize must be a whole MiB");
        }

        // For example, a 5 MiB part becomes 5 * 1048592 = 5242960 cipher bytes.
        return partSize / ChunkSize * CipherChunkSize;
    }

    public static void ChunkNonce(long index, bool isLast, Span<byte> destination)
    {
        if (index < 0)
        {
            throw E2ECryptoException.Invalid("invalid chunk index");
        }

        E2E.ExpectLength(destination, E2E.NonceSize, "nonce");
        // The 12 bytes are a 4-byte big-endian last flag (1 or 0), then an 8-byte big-endian
        // index.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(destination, isLast ? 1u : 0u);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(destination[4..], (ulong)index);
    }

    internal static void CheckSize(long size)
    {
        if (size < 0)
        {
            throw E2ECryptoException.Invalid("invalid size");
        }
    }

    internal static void CheckIndex(long index, long count)
    {
        if (index < 0 || index >= count)
        {
            throw E2ECryptoException.Invalid("chunk index out of range");
        }
    }
}
