using System;
using Microsoft.UI.Dispatching;

namespace LanroZa.App.Views;

/// <summary>
/// Wraps a <see cref="DispatcherQueueTimer"/> so callers don't need a direct
/// reference to <c>Microsoft.UI.Dispatching</c> just to own one.
/// </summary>
internal sealed class DispatcherQueueTimerHolder
{
    private readonly DispatcherQueueTimer _timer;

    public DispatcherQueueTimerHolder(TimeSpan interval, Action tick)
    {
        // Construct this on a thread with a dispatcher queue; ticks then run on that thread.
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = interval;
        _timer.Tick += (_, _) => tick();
    }

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();
}
