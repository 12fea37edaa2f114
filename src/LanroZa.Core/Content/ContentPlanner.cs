using LanroZa.Core.Crypto;

namespace LanroZa.Core.Content;

/// <summary>A contiguous run of plaintext bytes at a known file offset.</summary>
public readonly record struct ContentSegment(long Offset, ReadOnlyMemory<byte> Data)
{
    /// <summary>
    /// Exclusive end.
    /// </summary>
    public long End => Offset + Data.Length;
}

/// <summary>
/// One fetch worth of plaintext: the [PlainStart, PlainEnd) slice the caller asked for,
/// and the ciphertext range that must be fetched and aligned to whole chunks to produce it.
/// </summary>
/// <param name="FirstChunk">First chunk covered by the fetched range; 0 for plaintext.</param>
public readonly record struct SegmentPlan(
    long PlainStart,
    long PlainEnd,
    long FetchStart,
    long FetchEnd,
    long FirstChunk)
{
    /// <summary>Bytes to fetch from the object.</summary>
    public long FetchLength => FetchEnd - FetchStart;

    /// <summary>Plaintext bytes the segment yields.</summary>
    public long PlainLength => PlainEnd - PlainStart;

    /// <summary>The Range header value for this segment, as an inclusive bytes=start-end range.</summary>
    public string HttpRange => $"bytes={FetchStart}-{FetchEnd - 1}";
}

public static class ContentPlanner
{
    public const int PlainAlignment = 4096;

    /// <summary>
    /// Plans segment-aligned fetches. Plaintext snaps to 4096 boundaries; encrypted snaps
    /// to 1 MiB chunks so every fetched range decrypts whole.
    /// </summary>
    public static IReadOnlyList<SegmentPlan> Plan(
        long size, bool encrypted, long offset, long length, long segmentSize)
    {
        // The plan is empty for a negative offset, a non-positive length, or an offset at or past
        // the end. A length running past the end is clipped.
        if (offset < 0 || length <= 0 || offset >= size)
            return Array.Empty<SegmentPlan>();

        long unit = encrypted ? ContentLayout.ChunkSize : PlainAlignment;
        // The step is segmentSize rounded up to whole units, and is at least one unit. For
        // example, encrypted with a segmentSize of 3,000,000 gives a step of 3,145,728.
        var step = Math.Max(unit, (segmentSize + unit - 1) / unit * unit);
        var planStart = offset / unit * unit;
        // The end is rounded up to a unit but capped at size, so the last segment can be short.
        // For example, plaintext with size 10,000, offset 5,000 and length 100 plans [4096, 8192).
        var planEnd = Math.Min((Math.Min(offset + length, size) + unit - 1) / unit * unit, size);
        var plans = new List<SegmentPlan>();
        for (var plainStart = planStart; plainStart < planEnd; plainStart += step)
        {
            var plainEnd = Math.Min(plainStart + step, planEnd);
            if (encrypted)
            {
                var cipher = ContentLayout.CipherRange(size, plainStart, plainEnd);
                plans.Add(new SegmentPlan(
                    plainStart, plainEnd, cipher.CipherStart, cipher.CipherEnd, cipher.FirstChunk));
            }
            else
            {
                plans.Add(new SegmentPlan(plainStart, plainEnd, plainStart, plainEnd, 0));
            }
        }
        return plans;
    }
}
