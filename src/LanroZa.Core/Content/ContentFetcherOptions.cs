/*
 * Holds four immutable settings with defaults that callers can override through object
 * initializers or with-expressions.
 */
using System;

namespace LanroZa.Core.Content;

public sealed record ContentFetcherOptions
{
    /// <summary>
    /// Defaults to 4 * 1024 * 1024 = 4,194,304, computed as an int and widened to long.
    /// </summary>
    public long SegmentSize { get; init; } = 4 * 1024 * 1024;
    public int MaxConcurrentSegments { get; init; } = 4;
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan BatchWindow { get; init; } = TimeSpan.FromMilliseconds(5);
}
