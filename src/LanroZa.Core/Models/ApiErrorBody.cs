namespace LanroZa.Core.Models;

/// <summary>
/// Wire shape of non-2xx responses.
/// </summary>
public sealed record ApiErrorBody
{
    public string? Message { get; init; }

    public string? Code { get; init; }

    /// <summary>
    /// Nullable, so a missing value stays distinct from zero remaining.
    /// </summary>
    public int? RemainingToday { get; init; }
}
