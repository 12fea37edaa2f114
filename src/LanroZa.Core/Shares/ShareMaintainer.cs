using System.Threading.Tasks;

namespace LanroZa.Core.Shares;

/// <summary>
/// The background loop for share maintenance: wait until a share is flagged, run a pass,
/// then wait out the interval before the next one.
/// </summary>
public sealed class ShareMaintainer : IDisposable
{
    /// <summary>Two minutes.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(2);

    private readonly Func<CancellationToken, Task<ShareMaintenanceReport>> _pass;
    private readonly TimeSpan _interval;
    private readonly TimeProvider _time;
    /// <summary>
    /// Starts at 0, so the loop sleeps until the first Trigger. The max of 1 folds any number of
    /// triggers into one pending pass.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    public ShareMaintainer(Func<CancellationToken, Task<ShareMaintenanceReport>> pass,
        TimeSpan interval, TimeProvider? time = null)
    {
        _pass = pass;
        _interval = interval;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Flags that a share can need work now, and wakes the background task up.
    /// </summary>
    public void Trigger()
    {
        try
        {
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // already flagged. One pass covers any number of triggers.
        }
    }

    /// <summary>
    /// Each call gets exactly one non-null argument: the report or the exception.
    /// </summary>
    public async Task RunAsync(Action<ShareMaintenanceReport?, Exception?>? report = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            while (true)
            {
                await _signal.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var result = await _pass(cancellationToken).ConfigureAwait(false);
                    report?.Invoke(result, null);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    report?.Invoke(null, exception);
                }

                // Runs after every pass, failed or not, so passes start at most once per interval.
                // A trigger that arrives during the wait is kept and runs as soon as it ends.
                await Task.Delay(_interval, _time, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // stopping is the point of this loop
        }
    }

    public void Dispose() => _signal.Dispose();
}
