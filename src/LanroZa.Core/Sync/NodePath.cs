namespace LanroZa.Core.Sync;

/// <summary>
/// Plaintext path of a node: the ordered name chain below the drive root (the root itself
/// is the empty path). Names are the tree's — never percent-decoded or normalized here;
/// the drive tree already stores plaintext names (the server only sees encrypted ones).
/// </summary>
public sealed class NodePath : IEquatable<NodePath>
{
    public static NodePath Root { get; } = new([]);

    public NodePath(IEnumerable<string> components) => Components = [.. components];

    public IReadOnlyList<string> Components { get; }

    public bool IsRoot => Components.Count == 0;

    public string Name => IsRoot ? "" : Components[^1];

    /// <summary>
    /// The parent of the root is the root itself, so walking upward stops there instead of
    /// throwing.
    /// </summary>
    public NodePath Parent => IsRoot ? this : new NodePath(Components.Take(Components.Count - 1));

    public NodePath Append(string name) => new(Components.Append(name));

    /// <summary>
    /// The root joins to the empty string.
    /// </summary>
    public string Join(char separator) => string.Join(separator, Components);

    public override string ToString() => Join('/');

    /// <summary>
    /// Comparison is ordinal and case-sensitive. GetHashCode uses the same comparer so equal paths
    /// hash alike.
    /// </summary>
    public bool Equals(NodePath? other) =>
        other is not null && Components.SequenceEqual(other.Components, StringComparer.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as NodePath);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (string component in Components)
        {
            hash.Add(component, StringComparer.Ordinal);
        }

        return hash.ToHashCode();
    }
}
