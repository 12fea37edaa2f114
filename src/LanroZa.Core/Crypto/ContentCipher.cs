using System.Buffers;

namespace LanroZa.Core.Crypto;

/// <summary>
/// Encrypts and decrypts chunk spans. The format rules are testable without a server, a temp file or a
/// thread pool: pass it byte arrays and a <see cref="Stream"/> over memory, and the chunk arithmetic is
/// all that's running.
/// </summary>
/// <remarks>Chunks hold at most 1 MiB of plaintext, each followed by a 16-byte tag.</remarks>
public sealed class ContentCipher : IDisposable
{
    private const int TagSize = E2E.TagSize;
    /// <summary>
    /// Every chunk uses the same associated data; a chunk's position is bound only through its
    /// nonce.
    /// </summary>
    private static readonly byte[] Aad = E2E.Label("chunk");

    private readonly System.Security.Cryptography.AesGcm _aes;

    /// <summary>For a file of <paramref name="size"/> plaintext bytes.</summary>
    /// <exception cref="E2ECryptoException">Size is not representable in chunks.</exception>
    public ContentCipher(ReadOnlySpan<byte> fileKey, long size)
    {
        // The size is validated before a cipher is created, so a bad size allocates nothing.
        ContentLayout.CheckSize(size);
        _aes = Seal.CreateAes(fileKey);
        Size = size;
        ChunkCount = ContentLayout.ChunkCount(size);
    }

    public long Size { get; }
    public long ChunkCount { get; }
    public long EncryptedSize => ContentLayout.EncryptedSize(Size);

    /// <summary>Plaintext bytes chunk <paramref name="index"/> holds on its own.</summary>
    public int PlainLength(long index) => ContentLayout.Chunk(Size, index).PlainLength;

    /// <summary>One chunk, as a byte array. The chunk-at-a-time building block.</summary>
    public static byte[] SealChunk(ReadOnlySpan<byte> fileKey, long index, bool isLast, ReadOnlySpan<byte> plaintext)
    {
        if (plaintext.Length > ContentLayout.ChunkSize)
        {
            throw E2ECryptoException.Invalid("chunk larger than 1 MiB");
        }

        using var aes = Seal.CreateAes(fileKey);
        var output = new byte[plaintext.Length + TagSize];
        // isLast comes from the caller here, not from a Size, so the opening side must pass the
        // same flag or authentication fails.
        Encrypt(aes, index, isLast, plaintext, output);
        return output;
    }

    /// <summary>One chunk, as a byte array.</summary>
    /// <exception cref="E2ECryptoException">Shorter than a tag, or authentication failed.</exception>
    public static byte[] OpenChunk(ReadOnlySpan<byte> fileKey, long index, bool isLast, ReadOnlySpan<byte> ciphertext)
    {
        // Too-short input is reported as Authentication, like any other tampering.
        if (ciphertext.Length < TagSize)
        {
            throw new E2ECryptoException(E2ECryptoError.Authentication, "ciphertext shorter than tag");
        }

        using var aes = Seal.CreateAes(fileKey);
        var plaintext = new byte[ciphertext.Length - TagSize];
        Decrypt(aes, index, isLast, ciphertext, plaintext);
        return plaintext;
    }

    /// <summary>Encrypts chunk <paramref name="index"/> into its fixed slot in a destination buffer.</summary>
    public void EncryptChunk(long index, ReadOnlySpan<byte> plaintext, Span<byte> destination)
    {
        var chunk = ContentLayout.Chunk(Size, index);
        // Lengths must match exactly; only the last chunk may hold fewer than ChunkSize bytes.
        if (plaintext.Length != chunk.PlainLength)
        {
            throw E2ECryptoException.Invalid($"chunk {index} has wrong length");
        }

        if (destination.Length < chunk.CipherLength)
        {
            throw E2ECryptoException.Invalid("destination too small");
        }

        // Sliced to the chunk's own length, so extra destination space is left untouched.
        Encrypt(_aes, index, chunk.IsLast, plaintext, destination.Slice(0, chunk.CipherLength));
    }

    /// <summary>Encrypts a whole chunk into a new array.</summary>
    public byte[] EncryptChunk(long index, ReadOnlySpan<byte> plaintext)
    {
        var output = new byte[plaintext.Length + TagSize];
        EncryptChunk(index, plaintext, output);
        return output;
    }

    /// <summary>
    /// Decrypts chunk <paramref name="index"/> from its slot in ciphertext. A wrong tag rejects the
    /// whole chunk: callers must not see plaintext from a bad chunk.
    /// </summary>
    /// <exception cref="E2ECryptoException">Wrong chunk, tampered data, or wrong key.</exception>
    public void DecryptChunk(long index, ReadOnlySpan<byte> ciphertext, Span<byte> destination)
    {
        var chunk = ContentLayout.Chunk(Size, index);
        // A wrong length counts as Authentication because ciphertext comes from outside.
        if (ciphertext.Length != chunk.CipherLength)
        {
            throw new E2ECryptoException(E2ECryptoError.Authentication, $"chunk {index} has wrong length");
        }

        if (destination.Length < chunk.PlainLength)
        {
            throw E2ECryptoException.Invalid("destination too small");
        }

        Decrypt(_aes, index, chunk.IsLast, ciphertext, destination.Slice(0, chunk.PlainLength));
    }

    /// <summary>Decrypts a whole chunk into a new array.</summary>
    /// <exception cref="E2ECryptoException">Wrong chunk, tampered data, or wrong key.</exception>
    public byte[] DecryptChunk(long index, ReadOnlySpan<byte> ciphertext)
    {
        // Max(0, ...) keeps a too-short input from failing on a negative array size; the length
        // check then rejects it as Authentication.
        var output = new byte[Math.Max(0, ciphertext.Length - TagSize)];
        DecryptChunk(index, ciphertext, output);
        return output;
    }

    /// <summary>Encrypts a contiguous run of chunks into one ciphertext buffer.</summary>
    /// <returns>The run's ciphertext.</returns>
    public byte[] EncryptChunks(long firstChunk, ReadOnlySpan<byte> plaintext)
    {
        // With overhead 0 the plaintext must end exactly on a chunk end; 1.5 MiB from chunk 0 of a
        // file of at least 2 MiB throws.
        var lastChunk = LastChunkOf(firstChunk, plaintext.Length, overhead: 0);
        var span = ContentLayout.ChunkSpan(Size, firstChunk, lastChunk);
        var output = new byte[span.Length];
        long offset = 0;
        for (var index = firstChunk; index <= lastChunk; index++)
        {
            var chunk = ContentLayout.Chunk(Size, index);
            EncryptChunk(index, plaintext.Slice((int)offset, chunk.PlainLength), output.AsSpan((int)(chunk.CipherStart - span.CipherStart)));
            offset += chunk.PlainLength;
        }

        return output;
    }

    /// <summary>Decrypts a contiguous run of chunks that starts at a chunk boundary.</summary>
    /// <exception cref="E2ECryptoException">Not a chunk boundary, or authentication failed.</exception>
    public byte[] DecryptChunks(long firstChunk, ReadOnlySpan<byte> ciphertext)
    {
        var lastChunk = LastChunkOf(firstChunk, ciphertext.Length, TagSize);
        // The plaintext start is taken as firstChunk * ChunkSize; for firstChunk 2 that is 2 MiB.
        var output = new byte[ContentLayout.Chunk(Size, lastChunk).PlainEnd - firstChunk * ContentLayout.ChunkSize];
        DecryptChunks(firstChunk, ciphertext, output);
        return output;
    }

    /// <summary>Into a caller-owned buffer of at least the run's plaintext length.</summary>
    /// <returns>The number of plaintext bytes written.</returns>
    public int DecryptChunks(long firstChunk, ReadOnlySpan<byte> ciphertext, Span<byte> destination)
    {
        var lastChunk = LastChunkOf(firstChunk, ciphertext.Length, TagSize);
        var basePlain = firstChunk * ContentLayout.ChunkSize;
        return DecryptSpan(firstChunk, lastChunk, ciphertext, basePlain, ContentLayout.Chunk(Size, lastChunk).PlainEnd, destination);
    }

    /// <summary>
    /// Decrypts the plaintext range <c>[start,end)</c> from the ciphertext of the chunks that cover it.
    /// </summary>
    /// <param name="cipherBody">The ciphertext of the chunks covering <c>[start,end)</c>.</param>
    /// <returns>The plaintext bytes written.</returns>
    public int DecryptRange(long start, long end, ReadOnlySpan<byte> cipherBody, Span<byte> destination)
    {
        // The body must be exactly the whole chunks covering [start,end), not only the requested
        // bytes.
        var span = ContentLayout.CipherRange(Size, start, end);
        if (cipherBody.Length != span.Length)
        {
            throw new E2ECryptoException(E2ECryptoError.Authentication, "range body has wrong length");
        }

        // Decryption covers whole chunks, but start and end limit the bytes written to the range.
        return DecryptSpan(span.FirstChunk, span.LastChunk, cipherBody, start, end, destination);
    }

    /// <summary>Encrypts a whole file from <paramref name="source"/> to <paramref name="destination"/>.</summary>
    public Task EncryptAsync(Stream source, Stream destination, CancellationToken cancellationToken = default) =>
        EncryptAsync(source, destination, 0, ChunkCount - 1, cancellationToken);

    /// <summary>Encrypts chunks <c>[firstChunk, lastChunk]</c>, advancing <paramref name="source"/> past them.</summary>
    public Task EncryptAsync(
        Stream source, Stream destination, long firstChunk, long lastChunk,
        CancellationToken cancellationToken = default)
    {
        var span = ContentLayout.ChunkSpan(Size, firstChunk, lastChunk);
        return ProcessAsync(
            source, destination, span, encrypt: true,
            keepStart: span.PlainStart, keepEnd: ContentLayout.Chunk(Size, lastChunk).PlainEnd,
            toEnd: lastChunk == ChunkCount - 1, cancellationToken);
    }

    /// <summary>Decrypts a whole file from <paramref name="source"/> to <paramref name="destination"/>.</summary>
    public Task DecryptAsync(Stream source, Stream destination, CancellationToken cancellationToken = default) =>
        DecryptAsync(source, destination, 0, ChunkCount - 1, cancellationToken);

    /// <summary>Decrypts chunks <c>[firstChunk, lastChunk]</c>, advancing <paramref name="source"/> past them.</summary>
    public Task DecryptAsync(
        Stream source, Stream destination, long firstChunk, long lastChunk,
        CancellationToken cancellationToken = default)
    {
        var span = ContentLayout.ChunkSpan(Size, firstChunk, lastChunk);
        return ProcessAsync(
            source, destination, span, encrypt: false,
            keepStart: span.PlainStart, keepEnd: ContentLayout.Chunk(Size, lastChunk).PlainEnd,
            toEnd: lastChunk == ChunkCount - 1, cancellationToken);
    }

    /// <summary>
    /// Decrypts the plaintext range [start, end). <paramref name="cipherBody"/> must be the ciphertext of the
    /// chunks covering it. Only the requested bytes reach <paramref name="destination"/>; a chunk that fails
    /// authentication throws.
    /// </summary>
    public Task DecryptRangeAsync(
        Stream cipherBody, long start, long end, Stream destination,
        CancellationToken cancellationToken = default)
    {
        var span = ContentLayout.CipherRange(Size, start, end);
        // keepStart/keepEnd trim the first and last chunk to the requested range.
        return ProcessAsync(cipherBody, destination, span, encrypt: false, keepStart: start, keepEnd: end, toEnd: true, cancellationToken);
    }

    public void Dispose() => _aes.Dispose();

    private static void Encrypt(System.Security.Cryptography.AesGcm aes, long index, bool isLast, ReadOnlySpan<byte> plaintext, Span<byte> destination)
    {
        Span<byte> nonce = stackalloc byte[ContentLayout.NonceSize];
        // The nonce is built from the index and the last flag. A chunk moved to another index, or
        // a file cut short so an earlier chunk becomes last, fails authentication.
        ContentLayout.ChunkNonce(index, isLast, nonce);
        // Output layout is the ciphertext followed by the 16-byte tag.
        aes.Encrypt(nonce, plaintext, destination.Slice(0, plaintext.Length), destination.Slice(plaintext.Length, TagSize), Aad);
    }

    private static void Decrypt(System.Security.Cryptography.AesGcm aes, long index, bool isLast, ReadOnlySpan<byte> ciphertext, Span<byte> destination)
    {
        Span<byte> nonce = stackalloc byte[ContentLayout.NonceSize];
        ContentLayout.ChunkNonce(index, isLast, nonce);
        var plaintextLength = ciphertext.Length - TagSize;
        try
        {
            aes.Decrypt(nonce, ciphertext[..plaintextLength], ciphertext[plaintextLength..], destination[..plaintextLength], Aad);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            // Callers see one exception type for every failed tag.
            throw new E2ECryptoException(E2ECryptoError.Authentication, $"chunk {index} failed authentication", ex);
        }
    }

    /// <summary>
    /// Last chunk of a run starting at <paramref name="firstChunk"/> whose chunks, at their plaintext length
    /// plus <paramref name="overhead"/> bytes each, add up exactly to <paramref name="length"/>. Throws when
    /// the length doesn't land on a chunk boundary.
    /// </summary>
    private long LastChunkOf(long firstChunk, int length, int overhead)
    {
        // Rejects a firstChunk outside the file before the walk.
        ContentLayout.CheckIndex(firstChunk, ChunkCount);
        long accumulated = 0;
        for (long index = firstChunk; index < ChunkCount; index++)
        {
            // Example: Size 2.5 MiB, firstChunk 1, overhead 16. Chunk 1 adds 1 MiB+16 and chunk 2
            // adds 0.5 MiB+16, so a length of 1.5 MiB+32 returns 2.
            var total = accumulated + PlainLength(index) + overhead;
            if (total > length)
            {
                break;
            }

            accumulated = total;
            if (accumulated == length)
            {
                return index;
            }
        }

        // overhead > 0 means ciphertext input, so a bad length is Authentication; plaintext input
        // gets Invalid.
        throw overhead > 0
            ? new E2ECryptoException(E2ECryptoError.Authentication, "data does not end on a chunk boundary")
            : E2ECryptoException.Invalid("data does not end on a chunk boundary");
    }

    private int DecryptSpan(long first, long last, ReadOnlySpan<byte> ciphertext, long plainStart, long plainEnd, Span<byte> destination)
    {
        var keep = (int)(plainEnd - plainStart);
        if (destination.Length < keep)
        {
            throw E2ECryptoException.Invalid("destination too small");
        }

        // Offsets into the ciphertext are taken relative to first * EncryptedChunkSize.
        var cipherBase = first * ContentLayout.EncryptedChunkSize;
        byte[]? scratch = null;
        try
        {
            for (var index = first; index <= last; index++)
            {
                var chunk = ContentLayout.Chunk(Size, index);
                var slot = ciphertext.Slice((int)(chunk.CipherStart - cipherBase), chunk.CipherLength);
                var want = Math.Min(plainEnd, chunk.PlainEnd) - Math.Max(plainStart, chunk.PlainStart);
                var outSpan = destination.Slice((int)(Math.Max(plainStart, chunk.PlainStart) - plainStart), (int)want);

                // A full chunk decrypts straight into the destination. A partial first or last
                // chunk goes through scratch, because DecryptChunk needs room for the whole chunk
                // and only the requested slice may be copied out.
                if (outSpan.Length == chunk.PlainLength)
                {
                    DecryptChunk(index, slot, outSpan);
                }
                else
                {
                    // Rented once, at most, and reused for both ends of the range; ChunkSize
                    // covers any chunk's plaintext.
                    scratch ??= ArrayPool<byte>.Shared.Rent(ContentLayout.ChunkSize);
                    DecryptChunk(index, slot, scratch);
                    scratch.AsSpan((int)(Math.Max(plainStart, chunk.PlainStart) - chunk.PlainStart), outSpan.Length).CopyTo(outSpan);
                }
            }
        }
        finally
        {
            if (scratch != null)
            {
                // Cleared so decrypted plaintext doesn't stay in the shared pool.
                ArrayPool<byte>.Shared.Return(scratch, clearArray: true);
            }
        }

        return keep;
    }

    private async Task ProcessAsync(
        Stream source, Stream destination, CipherRange span, bool encrypt, long keepStart, long keepEnd, bool toEnd,
        CancellationToken cancellationToken)
    {
        // Bad input lengths count as Invalid when encrypting and as Authentication when
        // decrypting.
        var failure = encrypt ? E2ECryptoError.InvalidInput : E2ECryptoError.Authentication;
        // EncryptedChunkSize fits both the plaintext and the ciphertext of any chunk.
        var input = ArrayPool<byte>.Shared.Rent(ContentLayout.EncryptedChunkSize);
        var output = ArrayPool<byte>.Shared.Rent(ContentLayout.EncryptedChunkSize);
        try
        {
            for (var index = span.FirstChunk; index <= span.LastChunk; index++)
            {
                var chunk = ContentLayout.Chunk(Size, index);
                var inLength = encrypt ? chunk.PlainLength : chunk.CipherLength;

                // A single read can return short; ReadAtLeastAsync is what makes "read the whole chunk" true.
                if (await source.ReadAtLeastAsync(input.AsMemory(0, inLength), inLength, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) < inLength)
                {
                    throw new E2ECryptoException(failure, "stream shorter than expected");
                }

                if (encrypt)
                {
                    // Each chunk is sealed on its own, under a nonce from its index and whether it is the last.
                    EncryptChunk(index, input.AsSpan(0, inLength), output);
                    await destination.WriteAsync(output.AsMemory(0, chunk.CipherLength), cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Each chunk is authenticated before any of its bytes are written. Chunks
                    // before a failing one have already reached the destination.
                    DecryptChunk(index, input.AsSpan(0, inLength), output);
                    // For whole-chunk calls keepStart and keepEnd equal the span's bounds, so
                    // nothing is trimmed.
                    var start = Math.Max(keepStart, chunk.PlainStart);
                    var stop = Math.Min(keepEnd, chunk.PlainEnd);
                    await destination.WriteAsync(output.AsMemory((int)(start - chunk.PlainStart), (int)(stop - start)), cancellationToken).ConfigureAwait(false);
                }
            }

            // A stream longer than the span is as wrong as one shorter: ciphertext appended after the
            // last chunk would otherwise be ignored silently. A run that stops short of the file's last
            // chunk leaves the following chunks in the source.
            if (toEnd && await source.ReadAsync(input.AsMemory(0, 1), cancellationToken).ConfigureAwait(false) > 0)
            {
                throw new E2ECryptoException(failure, "stream longer than expected");
            }
        }
        finally
        {
            // Cleared because both buffers held plaintext.
            ArrayPool<byte>.Shared.Return(input, clearArray: true);
            ArrayPool<byte>.Shared.Return(output, clearArray: true);
        }
    }
}
