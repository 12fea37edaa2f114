namespace LanroZa.Core.Uploads;

/// <summary>How hard the uploader pushes. The limit is read before every part, so a changed setting applies at once.</summary>
public sealed record UploaderOptions
{
    public int MaxConcurrentParts { get; init; } = 4;
    public int PartRetries { get; init; } = 3;
    public TimeSpan RetryBaseDelay { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>Bytes per second across all parts; zero or less is unlimited.</summary>
    public Func<long> UploadLimitBytesPerSecond { get; init; } = () => 0;
}
