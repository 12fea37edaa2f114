namespace LanroZa.CloudFiles;

/// <summary>A finished FETCH_DATA: the range asked for and the range served, the first-byte and total latency,
/// the requesting process and the outcome ("ok", "canceled", "failed: …").</summary>
public sealed record FetchEvent(string Path, string Process, long RequiredOffset, long RequiredLength, long Offset,
    long Length, TimeSpan FirstByte, TimeSpan Elapsed, string Outcome);
