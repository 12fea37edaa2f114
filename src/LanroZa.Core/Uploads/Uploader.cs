using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

using LanroZa.Core.Api;
using LanroZa.Core.Crypto;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;
using LanroZa.Core.Shares;
using LanroZa.Core.Store;

namespace LanroZa.Core.Uploads;

/// <summary>Drains queued uploads to storage.</summary>
public sealed class Uploader(
    ApiClient api, DriveStore store, ILocalContent local, HttpClient storage, KeyRing? keyRing = null,
    UploaderOptions? options = null, TimeProvider? time = null
)
{
    const long PlainChunk = ContentLayout.ChunkSize;
    /// <summary>
    /// Each encrypted chunk is 16 bytes longer than its plain chunk, so server part sizes are
    /// counted in these units.
    /// </summary>
    const long CipherChunk = ContentLayout.CipherChunkSize;

    readonly ApiClient _api = api;
    readonly DriveStore _store = store;
    readonly ILocalContent _local = local;
    readonly HttpClient _storage = storage;
    readonly KeyRing? _keyRing = keyRing;
    readonly UploaderOptions _options = options ?? new();
    readonly TimeProvider _time = time ?? TimeProvider.System;
    readonly UploadRateLimiter _rateLimiter = new();
    readonly ShareSealer _shares = new(api, store, keyRing ?? new(new InMemoryKeyStore(), null));

    /// <summary>Guards the in-flight, session-ready and live-snapshot sets.</summary>
    readonly Lock _lock = new();
    readonly HashSet<long> _inFlight = [];
    /// <summary>Ids whose transfer session exists in the current run.</summary>
    readonly HashSet<long> _sessionReady = [];
    /// <summary>Snapshots an upload has made and not yet stored in its record; a sweep must not delete them out from under it.</summary>
    readonly HashSet<string> _liveSnapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one wake is pending, so several Wake calls between passes collapse into one extra
    /// pass.
    /// </summary>
    readonly SemaphoreSlim _wake = new(0, 1);
    CancellationToken _running;

    /// <summary>Terminal and retriable failures alike come through here.</summary>
    public event Action<UploadProgress>? Progress;

    /// <summary>Loop until cancelled: waits for a due attempt or a wake, then processes.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Kept so sessions started through StartSessionNowAsync stop with the run; before RunAsync
        // this is the default token, which never cancels.
        _running = cancellationToken;
        while (!cancellationToken.IsCancellationRequested) {
            // Read before the pass, so an attempt that falls due while the pass runs is still found
            // below instead of being taken as neither due nor scheduled.
            var passStarted = _time.GetUtcNow();
            await ProcessPendingAsync(cancellationToken).ConfigureAwait(false);
            var nextAttempt = _store.NextUploadAttempt(passStarted);
            // A due time already in the past waits zero rather than a negative span; with nothing
            // scheduled only Wake or cancellation ends the wait.
            var wait = nextAttempt is { } due ? Max(due - _time.GetUtcNow(), TimeSpan.Zero) : Timeout.InfiniteTimeSpan;
            try { await _wake.WaitAsync(wait, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
        }
    }

    /// <summary>Cut a backoff short because something a waiting file was blocked on changed.</summary>
    public void Wake()
    {
        // Releasing a semaphore already at its maximum count throws SemaphoreFullException, which
        // is caught here.
        try { _wake.Release(); } catch (SemaphoreFullException) { /* Already woken */ }
    }

    /// <summary>One pass over the queue.</summary>
    public async Task ProcessPendingAsync(CancellationToken cancellationToken = default)
    {
        // Each pass starts by clearing leftover snapshots.
        SweepSnapshots();
        foreach (var record in _store.DueUploads(_time.GetUtcNow())) {
            if (cancellationToken.IsCancellationRequested) {
                return;
            }

            using (_lock.EnterScope()) {
                // Already being processed, for example started by StartSessionNowAsync, so this
                // pass skips it.
                if (!_inFlight.Add(record.Id)) {
                    continue;
                }
            }

            try {
                await ProcessAsync(record.Id, cancellationToken).ConfigureAwait(false);
            } finally {
                using (_lock.EnterScope()) {
                    _inFlight.Remove(record.Id);
                }
            }
        }
    }

    /// <summary>Start the upload of a new file now and wait until its transfer session exists. Transfer failures
    ///  aren't thrown here, this returns once the session exists; a failed record, or a session that doesn't exist
    ///  before the timeout, throws.</summary>
    public async Task<UploadRecord> StartSessionNowAsync(
        long id, TimeSpan? timeout = null, CancellationToken cancellationToken = default
    )
    {
        var deadline = _time.GetUtcNow() + (timeout ?? TimeSpan.FromMinutes(5));
        while (true) {
            var record = _store.Upload(id) ?? throw UploadException.Removed();
            if (record.NodeId != null) {
                throw new InvalidOperationException("This upload is a new version of an existing file.");
            }
            if (record.Status is UploadStatus.Failed) {
                throw new UploadException(UploadErrorKind.SessionUnusable, record.LastError ?? "The upload failed.");
            }

            bool startIt;
            using (_lock.EnterScope()) {
                // Needs both the session made in this run and the stored ids; ids left over from
                // an earlier run aren't handed out until this run has renewed them.
                if (_sessionReady.Contains(id) && record is { UploadId: not null, VersionId: not null }) {
                    return record;
                }
                // Only the caller whose Add succeeds starts processing; otherwise this keeps
                // polling the run already holding the id.
                startIt = _inFlight.Add(id);
            }
            if (startIt) {
                // Fire and forget: ProcessAsync routes every failure through HandleAsync, and the
                // finally frees the id.
                _ = Task.Run(() => ProcessNowAsync(id), CancellationToken.None);
            }
            if (_time.GetUtcNow() > deadline) {
                throw new TimeoutException("The upload didn't start in time.");
            }
            await Task.Delay(TimeSpan.FromMilliseconds(100), _time, cancellationToken).ConfigureAwait(false);
        }
    }

    async Task ProcessNowAsync(long id)
    {
        try { await ProcessAsync(id, _running).ConfigureAwait(false); }
        finally {
            using (_lock.EnterScope()) {
                _inFlight.Remove(id);
            }
            // The run loop may be waiting without a due time; a retry scheduled here needs it to look again.
            Wake();
        }
    }

    async Task ProcessAsync(long id, CancellationToken cancellationToken)
    {
        // Where a failure landed, so a retry can tell a session that storage rejected from one that never got there
        // (see UploadFailures.Classify).
        var phase = new PhaseBox();
        try {
            await UploadAsync(id, phase, cancellationToken).ConfigureAwait(false);
        } catch (Exception ex) {
            await HandleAsync(ex, id, phase.Phase, cancellationToken).ConfigureAwait(false);
        } finally {
            using (_lock.EnterScope()) {
                // Once the run ends, StartSessionNowAsync no longer treats this session as ready.
                _sessionReady.Remove(id);
            }
        }
    }

    sealed class PhaseBox
    {
        public UploadPhase Phase { get; set; }
    }

    // === Run -------------------------------------------------------

    async Task UploadAsync(long id, PhaseBox phase, CancellationToken cancellationToken)
    {
        // Uploading is accepted too, so a record left in that state is picked up again.
        if (_store.Upload(id) is not { Status: UploadStatus.Pending or UploadStatus.Uploading }) {
            return;
        }

        var record = Modify(id, r => r with { Status = UploadStatus.Uploading });
        if (record.NodeId is { } node) {
            _store.SetLocalState(node, NodeLocalState.Uploading);
        }

        (record, var partUrls) = await EnsureSessionAsync(record, cancellationToken).ConfigureAwait(false);
        // Failures before this point keep the default phase.
        phase.Phase = UploadPhase.Session;
        // From here StartSessionNowAsync can hand the record out.
        using (_lock.EnterScope()) {
            _sessionReady.Add(id);
        }

        record = await ResealMovedSharesAsync(record, cancellationToken).ConfigureAwait(false);
        if (record is not { UploadId: { } uploadId, Mode: { } mode, SnapshotName: { } snapshot }) {
            throw UploadException.Unusable("missing session");
        }

        var enc = record.Enc;
        var fileKey = enc is not null ? FileKey(enc) : null;
        try {
            List<UploadPart> all = [.. PlannedParts(record, mode, fileKey != null)];
            // Parts an earlier run completed are skipped but still count as sent.
            var done = record.CompletedParts.Select(p => p.PartNumber).ToHashSet();
            var pending = all.Where(p => !done.Contains(p.PartNumber)).ToList();
            var sent = all.Where(p => done.Contains(p.PartNumber)).Sum(p => p.Length);
            Emit(record, sent, UploadProgressState.Uploading);
            PartUrlProvider urls = new(
                _api, uploadId, pending.Select(p => p.PartNumber), partUrls, record.SessionExpiresAt,
                mode == UploadMode.Multipart, _time
            );
            var requireETag = mode == UploadMode.Multipart;

            // A failure cancels the parts still in flight.
            using var gate = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var pipeline = new List<Task<(UploadPart Part, string? Etag)>>();
            var queue = pending.GetEnumerator();
            try {
                // Math.Max keeps at least one part in flight; with none started the loop would end
                // without sending anything.
                for (var i = 0; i < Math.Max(1, _options.MaxConcurrentParts); ++i) {
                    if (!queue.MoveNext()) {
                        break;
                    }
                    pipeline.Add(SendPartAsync(
                        queue.Current, snapshot, record.Size, fileKey, urls, requireETag, gate.Token
                    ));
                }
                while (pipeline.Count > 0) {
                    var finished = await Task.WhenAny(pipeline).ConfigureAwait(false);
                    pipeline.Remove(finished);
                    var (part, etag) = await finished.ConfigureAwait(false);
                    // A null ETag only gets here in single mode, and such a part isn't recorded as
                    // completed.
                    if (etag != null) {
                        record = Modify(id, r => r with {
                            CompletedParts = [.. r.CompletedParts, new(part.PartNumber, etag)]
                        });
                    }
                    sent += part.Length;
                    Emit(record, sent, UploadProgressState.Uploading);
                    if (queue.MoveNext()) {
                        pipeline.Add(SendPartAsync(
                            queue.Current, snapshot, record.Size, fileKey, urls, requireETag, gate.Token
                        ));
                    }
                }
            } catch {
                // The remaining parts are only drained; the first error is the one rethrown.
                gate.Cancel();
                // The continuations swallow each task's outcome so WhenAll can't throw, and the
                // file key isn't zeroed in the finally below while a part is still encrypting with
                // it.
                await Task.WhenAll(pipeline.Select(t => t.ContinueWith(_ => { },
                    TaskScheduler.Default))).ConfigureAwait(false);
                // Rethrows the failure that came out of the awaited part, not any caused by the
                // cancel.
                throw;
            }
        } finally {
            if (fileKey != null) {
                CryptographicOperations.ZeroMemory(fileKey);
            }
        }

        List<CompletedPart>? parts = null;
        if (mode == UploadMode.Multipart) {
            // A part number recorded twice keeps its latest ETag, and the list is sorted by part
            // number.
            List<CompletedPart> list = [.. record.CompletedParts.GroupBy(p => p.PartNumber).Select(g => g.Last())
                .OrderBy(p => p.PartNumber)];
            // Every planned part must have an ETag before the session is completed.
            if (list.Count != record.PartCount) {
                throw UploadException.Unusable($"{list.Count} of {record.PartCount} parts uploaded");
            }

            parts = list;
        }

        // Reseal again because a failed reseal earlier keeps the anchor.
        record = await ResealMovedSharesAsync(record, cancellationToken).ConfigureAwait(false);
        // Held across both the completion call and the local commit, so other holders of the gate
        // never see one without the other.
        await _store.ServerStateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        NodeRecord committed;
        bool conflict;
        try {
            var complete = await _api
                .CompleteUploadAsync(uploadId, parts, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var uploaded = _keyRing?.Decrypt(complete.Node) ?? complete.Node;
            committed = _store.CommitCompletedUpload(id, uploaded, complete.Conflict);
            conflict = complete.Conflict;
        } finally {
            _store.ServerStateGate.Release();
        }
        // The snapshot goes only after the commit is stored; any earlier failure still has it to
        // retry from.
        RemoveSnapshot(snapshot);
        await _local.UploadedAsync(record, committed, conflict, cancellationToken).ConfigureAwait(false);
        Emit(record, record.Size, UploadProgressState.Completed);
    }

    async Task<(UploadRecord Record, IReadOnlyList<UploadPartUrl> Urls)> EnsureSessionAsync(
        UploadRecord record, CancellationToken cancellationToken
    )
    {
        CreateUploadPayload payload;
        UploadSession created;

        var replaced = record is { UploadId: { } anchored } && record.ReplacesUploadId == null ? anchored : record.ReplacesUploadId;

        // With all four fields stored the session is reused and only its part URLs are renewed,
        // one part for single mode.
        if (record.UploadId is not null && record.VersionId is not null && record.Mode is not null &&
            record.SnapshotName is not null) {
            return (record, [.. (await _api
                .RenewUploadUrlsAsync(record.UploadId, [.. Enumerable.Range(1, record.PartCount ?? 1)],
                    replaces: replaced, cancellationToken: cancellationToken)
                .ConfigureAwait(false)).Parts]);
        }

        // The snapshot is frozen first so the session's size is the snapshot's size, not that of
        // the live file.
        var frozen = await _local.CreateSnapshotAsync(record, cancellationToken).ConfigureAwait(false)
            ?? throw new UploadException(UploadErrorKind.SnapshotMissing, "The file is no longer on this PC");
        // Live until the record names it, so a sweep in between leaves it alone.
        using (_lock.EnterScope()) {
            _liveSnapshots.Add(frozen.Name);
        }
        try {
            // Dirty is cleared because this snapshot now holds the file's current changes.
            record = Modify(record.Id, r => r.ResetSession() with { Dirty = false, ReplacesUploadId = replaced });
            payload = _keyRing is { EncryptsWrites: true } ? EncryptedPayload(record, frozen.Size) : PlainPayload(record, frozen.Size);
            created = await _api.CreateUploadAsync(payload, replaces: replaced, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            record = Modify(record.Id, r => r with {
                Size = payload.Size,
                UploadId = created.UploadId,
                VersionId = created.VersionId,
                Mode = created.Mode,
                PartSize = created.PartSize,
                PartCount = created.PartCount,
                SessionExpiresAt = created.ExpiresAt,
                CompletedParts = [],
                Enc = payload.Enc,
                SnapshotName = frozen.Name,
            });
        } finally {
            using (_lock.EnterScope()) {
                _liveSnapshots.Remove(frozen.Name);
            }
        }

        return (record, [.. created.Parts]);
    }

    /// <summary>The session of an account that keeps its files unencrypted: the plain name and type, no file key.</summary>
    CreateUploadPayload PlainPayload(UploadRecord record, long size) => new CreateUploadPayload {
        ParentId = ApiParent(record.ParentId),
        Size = size,
        NodeId = record.NodeId,
        BaseVersionId = record.NodeId == null ? null : record.BaseVersionId,
        MimeType = record.MimeType ?? MimeTypes.ForName(record.Name),
    }.WithName(record.NodeId == null ? NodeName.Of(record.Name) : null);

    CreateUploadPayload EncryptedPayload(UploadRecord record, long size)
    {
        var keyRing = _keyRing!;
        var taken = _store.NameKeys(record.ParentId, record.NodeId);
        // Only an existing node sends a base version; a conflict copy name is prepared only then.
        var baseVersion = record.NodeId == null ? null : record.BaseVersionId;
        return new CreateUploadPayload {
            ParentId = ApiParent(record.ParentId),
            Size = size,
            NodeId = record.NodeId,
            BaseVersionId = baseVersion,
            Enc = keyRing.NewFileKey().Encryption,
            AltNames = UploadNames.Alternatives(record.Name, taken, DriveNodeType.File)
                .Select(n => keyRing.EncryptedName(n)).ToList(),
            ConflictName = baseVersion == null
                ? null
                : keyRing.EncryptedName(UploadNames.ConflictCopyName(record.Name, _time.GetUtcNow())),
        }.WithName(record.NodeId == null ? NodeName.Of(keyRing.EncryptedName(record.Name)) : null);
    }

    internal static IReadOnlyList<UploadPart> PlannedParts(UploadRecord record, UploadMode mode, bool encrypted)
    {
        // A single part covers the whole file, so no part size is needed.
        if (mode == UploadMode.Single) {
            return [new UploadPart(1, 0, record.Size)];
        }

        if (record.PartSize is not { } partSize || partSize <= 0) {
            throw UploadException.Unusable("missing part size");
        }
        if (encrypted) {
            if (partSize % CipherChunk != 0) {
                throw UploadException.Unusable($"part size {partSize} is not whole cipher chunks");
            }
            // Example: a server part size of 3 cipher chunks, 3 × 1,048,592 = 3,145,776 bytes,
            // becomes 3 × 1,048,576 = 3,145,728 plain bytes, so every part except the last starts
            // on a plain chunk boundary.
            partSize = partSize / CipherChunk * PlainChunk;
        }

        var parts = UploadMath.Parts(record.Size, partSize);
        // The part count derived from the size must match the server's.
        if (parts.Count != record.PartCount) {
            throw UploadException.Unusable($"expected {record.PartCount} parts, file has {parts.Count}");
        }
        return parts;
    }

    // At most MaxConcurrentParts of these run: each reads its own slice of the snapshot and makes its own request.
    async Task<(UploadPart Part, string? Etag)> SendPartAsync(
        UploadPart part, string snapshot, long size, byte[]? fileKey, PartUrlProvider urls, bool requireETag,
        CancellationToken cancellationToken
    )
    {
        // The caller starts these synchronously; yielding moves the reading and encrypting off its thread.
        await Task.Yield();

        var body = await ReadPartAsync(part, snapshot, cancellationToken).ConfigureAwait(false);
        if (fileKey != null) {
            // Each part starts on a chunk boundary (see PlannedParts), so its first chunk index is its offset over
            // the plain chunk size.
            using var cipher = new ContentCipher(fileKey, size);
            // Example: a part at offset 3,145,728 starts at chunk index 3.
            body = cipher.EncryptChunks(part.Offset / PlainChunk, body);
        }

        for (var retry = 0; ; ++retry) {
            try {
                // Each attempt is its own send, so retries occupy the bandwidth budget again rather than riding free.
                var rateDelay = _rateLimiter.Delay(body.Length, _options.UploadLimitBytesPerSecond(), _time);
                if (rateDelay > TimeSpan.Zero) {
                    await Task.Delay(rateDelay, _time, cancellationToken).ConfigureAwait(false);
                }
                var url = await urls.UrlAsync(part.PartNumber, cancellationToken).ConfigureAwait(false);
                var etag = await PutAsync(body, url, cancellationToken).ConfigureAwait(false);
                if (requireETag && etag is null) {
                    throw UploadException.Unusable($"Missing ETag for part {part.PartNumber}");
                }
                return (part, etag);
            } catch (Exception ex) when (
                retry < _options.PartRetries && UploadFailures.IsRetryableInRun(ex) &&
                !cancellationToken.IsCancellationRequested
            ) {
                // A stale presigned URL fails every retry the same way for its whole validity window; refetching is
                // what actually unsticks the part.
                if (ex is UploadException { Kind: UploadErrorKind.Storage, Status: 403 }) {
                    urls.Invalidate(part.PartNumber);
                }
                // Backoff doubles per retry: with a 1 s base, waits are 1 s, 2 s, 4 s.
                await Task.Delay(_options.RetryBaseDelay * (1 << retry), _time, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    async Task<byte[]> ReadPartAsync(UploadPart part, string snapshot, CancellationToken cancellationToken)
    {
        // An empty part is sent without opening the snapshot.
        if (part.Length == 0) {
            return [];
        }
        Stream stream;
        try {
            stream = _local.OpenSnapshot(snapshot);
        } catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) {
            // Reported as its own kind so the failure can be told apart from a storage error.
            throw new UploadException(UploadErrorKind.SnapshotMissing, "The upload snapshot is missing");
        }
        await using (stream.ConfigureAwait(false))
        {
            stream.Seek(part.Offset, SeekOrigin.Begin);
            var buffer = new byte[part.Length];
            try {
                await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
            } catch (EndOfStreamException) {
                // A snapshot shorter than the session's size no longer matches it.
                throw new UploadException(UploadErrorKind.SnapshotChanged, "The upload snapshot is shorter than its session");
            }
            return buffer;
        }
    }

    async Task<string?> PutAsync(byte[] body, string url, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(body) };
        using var response = await _storage.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            throw UploadException.Storage((int)response.StatusCode);
        }
        // Takes the first ETag value, or null when the header is absent.
        return response.Headers.TryGetValues("ETag", out var values) ? values.FirstOrDefault() : null;
    }

    /// <summary>While a replaced session is anchored, reseal a new file's shares to this session's version, then drop
    ///  the anchor; a failed reseal keeps the anchor so a later pass tries again.</summary>
    async Task<UploadRecord> ResealMovedSharesAsync(UploadRecord record, CancellationToken cancellationToken)
    {
        if (record.ReplacesUploadId is null) {
            return record;
        }

        // Only new files with a session are resealed; otherwise the anchor is just dropped.
        if (record is { NodeId: null, UploadId: { } uploadId, VersionId: { } version }) {
            try {
                await _shares.ResealUploadSharesAsync(new(
                        uploadId, version, record.Name, record.MimeType ?? MimeTypes.ForName(record.Name), record.Enc
                    ), cancellationToken).ConfigureAwait(false);
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                // The record is returned unchanged, so the anchor stays.
                return record;
            }
        }
        return Modify(record.Id, r => r with { ReplacesUploadId = null });
    }

    // === Outcome ---------------------------------------------------

    async Task HandleAsync(Exception error, long id, UploadPhase phase, CancellationToken cancellationToken)
    {
        // Shutdown isn't a failure: the upload just goes back to waiting.
        if (error is OperationCanceledException && cancellationToken.IsCancellationRequested) {
            // A null result means the upload was removed, so nothing is reported.
            if (_store.ModifyUpload(id, r => r with { Status = UploadStatus.Pending }) is { } cancelled) {
                Emit(cancelled, 0, UploadProgressState.Waiting);
            }
            return;
        }
        // Removed out from under the run: already gone, so there is nothing to record or report.
        if (error is UploadException { Kind: UploadErrorKind.UploadRemoved }) {
            return;
        }

        var kind = UploadFailures.Classify(error, phase);
        var now = _time.GetUtcNow();
        string? snapshot = null;
        string? abandoned = null;
        // The snapshot and the session to abort are captured inside the update and acted on only
        // after it is stored.
        var updated = _store.ModifyUpload(id, r => {
            r = r with { LastError = error.Message };
            if (kind is not UploadFailureKind.Transient) {
                // Anything but a plain retry starts over with a fresh snapshot, so this one is dropped.
                snapshot = r.SnapshotName;
            }
            if (kind is UploadFailureKind.Permanent) {
                // Abort what the record still holds: the one being sent, and a superseded run's session the salvage
                // anchor is pointing at.
                abandoned = r.UploadId ?? r.ReplacesUploadId;
                // Failed with no next attempt, so the queue never picks it up again.
                return r.ResetSession() with { Status = UploadStatus.Failed, NextAttemptAt = null, ReplacesUploadId = null };
            }
            if (kind is UploadFailureKind.Restart) {
                // The abandoned session becomes the salvage anchor for the next attempt.
                r = r.ResetSession() with { ReplacesUploadId = r.UploadId ?? r.ReplacesUploadId };
            }
            var attempts = r.Attempts + 1;
            return r with {
                Attempts = attempts, Status = UploadStatus.Pending, NextAttemptAt = now + UploadFailures.Backoff(attempts),
            };
        });
        if (abandoned is not null) {
            await AbortQuietlyAsync(abandoned).ConfigureAwait(false);
        }
        RemoveSnapshot(snapshot);
        if (updated is not null) {
            if (updated.NodeId is { } node) {
                _store.SetLocalState(node, kind is UploadFailureKind.Permanent
                    ? NodeLocalState.UploadFailed
                    : NodeLocalState.Modified);
            }
            var bytesSent = Math.Min(updated.CompletedParts.Count * updated.PartSize ?? 0, updated.Size);
            Emit(updated, bytesSent,
                kind is UploadFailureKind.Permanent ? UploadProgressState.Failed : UploadProgressState.Waiting,
                error.Message);
        }
    }

    byte[] FileKey(FileEncryption enc) =>
        (_keyRing ?? throw new KeysLockedException()).FileKey(enc);

    void Emit(UploadRecord record, long bytesSent, UploadProgressState state, string? error = null)
    {
        Progress?.Invoke(new(record.Id, record.LocalKey, record.Name, bytesSent, record.Size, state, error));
    }

    /// <summary>Apply a change to the stored record; throws when the upload has been removed.</summary>
    UploadRecord Modify(long id, Func<UploadRecord, UploadRecord> change) =>
        _store.ModifyUpload(id, change) ?? throw UploadException.Removed();

    /// <summary>Best effort, never surfaced.</summary>
    async Task AbortQuietlyAsync(string uploadId)
    {
        try {
            await _api.AbortUploadAsync(uploadId).ConfigureAwait(false);
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
        }
    }

    void RemoveSnapshot(string? name)
    {
        if (name is null) {
            return;
        }
        using (_lock.EnterScope()) {
            _liveSnapshots.Remove(name);
        }
        // On Windows an open handle refuses the delete; the record moves on either way and a later sweep collects
        // the file once the handle closes.
        try { _local.DeleteSnapshot(name); } catch (IOException) { }
    }

    /// <summary>Delete snapshots nothing references anymore: a crash between a terminal state being saved and the
    ///  delete running, or a handle still holding one on Windows.</summary>
    void SweepSnapshots()
    {
        IReadOnlyCollection<string> names;
        try { names = _local.ListSnapshots(); } catch (IOException) { return; }
        // No snapshots on disk means the store needn't be read.
        if (names.Count == 0) {
            return;
        }

        // Any snapshot a stored record names is kept, whatever that record's status. The live set is
        // read first: a snapshot that leaves it after that is named by its record by the time the
        // store is read.
        HashSet<string> referenced;
        using (_lock.EnterScope()) {
            referenced = new(_liveSnapshots, StringComparer.Ordinal);
        }
        referenced.UnionWith(_store.Uploads().Select(u => u.SnapshotName).OfType<string>());
        // A delete that fails now is tried again by the next sweep.
        foreach (var name in names.Where(n => !referenced.Contains(n))) {
            try { _local.DeleteSnapshot(name); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The API takes a null parent for "root".
    /// </summary>
    static string? ApiParent(string parentId) => parentId == "root" ? null : parentId;
    static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
}
