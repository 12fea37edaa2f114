using System.Net.Http;
using LanroZa.Core.Api;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;
using LanroZa.Core.Store;

namespace LanroZa.Core.Sync;

/// <summary>
/// Node mutations through the API, with ONE retry policy (rate limits honor the server's
/// RetryAfter; permanent refusals none) and ONE result model: the updated node comes back,
/// in plaintext, newest revision folded into the store — a mutation never needs re-listing.
///
/// Every mutation runs under the drive's server-state gate: the engine holds it across each
/// apply+publish cycle, so a local mutation can never interleave between "change applied"
/// and "cursor/delta published" — the window a checkpoint's consistency snapshot would
/// otherwise capture with pending changes still invisible.
/// </summary>
public sealed class NodeOperations
{
    internal static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(4);

    private readonly ApiClient _api;
    private readonly DriveStore _store;
    private readonly KeyRing? _keyRing;

    public NodeOperations(ApiClient api, DriveStore store, KeyRing? keyRing = null)
    {
        _api = api;
        _store = store;
        _keyRing = keyRing;
    }

    public const int MaxAttempts = 4;

    public Task<NodeRecord> CreateFolderAsync(
        string parentId, string name, CancellationToken cancellationToken = default) =>
        ApplyAsync(
            () => _api.CreateFolderAsync(ApiParent(parentId), Name(name), cancellationToken),
            idempotent: false,
            cancellationToken);

    public Task<NodeRecord> MoveAsync(
        string id, string? newName, string? newParentId, CancellationToken cancellationToken = default) =>
        ApplyAsync(
            // name and parent move independently — rename-only and move-only are both expressible
            () => _api.UpdateNodeAsync(
                id,
                name: newName is null ? null : Name(newName),
                moveParent: newParentId is not null,
                parentId: newParentId is null ? null : ApiParent(newParentId),
                cancellationToken),
            idempotent: true,
            cancellationToken);

    public async Task TrashAsync(string id, CancellationToken cancellationToken = default)
    {
        // The gate stays held through every backoff wait, so one slow retry blocks other mutations
        // and apply cycles.
        await _store.ServerStateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                await RetryAsync(async () =>
                {
                    await _api.TrashNodeAsync(id, cancellationToken).ConfigureAwait(false);
                    return true;
                }, idempotent: true, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (ApiException exception) when (exception.IsNotFound)
            {
                // already gone server-side: converging to "absent locally" is the point
            }

            // Reached only after success or NotFound; any other failure propagates and leaves the
            // local node in place.
            _store.DeleteNode(id);
        }
        finally
        {
            _store.ServerStateGate.Release();
        }
    }

    private async Task<NodeRecord> ApplyAsync(
        Func<Task<DriveNode>> call, bool idempotent, CancellationToken cancellationToken)
    {
        await _store.ServerStateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DriveNode node = await RetryAsync(call, idempotent, cancellationToken).ConfigureAwait(false);
            // Decrypt only when a key ring exists. A null from Upsert means the returned node is
            // trashed, which a create or move must not produce.
            return _store.Upsert(_keyRing?.Decrypt(node) ?? node)
                ?? throw new ApiResponseException($"{node.Id} came back trashed");
        }
        finally
        {
            _store.ServerStateGate.Release();
        }
    }

    internal static async Task<T> RetryAsync<T>(
        Func<Task<T>> call, bool idempotent, CancellationToken cancellationToken)
    {
        int attempt = 1;
        while (true)
        {
            try
            {
                // Refusals are retried for every call, but connectivity failures only when
                // idempotent: a create whose response was lost may already have taken effect.
                // MaxAttempts counts the first call, so there are at most three waits.
                return await call().ConfigureAwait(false);
            }
            catch (Exception exception) when (
                attempt < MaxAttempts
                && !cancellationToken.IsCancellationRequested
                && (ApiErrors.IsRetryableRefusal(exception)
                    || (idempotent && ApiErrors.IsConnectivity(exception))))
            {
                // Backoff doubles from 250 ms: attempt 1 waits 250 ms, attempt 2 waits 500 ms,
                // attempt 3 waits 1000 ms.
                TimeSpan backoff = TimeSpan.FromMilliseconds(250 * Math.Pow(2, attempt - 1));
                // A server RetryAfter replaces the backoff, but it is still capped at
                // MaxRetryDelay below.
                TimeSpan chosen = exception is ApiException { RetryAfter: { } serverDelay }
                    ? serverDelay : backoff;
                TimeSpan delay = chosen > MaxRetryDelay ? MaxRetryDelay : chosen;
                // Jitter of 0–99 ms is added after the cap, so a wait can exceed MaxRetryDelay by
                // up to 99 ms.
                delay += TimeSpan.FromMilliseconds(Random.Shared.Next(0, 100));
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }

            attempt++;
        }
    }

    private NodeName Name(string name) => _keyRing?.NodeName(name) ?? NodeName.Of(name);

    /// <summary>
    /// The API represents the drive root as a null parent.
    /// </summary>
    private static string? ApiParent(string parentId) => parentId == "root" ? null : parentId;
}
