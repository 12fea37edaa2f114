using LanroZa.Core.Store;

namespace LanroZa.Desktop;

/// <summary>
/// Result from search
/// </summary>
public sealed record SearchResult(NodeRecord Node, string Location);
