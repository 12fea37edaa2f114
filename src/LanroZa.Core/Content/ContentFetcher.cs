/*
 * Reads a byte span of a remote file's content and yields it as ordered, decrypted segments.
 * ReadAsync asks ContentPlanner for segment plans and starts several FetchSegmentAsync calls at
 * once, which fetch bytes with a ranged GET and decrypt them with a per-read file key when the
 * file is encrypted. FetchAsync gets its URL from PresignedUrlAsync. That method serves URLs from
 * a cache keyed by version id, or parks the caller until FlushBatchAsync resolves all waiting file
 * ids in batched API calls. The cache, the waiter lists and the scheduled flag share one lock.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using LanroZa.Core.Api;
using LanroZa.Core.Crypto;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;

namespace LanroZa.Core.Content;

/// <summary>
/// Reads decrypted bytes from a file's content. It covers object-store presigned URLs,
/// ciphertext chunk alignment and parallel segment reads.
///
/// Segment reads are bounded: several object range reads stay in flight, and
/// chunks are emitted in order.
/// </summary>
public sealed class ContentFetcher
{
    private readonly ApiClient _api;
    private readonly HttpClient _storage;
    private readonly KeyRing? _keyRing;
    private readonly ContentFetcherOptions _options;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards _urls, _waiters and _batchScheduled, which the read paths and the background flush
    /// both touch.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Cached presigned URLs keyed by version id, so a URL is only reused for the exact version it
    /// was issued for.
    /// </summary>
    private readonly Dictionary<string, DownloadUrl> _urls = new(StringComparer.Ordinal);
    /// <summary>
    /// Callers waiting for a URL, keyed by file id, since the batch API resolves file ids and
    /// returns whatever version is current.
    /// </summary>
    private readonly Dictionary<string, List<TaskCompletionSource<DownloadUrl>>> _waiters = new(
        StringComparer.Ordinal);
    /// <summary>
    /// True while a FlushBatchAsync is pending, so at most one flush is scheduled at a time and
    /// later callers join it.
    /// </summary>
    private bool _batchScheduled;

    public ContentFetcher(
        ApiClient api,
        HttpClient storage,
        KeyRing? keyRing = null,
        ContentFetcherOptions? options = null,
        TimeProvider? time = null)
    {
        _api = api;
        _storage = storage;
        _keyRing = keyRing;
        _options = options ?? new ContentFetcherOptions();
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Streams the requested span as ordered decrypted segments. Segments are
    /// planned by ContentPlanner.
    /// </summary>
    public async IAsyncEnumerable<ContentSegment> ReadAsync(
        RemoteFile file,
        long offset,
        long length,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The plan says which plaintext span each segment yields and which object byte range must
        // be fetched for it.
        IReadOnlyList<SegmentPlan> segments = ContentPlanner.Plan(
            file.Size,
            file.Enc != null,
            offset,
            length,
            _options.SegmentSize);
        if (segments.Count == 0)
        {
            yield break;
        }

        // The key is opened once per read and shared by all segments; the finally block wipes it.
        byte[]? fileKey = file.Enc is { } enc ? FileKey(enc) : null;
        using CancellationTokenSource abort = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        Queue<Task<ContentSegment>> pending = new();
        int nextIndex = 0;
        try
        {
            while (nextIndex < segments.Count || pending.Count > 0)
            {
                // Keeps a sliding window of in-flight segments. Math.Max makes a zero or negative
                // option behave as 1 so the loop still advances. With a limit of 4 and 10
                // segments, 4 start, and after each yield the window is topped back up to 4.
                while (nextIndex < segments.Count && pending.Count < Math.Max(1, _options.MaxConcurrentSegments))
                {
                    SegmentPlan segment = segments[nextIndex++];
                    pending.Enqueue(FetchSegmentAsync(file, segment, fileKey, abort.Token));
                }
                // Dequeuing in FIFO order yields segments in file order even when a later fetch
                // finishes first; a failed segment throws here and ends the read.
                yield return await pending.Dequeue().ConfigureAwait(false);
            }
        }
        finally
        {
            // Cancelling the linked source stops any segments still running when the loop ends
            // early or fails.
            abort.Cancel();
            // Await segments already issued, so that a consumer stopping midway
            // does not leave range requests running.
            foreach (Task<ContentSegment> segment in pending)
            {
                // Exceptions here are ignored, because the read has already finished or failed.
                try { await segment.ConfigureAwait(false); } catch { }
            }
            // Wipe the file key on every termination path (completion, consumer
            // break, cancellation, or error).
            if (fileKey != null)
            {
                CryptographicOperations.ZeroMemory(fileKey);
            }
        }
    }

    /// <summary>
    /// Buffered convenience over ReadAsync. The requested span is clamped
    /// to the file end; out-of-range returns empty.
    /// Encrypted reads decrypt chunk-aligned segments and copy only the
    /// requested part.
    /// </summary>
    public async Task<byte[]> ReadExactAsync(
        RemoteFile file,
        long offset,
        int length,
        CancellationToken cancellationToken = default)
    {
        // A negative offset, a non-positive length or an offset at or past the end returns an
        // empty array rather than throwing.
        if (offset < 0 || length <= 0 || offset >= file.Size)
        {
            return [];
        }
        // Clamps to the file end. With Size 1000, offset 900 and length 200, end is 1000 and the
        // buffer holds 100 bytes.
        long end = Math.Min(offset + length, file.Size);
        byte[] result = new byte[end - offset];
        await foreach (ContentSegment segment in ReadAsync(
                           file, offset, end - offset, cancellationToken).ConfigureAwait(false))
        {
            // Segments can cover more than was asked, for example when chunk-aligned, so only the
            // overlap is copied. If 900..1000 was requested and a segment covers 896..1024, bytes
            // 4..103 of its data go to result index 0.
            long from = Math.Max(offset, segment.Offset);
            long to = Math.Min(end, segment.End);
            if (from >= to)
            {
                continue;
            }
            ReadOnlySpan<byte> slice = segment.Data.Span.Slice(
                (int)(from - segment.Offset), (int)(to - from));
            slice.CopyTo(result.AsSpan((int)(from - offset)));
        }
        return result;
    }

    /// <summary>
    /// Turns key-ring problems into ContentException: a missing key ring or locked keys give
    /// Locked, and a crypto failure opening the key gives Integrity.
    /// </summary>
    private byte[] FileKey(FileEncryption enc)
    {
        if (_keyRing is null)
        {
            throw new ContentException(
                ContentErrorKind.Locked, "This PC doesn't have the keys for encrypted files.");
        }
        try
        {
            return _keyRing.FileKey(enc);
        }
        catch (KeysLockedException exception)
        {
            throw new ContentException(ContentErrorKind.Locked, exception.Message, exception);
        }
        catch (E2ECryptoException exception)
        {
            throw new ContentException(ContentErrorKind.Integrity,
                "The file key could not be opened.", exception);
        }
    }

    private async Task<ContentSegment> FetchSegmentAsync(
        RemoteFile file,
        SegmentPlan plan,
        byte[]? fileKey,
        CancellationToken cancellationToken)
    {
        // For unencrypted files the fetched bytes are the plaintext and are returned at the plan's
        // plaintext start.
        byte[] fetched = await FetchAsync(file, plan.FetchStart, plan.FetchLength, cancellationToken)
            .ConfigureAwait(false);
        if (fileKey is null)
        {
            return new ContentSegment(plan.PlainStart, fetched);
        }
        try
        {
            using ContentCipher cipher = new(fileKey, file.Size);
            // The cipher gets the index of the first chunk that the fetched bytes begin with; a
            // failed authentication becomes an Integrity error naming the file.
            return new ContentSegment(plan.PlainStart,
                cipher.DecryptChunks(plan.FirstChunk, fetched));
        }
        catch (E2ECryptoException exception)
        {
            throw new ContentException(ContentErrorKind.Integrity, 
                $"Encrypted content of {file.Id} failed authentication.", exception);
        }
    }

    /// Ranged GET against the version's presigned URL, re-presigning once when the
    /// URL has been rejected; after that, failures go to the caller.
    /// Range is inclusive on both ends. A status 200 response to a Range request
    /// is self-consistent: we slice the bytes the caller asked for.
    private async Task<byte[]> FetchAsync(
        RemoteFile file, long start, long length, CancellationToken cancellationToken)
    {
        // The loop runs at most twice: the rejected-URL case only matches on attempt 1, so a
        // second rejection falls through to the Http error.
        for (int attempt = 1; ; attempt++)
        {
            string url = await PresignedUrlAsync(file, cancellationToken).ConfigureAwait(false);
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            // With start 0 and length 100 the header is bytes=0-99.
            request.Headers.Range = new RangeHeaderValue(start, start + length - 1);
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            // Each attempt has its own timeout, linked to the caller's token.
            timeout.CancelAfter(_options.RequestTimeout);
            HttpStatusCode statusCode;
            byte[] received;
            try
            {
                using HttpResponseMessage response = await _storage
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false);
                statusCode = response.StatusCode;
                // Error bodies are not read; only the status decides what happens.
                received = response.IsSuccessStatusCode
                    ? await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false)
                    : [];
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"Storage request for {file.Id} timed out", exception);
            }
            switch (statusCode)
            {
                case HttpStatusCode.PartialContent:
                    // A 206 must carry exactly the requested length; anything shorter or longer is
                    // a ShortRead.
                    if (received.Length != length)
                    {
                        throw new ContentException(ContentErrorKind.ShortRead,
                            $"Expected {length} bytes, received {received.Length}");
                    }
                    return received;
                case HttpStatusCode.OK:
                    // A 200 carries the whole object, so its length is checked against ObjectSize
                    // and the range is cut out. For start 4096 and length 1024 that is body bytes
                    // 4096..5119.
                    if (received.Length != file.ObjectSize)
                    {
                        throw new ContentException(ContentErrorKind.ShortRead,
                            $"Expected {file.ObjectSize} bytes, received {received.Length}");
                    }
                    return received.AsSpan((int)start, (int)length).ToArray();
                case HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                    or HttpStatusCode.Forbidden when attempt == 1:
                    // The URL was rejected even though its local timestamp had not
                    // expired. A single fresh presign distinguishes that from a
                    // permanent storage/object failure without looping.
                    lock (_lock)
                    {
                        // Dropping the cached URL makes the next PresignedUrlAsync call go through
                        // a fresh batch request.
                        _urls.Remove(file.VersionId);
                    }
                    continue;
                case HttpStatusCode.NotFound:
                    throw new ContentException(
                        ContentErrorKind.NotFound, $"The content of {file.Id} is gone.")
                    { Status = (int)statusCode };
                default:
                    throw new ContentException(ContentErrorKind.Http,
                        $"Storage responded with HTTP {(int)statusCode}")
                    { Status = (int)statusCode };
            }
        }
    }

    /// <summary>
    /// Treats a URL as stale 60 seconds before it expires. One expiring in 90 seconds is fresh; one
    /// expiring in 45 seconds is not.
    /// </summary>
    private bool IsFresh(DownloadUrl url) =>
        url.ExpiresAt - TimeSpan.FromSeconds(60) > _time.GetUtcNow();

    /// <summary>
    /// Returns a cached fresh URL at once. Otherwise the caller is registered as a waiter under the
    /// file id and a flush is scheduled if none is pending.
    /// </summary>
    internal async Task<string> PresignedUrlAsync(RemoteFile file, CancellationToken cancellationToken)
    {
        TaskCompletionSource<DownloadUrl> waiter;
        lock (_lock)
        {
            if (_urls.TryGetValue(file.VersionId, out DownloadUrl? cached) && IsFresh(cached))
            {
                return cached.Url;
            }
            // Asynchronous continuations stop TrySetResult in the flush from running callers' code
            // inline.
            waiter = new TaskCompletionSource<DownloadUrl>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!_waiters.TryGetValue(file.Id, out List<TaskCompletionSource<DownloadUrl>>? sources))
            {
                _waiters[file.Id] = sources = [];
            }
            sources.Add(waiter);
            if (!_batchScheduled)
            {
                _batchScheduled = true;
                _ = FlushBatchAsync();
            }
        }
        // Cancellation only ends this caller's wait; the batch itself keeps going.
        DownloadUrl result = await waiter.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The batch resolves by file id, so the URL can belong to a newer version. In that case
        // the read fails with VersionChanged and reports the current version.
        if (result.VersionId != file.VersionId)
        {
            throw new ContentException(ContentErrorKind.VersionChanged,
                $"{file.Id} now has version {result.VersionId}")
            { CurrentVersionId = result.VersionId };
        }
        return result.Url;
    }

    /// One BatchWindow later, resolve every pending waiter with batched download-URL
    /// requests, also refreshing cached URLs that expire soon.
    private async Task FlushBatchAsync()
    {
        // The delay lets concurrent callers join the same batch instead of each making its own API
        // call.
        await Task.Delay(_options.BatchWindow, _time).ConfigureAwait(false);

        Dictionary<string, List<TaskCompletionSource<DownloadUrl>>> waiters;
        List<string> ids;
        lock (_lock)
        {
            // The flag is cleared in the same lock that takes the snapshot, so a caller arriving
            // after this point schedules a new flush.
            _batchScheduled = false;
            waiters = new Dictionary<string, List<TaskCompletionSource<DownloadUrl>>>(
                _waiters, StringComparer.Ordinal);
            _waiters.Clear();
            // Cached URLs expiring within 5 minutes have their file ids added for refresh, unless
            // a waiter already asked for that id.
            DateTimeOffset soon = _time.GetUtcNow().AddMinutes(5);
            ids = waiters.Keys.ToList();
            ids.AddRange(_urls.Values.Where(u => u.ExpiresAt < soon)
                .Select(u => u.Id).Distinct().Where(id => !waiters.ContainsKey(id)));
        }
        // With no waiters nothing is fetched, so expiring URLs are only refreshed alongside a real
        // request.
        if (waiters.Count == 0)
        {
            return;
        }

        Dictionary<string, DownloadUrl> resolved = new(StringComparer.Ordinal);
        Exception? failure = null;
        // Ids are sent 100 per call, so 250 ids make three calls of 100, 100 and 50.
        foreach (string[] chunk in ids.Chunk(100))
        {
            try
            {
                foreach (DownloadUrl url in await _api.DownloadUrlsAsync(chunk).ConfigureAwait(false))
                {
                    // Results are matched to waiters by file id, while the cache keeps them by
                    // version id.
                    resolved[url.Id] = url;
                    lock (_lock)
                    {
                        _urls[url.VersionId] = url;
                    }
                }
                lock (_lock)
                {
                    // Stale entries are pruned after each successful call.
                    foreach (string id in _urls.Where(pair => !IsFresh(pair.Value)).Select(pair => pair.Key).ToList())
                    {
                        _urls.Remove(id);
                    }
                }
            }
            catch (Exception exception)
            {
                // A failed call does not stop the remaining calls. Only the last failure is kept
                // and passed to unresolved waiters.
                failure = exception;
            }
        }
        foreach ((string id, List<TaskCompletionSource<DownloadUrl>> sources) in waiters)
        {
            foreach (TaskCompletionSource<DownloadUrl> source in sources)
            {
                // Waiters whose id came back get the URL. The others get the recorded failure, or
                // a NotFound with status 404 when every call succeeded but this id was missing.
                if (resolved.TryGetValue(id, out DownloadUrl? url))
                {
                    source.TrySetResult(url);
                }
                else
                {
                    source.TrySetException(failure
                        ?? new ContentException(ContentErrorKind.NotFound, $"No download URL for {id}")
                        { Status = 404 });
                }
            }
        }
    }
}
