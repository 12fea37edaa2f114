using System.Runtime.CompilerServices;
using System.Text.Json;
using LanroZa.Core.Api;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;
using LanroZa.Core.Store;

namespace LanroZa.Core.Sync;

/// <summary>Keeps the local <see cref="DriveStore"/> in step with the server.</summary>
/// <remarks>
/// The whole synchronous surface is <see cref="PullAsync"/>: apply every page after the stored
/// cursor, advance it exactly once at the end. Everything live — reconnect, heartbeat, the
/// <c>change</c>/<c>pairing</c> events — lives on top of it inside <see cref="Start"/>.
/// </remarks>
public sealed partial class SyncEngine : IAsyncDisposable
{
    /// <summary>Why a pass over the event stream ended.</summary>
    private enum StreamEnd
    {
        Disconnected,
        /// <summary>The server rejected the access token.</summary>
        Unauthorized,
    }

    private readonly ApiClient _api;
    private readonly DriveStore _store;
    private readonly KeyRing? _keyRing;
    private readonly ISyncSink _sink;
    private readonly SyncEngineOptions _options;
    private readonly TimeProvider _time;

    private readonly Lock _lock = new();
    private bool _pullRunning;
    private TaskCompletionSource<int>? _nextPull;
    private bool _needsReconcile;
    private SyncStatus _status = SyncStatus.Idle;
    private CancellationTokenSource _lifetime = new();
    private (CancellationTokenSource Cancel, Task Task)? _loop;

    /// <summary>True from Start until Stop, or until the loop ends by itself.</summary>
    private bool IsLoopRunning { get { lock (_lock) return _loop is not null; } }

    public SyncEngine(
        ApiClient api,
        DriveStore store,
        ISyncSink sink,
        KeyRing? keyRing = null,
        SyncEngineOptions? options = null,
        TimeProvider? time = null)
    {
        _api = api;
        _store = store;
        _sink = sink;
        _keyRing = keyRing;
        _options = options ?? new SyncEngineOptions();
        _time = time ?? TimeProvider.System;
        _needsReconcile = _options.ReconcileOnFirstPull;
    }

    /// <summary>Raised whenever the pipeline's state changes.</summary>
    public event Action<SyncStatus>? StatusChanged;

    /// <summary>Raised once per pairing initiated on another of the account's devices.</summary>
    public event Action<PairingEvent>? PairingEventReceived;

    /// <summary>Raised after a pull applies a page that changed the store, with the resulting cursor.</summary>
    public event Action<long>? StoreChanged;

    public SyncStatus Status { get { lock (_lock) return _status; } }

    private void SetStatus(SyncStatus status)
    {
        lock (_lock)
        {
            if (_status == status) return;
            _status = status;
        }

        StatusChanged?.Invoke(status);
    }

    /// <summary>
    /// Pulls every page after the stored cursor until the server has nothing left, advancing it
    /// exactly once at the end. Safe to call at any time, including mid-pull: a concurrent call
    /// waits for the running pull and returns the total of every page it applied between them, so
    /// a trigger that lands mid-pull — the common case, a single <c>change</c> event — never exits
    /// with its changes unapplied.
    ///
    /// Independent of <see cref="Start"/>: the engine runs cleanly without a persistent connection.
    /// </summary>
    public Task<int> PullAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (_pullRunning)
            {
                // Every caller that arrives during a running pass shares this one completion, so
                // any number of triggers collapse into a single follow-up pass.
                _nextPull ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
                // Cancelling here abandons only this caller's wait. The pull keeps running and is
                // stopped only through the lifetime token.
                return _nextPull.Task.WaitAsync(cancellationToken);
            }

            _pullRunning = true;
        }

        var completion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = RunPullsAsync(completion);
        return completion.Task.WaitAsync(cancellationToken);
    }

    private async Task RunPullsAsync(TaskCompletionSource<int> completion)
    {
        // Lets PullAsync return before any pull work runs on the caller's thread, which may be
        // holding the event-stream loop.
        await Task.Yield();

        // Sequential by design: overlapping pulls would clobber each other's cursor advance.
        while (true)
        {
            CancellationToken token;
            // Read under the lock because Stop swaps _lifetime. Each pass binds to the lifetime
            // current when it begins, so Stop cancels the pass that is running.
            lock (_lock) token = _lifetime.Token;

            try
            {
                completion.TrySetResult(await PerformPullAsync(token).ConfigureAwait(false));
            }
            catch (OperationCanceledException e) when (token.IsCancellationRequested)
            {
                completion.TrySetCanceled(e.CancellationToken);
            }
            catch (Exception e)
            {
                // While the connection loop runs, it reports its own offline or error status, so a
                // failed pull does not overwrite it.
                if (e is NotSignedInException) SetStatus(new(SyncStatusKind.SignedOut));
                else if (!IsLoopRunning) SetStatus(new(SyncStatusKind.Error, Error: e.Message));

                completion.TrySetException(e);
            }

            lock (_lock)
            {
                // A caller that joined during this pass gets the result of the next pass, which
                // starts after its trigger and so covers it.
                if (_nextPull is null)
                {
                    _pullRunning = false;
                    return;
                }

                completion = _nextPull;
                _nextPull = null;
            }
        }
    }

    private async Task<int> PerformPullAsync(CancellationToken cancellationToken)
    {
        SetStatus(new(SyncStatusKind.Syncing));

        var cursor = _store.SyncCursor();

        // A fresh device (cursor 0) needs the reconcile step whatever the caller asked for at
        // construction: every row the first page names may be stale, so filling the gaps
        // afterwards is required for correctness.
        if (cursor == 0) _needsReconcile = true;

        var applied = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Serialises the read, apply and cursor advance with ResyncAfterKeysChangedAsync,
            // which rewinds the cursor under the same gate.
            await _store.ServerStateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            SyncChangesResponse page;
            SyncPlanner.Result? applyResult;
            try
            {
                // The cursor may have been rewound between pages. If it moved to 0, the walk
                // starts over and needs a reconcile.
                var baseline = _store.SyncCursor();
                if (baseline != cursor)
                {
                    cursor = baseline;
                    _needsReconcile |= cursor == 0;
                }
                page = await _api.SyncChangesAsync(cursor, _options.PageSize, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // Nothing new and no cursor move: nothing is applied and no reconcile is forced.
                if (page.Items.Count == 0 && page.Cursor == cursor)
                {
                    applyResult = null;
                }
                else
                {
                    var delta = _keyRing is null ? page.Items : page.Items.Select(_keyRing.Decrypt).ToList();
                    applyResult = _store.ApplySyncPage(delta, page.Cursor, !_needsReconcile);
                    // A null or incomplete result defers correctness to the reconcile that runs
                    // after the last page.
                    if (applyResult is null || !applyResult.Complete) _needsReconcile = true;
                }
            }
            finally { _store.ServerStateGate.Release(); }
            // Raised after the gate is released, so handlers never run while the store is locked.
            if (page.Items.Count > 0 || page.Cursor != cursor) StoreChanged?.Invoke(page.Cursor);
            if (!_needsReconcile && applyResult?.Operations is { Count: > 0 })
            {
                // Deliver the page's planner output only after its store commit; if the sink
                // fails, the pull falls back to a reconcile.
                _needsReconcile = true;
                // The flag is cleared only when the sink succeeds. Cancellation still propagates
                // and leaves the reconcile pending.
                try { await _sink.ApplyAsync(new(applyResult.Operations, page.Cursor), cancellationToken).ConfigureAwait(false); _needsReconcile = false; }
                catch (Exception e) when (e is not OperationCanceledException) { }
            }

            // Counts items received, whether or not the sink accepted them.
            applied += page.Items.Count;

            if (!page.HasMore)
            {
                // Always >= the cursor we sent: it is how far this device has seen, even when the page is empty.
                cursor = page.Cursor;
                break;
            }

            // A server that claims more but moves the cursor nowhere would loop forever.
            if (page.Cursor <= cursor)
                throw new ApiResponseException("sync/changes: hasMore without advancing the cursor");

            cursor = page.Cursor;
        }

        // Runs when a page could not be applied in full or its delivery to the sink failed.
        if (_needsReconcile)
        {
            // If this throws, _needsReconcile stays true, so the next pull retries the reconcile.
            // UpToDate is reported only after it succeeds.
            await _sink.ReconcileAsync(cancellationToken).ConfigureAwait(false);
            _needsReconcile = false;
        }

        SetStatus(new(SyncStatusKind.UpToDate, cursor));
        return applied;
    }

    /// <summary>
    /// Forces a fresh walk of the service after the vault's keys changed: rewinds the cursor to 0
    /// and pulls. A no-op while the store holds no encrypted rows.
    /// </summary>
    public async Task ResyncAfterKeysChangedAsync(CancellationToken cancellationToken = default)
    {
        if (!_store.HasEncryptedNodes()) return;
        await _store.ServerStateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Rewinding under the gate keeps it from landing between a running page's read and its
        // cursor advance.
        try { _store.SetSyncCursor(0); }
        finally { _store.ServerStateGate.Release(); }
        await PullAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Keeps a persistent connection up. Idempotent; detached from the caller's await.</summary>
    public void Start()
    {
        CancellationTokenSource cancel;
        lock (_lock)
        {
            if (_loop is not null) return;
            cancel = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // Task.Run detaches the loop, so Start returns immediately even if the first connect
            // blocks.
            _loop = (cancel, Task.Run(() => RunAsync(cancel.Token)));
        }
    }

    /// <summary>Drops the connection and every in-flight wait; the stored cursor is left untouched.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            _loop?.Cancel.Cancel();
            _loop = null;

            // Cancel whatever pull is still running and start a fresh lifetime for the next one.
            _lifetime.Cancel();
            // The old source stays cancelled for the pull that captured it. Later pulls pick up
            // this new one.
            _lifetime = new();
        }

        // A SignedOut status is kept so that stopping does not hide the need to sign in again.
        if (Status.Kind != SyncStatusKind.SignedOut) SetStatus(SyncStatus.Idle);
    }

    public async ValueTask DisposeAsync()
    {
        Task? loop;
        // Captured before Stop clears _loop, so disposal can still await the loop's exit.
        lock (_lock) loop = _loop?.Task;

        Stop();

        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Reset to 0 by onConnect on every successful open, so backoff restarts after any healthy
        // connection.
        var attempt = 0;

        // If the service rejected the access token, renewal is attempted at most once per
        // connection. A second rejection is reported instead of renewing forever.
        var refreshedSinceConnect = false;

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                SetStatus(new(SyncStatusKind.Connecting));

                Exception? failure = null;

                try
                {
                    if (await ListenAsync(
                            () =>
                            {
                                attempt = 0;
                                refreshedSinceConnect = false;
                            },
                            cancellationToken).ConfigureAwait(false)
                        == StreamEnd.Unauthorized)
                    {
                        if (refreshedSinceConnect)
                        {
                            failure = new ApiException(401, "The event stream rejected the refreshed session");
                        }
                        else
                        {
                            refreshedSinceConnect = true;

                            // Renew once and reconnect under a fresh token; a failure here is
                            // handled like any other connection failure.
                            await _api.RefreshTokensAsync(cancellationToken).ConfigureAwait(false);
                            // Skips both the delay and the reset below. A second 401 right after
                            // the renewal therefore finds refreshedSinceConnect still true.
                            continue;
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
                catch (Exception e) { failure = e; }

                if (failure is NotSignedInException)
                {
                    SetStatus(new(SyncStatusKind.SignedOut));
                    return;
                }

                // A stream that simply ended, or a connectivity failure, is reported as offline
                // rather than as a sync error.
                var delay = _options.ReconnectPolicy.Delay(attempt++);
                SetStatus(
                    failure is null || ApiErrors.IsConnectivity(failure)
                        ? new(SyncStatusKind.Offline, Delay: delay)
                        : new(SyncStatusKind.Error, Delay: delay, Error: failure.Message));

                // Uses _time so a test TimeProvider can advance the backoff without real waiting.
                await Task.Delay(delay, _time, cancellationToken).ConfigureAwait(false);

                // The next connection gets its own single renewal attempt.
                refreshedSinceConnect = false;
                failure = null;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Clears _loop only if it still belongs to this run. After Stop and Start, a newer
            // loop may already be installed.
            lock (_lock) if (_loop?.Cancel.Token == cancellationToken) _loop = null;
        }
    }

    /// <summary>
    /// One connection: catch the stored cursor up, then apply whatever the stream delivers until
    /// it ends — the server closing the connection, or silence past the idle timeout.
    /// The pull after every connect covers the outage; the pull after a matching <c>change</c>
    /// picks up what it did not carry.
    /// </summary>
    private async Task<StreamEnd> ListenAsync(Action onConnect, CancellationToken cancellationToken)
    {
        Stream stream;
        try
        {
            stream = await _api.OpenSyncEventsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Status == 401)
        {
            // A rejected token at open becomes a return value, so RunAsync can try one renewal
            // instead of treating it as a failure.
            return StreamEnd.Unauthorized;
        }

        await using (stream.ConfigureAwait(false))
        {
            // Runs before the catch-up pull. Even if that pull throws, this counts as a connection
            // and backoff starts again from attempt 0.
            onConnect();

            // Catch up before reading the stream: events written while this device was away are
            // gone, and the cursor — not the event — is what guarantees nothing is missed.
            await PullAsync(cancellationToken).ConfigureAwait(false);

            await foreach (var ev in ServerSentEventParser
                .ReadAllAsync(stream, _options.EventStreamIdleTimeout, cancellationToken).ConfigureAwait(false))
            {
                switch (ev.Event)
                {
                    case "pairing":
                        if (TryParse(ev.Data, LanroZaJson.Default.PairingEvent) is { } pairing)
                            PairingEventReceived?.Invoke(pairing);
                        break;

                    case "change":
                        // The carried cursor lets every device discard echoes of its own writes.
                        if (TryParse(ev.Data, LanroZaJson.Default.SyncChangeEvent) is { } change
                            && change.Cursor > _store.SyncCursor())
                            await PullAsync(cancellationToken).ConfigureAwait(false);
                        break;
                }
            }
        }

        // Separates a server close or idle timeout from a cancelled loop; only the former means
        // reconnect.
        cancellationToken.ThrowIfCancellationRequested();
        return StreamEnd.Disconnected;
    }

    private static T? TryParse<T>(string data, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) where T : class
    {
        // A malformed payload is skipped so that one bad event does not drop the connection.
        try { return JsonSerializer.Deserialize(data, type); }
        catch (JsonException) { return null; }
    }
}
