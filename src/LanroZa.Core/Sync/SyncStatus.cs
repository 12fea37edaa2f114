namespace LanroZa.Core.Sync;

public sealed record SyncStatus(
    SyncStatusKind Kind,
    long Cursor = 0,
    TimeSpan Delay = default,
    string? Error = null)
{
    public static SyncStatus Idle { get; } = new(SyncStatusKind.Idle);
}

/// <summary>Reconnect backoff: base, factor 2, cap, jitter.</summary>
public sealed record SyncReconnectPolicy(TimeSpan BaseDelay, TimeSpan MaxDelay, double Jitter = 0.2)
{
    /// <summary>Delay for a zero-based attempt, capped and jittered.</summary>
    public TimeSpan Delay(int attempt)
    {
        // Negative attempts count as 0. The cap at 32 keeps Math.Pow finite and small enough for
        // the double-to-long conversion.
        int exponent = Math.Clamp(attempt, 0, 32);
        // With Default, attempt 0 gives 1 s, 3 gives 8 s, and 6 would give 64 s, capped at 60 s.
        TimeSpan raw = TimeSpan.FromTicks((long)Math.Min(
            BaseDelay.Ticks * Math.Pow(2, exponent), MaxDelay.Ticks));
        double jitter = Math.Clamp(Jitter, 0, 1);
        // Jitter only shortens the wait. At 0.2 the result falls between 80% and 100% of raw, so
        // it never exceeds MaxDelay and never goes negative.
        return jitter > 0 ? raw * (1 - Random.Shared.NextDouble() * jitter) : raw;
    }

    public static SyncReconnectPolicy Default { get; } =
        new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60));
}

/// <summary>Sync engine tuning.</summary>
public sealed record SyncEngineOptions
{
    /// <summary>Events fetched per page.</summary>
    public int PageSize { get; init; } = 500;

    public SyncReconnectPolicy ReconnectPolicy { get; init; } = SyncReconnectPolicy.Default;

    /// <summary>
    /// Reconcile on the first pull: a crash between a durable apply and checkpointing replays
    /// changes; sinks must still treat re-apply as idempotent.
    /// </summary>
    public bool ReconcileOnFirstPull { get; init; } = true;

    /// <summary>
    /// No event, frame, or keepalive for this long → consider the stream dead and reconnect.
    /// </summary>
    public TimeSpan EventStreamIdleTimeout { get; init; } = TimeSpan.FromSeconds(75);
}
