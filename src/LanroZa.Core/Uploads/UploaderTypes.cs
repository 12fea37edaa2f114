namespace LanroZa.Core.Uploads;

using System.IO;
using LanroZa.Core.Api;
using LanroZa.Core.Crypto;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;


/// What to do with a failed attempt.
public enum UploadFailureKind
{
    Transient,   // network hiccup, 5xx, URL expiry: backoff and retry
    Restart,     // stale snapshot, session problem: cancel session, fresh upload
    Permanent,   // forbidden, bad request, lost file
}

/// Name and size of the snapshot (frozen copy) of a local file, taken when its upload session is created.
public sealed record LocalSnapshot(string Name, long Size);

/// One file's situation in the queue.
public sealed record UploadProgress(long UploadId, string LocalKey, string Name, long BytesSent, long TotalBytes, UploadProgressState State, string? Error = null);

/// A failure whose kind is decided by context, not by status code alone.
public sealed class UploadException(UploadErrorKind kind, string message, int? status = null) : Exception(message)
{
    public UploadErrorKind Kind { get; } = kind;
    public int? Status { get; } = status;

    internal static UploadException Storage(int status) => new(UploadErrorKind.Storage, $"Storage responded with HTTP {status}", status);

    /// The session can no longer be used.
    internal static UploadException Unusable(string reason) => new(UploadErrorKind.SessionUnusable, $"Upload session unusable: {reason}");

    internal static UploadException Removed() => new(UploadErrorKind.UploadRemoved, "The upload was removed");
}

/// Classifies the failures the uploader meets.
internal static class UploadFailures
{
    /// Whether a failure is retried, restarts the upload session, or ends the upload.
    public static UploadFailureKind Classify(Exception error, UploadPhase phase) => error switch
    {
        ApiException { Code: DriveErrorCode.SessionUnusable } => UploadFailureKind.Restart,
        ApiException { Code: DriveErrorCode.UploadRemoved } => UploadFailureKind.Restart,
        ApiException { Code: DriveErrorCode.NameConflict } => UploadFailureKind.Restart,
        ApiException { Status: 404 } => phase is UploadPhase.Session ? UploadFailureKind.Restart : UploadFailureKind.Permanent,
        ApiException { Status: >= 500 or 401 or 408 or 429 } => UploadFailureKind.Transient,
        ApiException => UploadFailureKind.Permanent,
        // Part request failures mid-upload: "the part URL is probably stale (expired);
        // ask for a fresh one rather than failing the file".
        UploadException { Kind: UploadErrorKind.Storage, Status: 404 } => UploadFailureKind.Restart,
        UploadException { Kind: UploadErrorKind.Storage or UploadErrorKind.MissingETag } => UploadFailureKind.Transient,
        UploadException { Kind: UploadErrorKind.SnapshotMissing
            or UploadErrorKind.SnapshotChanged or UploadErrorKind.SessionUnusable } => UploadFailureKind.Restart,
        UploadException => UploadFailureKind.Permanent,
        E2ECryptoException => UploadFailureKind.Restart,
        KeysLockedException => UploadFailureKind.Transient,
        _ => UploadFailureKind.Transient,
    };

    /// What the retry loop handles in place; the rest goes back to the run-level gate.
    public static bool IsRetryableInRun(Exception error) => error switch
    {
        OperationCanceledException => false,
        // Connection trouble, timeouts and busy files back off in place.
        HttpRequestException or TimeoutException or IOException => true,
        UploadException { Kind: UploadErrorKind.Storage, Status: 404 } => false,
        UploadException { Kind: UploadErrorKind.Storage or UploadErrorKind.MissingETag } => true,
        ApiException { Status: >= 500 } => true,
        ApiException { Status: 408 or 429 } => true,
        _ => false,
    };

    /// <summary>
    /// The wait is 5 s, doubled per attempt and capped at one hour. 0 attempts wait 5 s, 3 wait 40
    /// s, and from 10 on (5,120 s) the cap applies. The exponent stops at 20 so large attempt
    /// counts stay finite.
    /// </summary>
    public static TimeSpan Backoff(int attempts) => TimeSpan.FromSeconds(Math.Min(Math.Pow(2, Math.Min(attempts, 20)) * 5, 3600));
}

/// The uploader's rate budget: a single clock of "when may the next byte leave", shared
/// across the whole run, so several files in flight do not multiply the configured limit.
internal sealed class UploadRateLimiter
{
    private readonly Lock _lock = new();
    private long? _nextFree;

    /// Claims the time for these bytes and returns how long to wait before sending them.
    public TimeSpan Delay(long bytes, long bytesPerSecond, TimeProvider time)
    {
        using (_lock.EnterScope())
        {
            // A zero or negative limit means unlimited. Clearing the clock keeps an earlier
            // limit's backlog from delaying bytes once a limit is set again.
            if (bytesPerSecond <= 0) { _nextFree = null; return TimeSpan.Zero; }
            var now = time.GetTimestamp();
            // Idle time is not banked. When the clock lags behind now, sending starts from now, so
            // a pause does not allow a later burst.
            var start = Math.Max(now, _nextFree ?? now);
            // Each claim pushes the shared clock forward by bytes / rate. At 512 KiB/s a 1 MiB
            // chunk adds 2 s, so the next caller waits up to 2 s even when it is sending another
            // file.
            _nextFree = start + (long)(Math.Max(bytes, 0) / (double)bytesPerSecond * time.TimestampFrequency);
            return TimeSpan.FromSeconds((start - now) / (double)time.TimestampFrequency);
        }
    }
}

/// The part URLs of one session, from the creation response and from refreshes.
/// Refreshes ask for at most 100 parts: the missing one and the next unuploaded parts.
internal sealed class PartUrlProvider
{
    private const int BatchSize = 100;
    // A URL is never used past an hour, nor past the validity instant the server reports.
    private static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan SafetyMargin = TimeSpan.FromMinutes(1);

    private readonly ApiClient _api;
    private readonly string _uploadId;
    private readonly int[] _pendingPartNumbers;
    private readonly bool _canRefresh;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private readonly Dictionary<int, (string Url, DateTimeOffset ExpiresAt)> _urls = [];
    private Task? _fetching; // one refresh at a time; parts queue behind it

    public PartUrlProvider(ApiClient api, string uploadId, IEnumerable<int> pendingPartNumbers, IEnumerable<UploadPartUrl> initial, DateTimeOffset? expiresAt, bool canRefresh, TimeProvider time)
    {
        _api = api;
        _uploadId = uploadId;
        // Sorted so refresh batches prefer the lowest pending part numbers.
        _pendingPartNumbers = pendingPartNumbers.Order().ToArray();
        _canRefresh = canRefresh;
        _time = time;
        var validUntil = ValidUntil(expiresAt, time.GetUtcNow());
        // All initial URLs share one validity, counted from construction.
        foreach (var part in initial) _urls[part.PartNumber] = (part.Url, validUntil);
    }

    /// A valid URL for the part, refreshing the batch when it has expired.
    public async Task<string> UrlAsync(int partNumber, CancellationToken cancellationToken)
    {
        while (true)
        {
            Task refresh;
            lock (_lock)
            {
                if (ValidUrl(partNumber) is { } url) return url;
                if (_fetching is null)
                {
                    if (!_canRefresh) throw UploadException.Unusable($"no URL for part {partNumber}");
                    // The batch is the requested part plus up to 99 other pending parts without a
                    // valid URL, sorted, which keeps it within the 100-part limit.
                    var batch = _pendingPartNumbers.Where(n => n != partNumber && ValidUrl(n) is null).Take(BatchSize - 1).Append(partNumber).Order().ToArray();
                    _fetching = FetchAsync(batch);
                }

                refresh = _fetching;
            }

            // Cancelling this wait leaves the shared refresh running for the other parts.
            try { await refresh.WaitAsync(cancellationToken).ConfigureAwait(false); }
            finally
            {
                // Only a finished refresh is cleared, and only while it is still the current one.
                // A cancelled waiter therefore never drops a refresh in flight, and a failed
                // refresh does not block the next attempt.
                lock (_lock) if (ReferenceEquals(_fetching, refresh) && refresh.IsCompleted) _fetching = null;
            }
            lock (_lock) if (ValidUrl(partNumber) is { } url) return url;

            // A successful refresh that still misses the part means the session is unusable;
            // without this guard every such part would refetch the same batch again and again.
            if (refresh.IsCompletedSuccessfully) throw UploadException.Unusable($"server returned no URL for part {partNumber}");
        }
    }

    private async Task FetchAsync(int[] partNumbers)
    {
        // Validity is counted from before the request, so network time eats into the lifetime
        // instead of extending it.
        var fetchedAt = _time.GetUtcNow();
        var response = await _api.UploadPartUrlsAsync(_uploadId, partNumbers).ConfigureAwait(false);
        var validUntil = ValidUntil(response.ExpiresAt, fetchedAt);
        // Parts the response omits stay without a URL, and UrlAsync then reports the session
        // unusable.
        lock (_lock) foreach (var p in response.Parts) _urls[p.PartNumber] = (p.Url, validUntil);
    }

    /// Drops the stored URL so the next access refetches; for a part URL the storage server
    /// rejected as expired before its `expiresAt`.
    public void Invalidate(int partNumber)
    {
        lock (_lock) _urls.Remove(partNumber);
    }

    private string? ValidUrl(int partNumber) => _urls.TryGetValue(partNumber, out var entry) && entry.ExpiresAt > _time.GetUtcNow() ? entry.Url : null;

    /// The earlier of the server's validity instant and our own ceiling, less a safety margin.
    private static DateTimeOffset ValidUntil(DateTimeOffset? expiresAt, DateTimeOffset fetchedAt)
    {
        var serverUntil = fetchedAt + MaximumLifetime;
        // A reported 10-minute expiry gives 9 minutes of use. A reported 2-hour expiry is capped
        // to 59 minutes.
        return (expiresAt is { } reported && reported < serverUntil ? reported : serverUntil) - SafetyMargin;
    }
}
