/*
 * Storage usage figures; OverLimit is stored separately rather than computed from Used and Limit.
 */
namespace LanroZa.Core.Models;

public sealed record StorageUsage
{
    public long Used { get; init; }

    public long Limit { get; init; }

    public bool OverLimit { get; init; }
}
