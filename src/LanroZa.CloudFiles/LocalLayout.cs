using LanroZa.Core.Store;

namespace LanroZa.CloudFiles;

/// <summary>
/// A sibling that is expected to exist at a location: an entry of the cloud
/// folder, or an upload parked in place. These are tree's identities; expected
/// children always own their names against local junk.
/// </summary>
public readonly record struct ExpectedChild(NodeRecord Node, string LocalName);

/// <summary>An entry of an actual local folder: the name that earlier pass handed out, the identity claim stored there, whatever that is.</summary>
public readonly record struct LocalEntry(string Name, string? NodeId, bool IsFolder);

/// <summary>What a folder step does: keep an entry, rename it, park it out of the way, move it in from another
/// folder, move a foreign entry aside, create a placeholder, or adopt a matching file as the node's.</summary>
public enum FolderStepKind
{
    Keep,
    Rename,
    Park,
    MoveIn,
    RenameLocal,
    Create,
    Adopt,
}

/// <summary>
/// What the local folder is missing: its entry names are the cloud's Windows
/// names. Node names the node to locate by kind, and is null for a park step:
/// those move by NodeId alone.
/// </summary>
public sealed record FolderStep(FolderStepKind Kind, string To, string? From = null,
    NodeRecord? Node = null, string? NodeId = null);

/// <summary>
/// Pure folder reconciliation. Tree names are Windows names, expected
/// children claim theirs, local names squatting on one are foreign junk.
/// Entries already in place are never touched unless their NodeId tag
/// contradicts the tree: a cleanup that renamed a blocked file to its own
/// record's name would make that record's absence rules delete it.
/// </summary>
public static class LocalLayout
{
    public const string ParkPrefix = ".lanroza-moving-";

    public const string StalePrefix = ".lanroza-stale-";

    public static IReadOnlyList<ExpectedChild> Children(IEnumerable<NodeRecord> children)
    {
        // A fixed order of creation time, then ordinal id, gives the same listing the same names
        // on every pass, so siblings sharing a Windows name do not swap names between runs.
        var ordered = children.OrderBy(c => c.CreatedAt).ThenBy(c => c.Id, StringComparer.Ordinal).ToList();
        var names = WindowsNames.AssignSiblings([.. ordered.Select(c => c.Name)]);
        return [.. ordered.Select((child, i) => new ExpectedChild(child, names[i]))];
    }

    public static IReadOnlyList<FolderStep> PlanFolder(
        IReadOnlyList<ExpectedChild> expected, IReadOnlyList<LocalEntry> actual,
        Func<string, string?> locate, Func<LocalEntry, NodeRecord, bool>? isUploadOf = null)
    {
        var steps = new List<FolderStep>();
        // Projected names: the steps are not executed, and the pass has to
        // check free names against what holds them already.
        var byName = new Dictionary<string, LocalEntry>(StringComparer.OrdinalIgnoreCase);
        // Windows names ignore case, so if two local entries differ only by case, the first one
        // listed is the one the plan sees.
        foreach (var e in actual)
            byName.TryAdd(e.Name, e);

        // Every expected name is reserved up front, so foreign files moved aside never take a name
        // that a later child still needs.
        var claimed = new HashSet<string>(expected.Select(e => e.LocalName), StringComparer.OrdinalIgnoreCase);

        foreach (var (node, local) in expected)
        {
            if (byName.TryGetValue(local, out var at))
            {
                if (at.NodeId == node.Id)
                {
                    // It is the same node under a different case, so only the spelling changes and
                    // the entry stays in place.
                    if (!string.Equals(at.Name, local, StringComparison.Ordinal))
                    {
                        steps.Add(new FolderStep(FolderStepKind.Rename, local, at.Name, node));
                        byName[local] = at with { Name = local };
                    }
                    steps.Add(new FolderStep(FolderStepKind.Keep, local, Node: node));

                    continue;
                }
                if (at.NodeId is null && isUploadOf is not null && isUploadOf(at, node))
                {
                    steps.Add(new FolderStep(FolderStepKind.Adopt, at.Name, Node: node));
                    byName[local] = at with { NodeId = node.Id };
                    continue;
                }
                // Whatever it is, it holds a claimed name: foreign data, or a
                // node this folder is received from. Either way it is out of
                // the way before the expected child moves in.
                byName.Remove(local);
                if (at.NodeId is null)
                {
                    // Foreign data, unclaimed by anything this folder knows:
                    // data is never deleted, and no node is coming to this
                    // folder to take the name back.
                    var kept = FreeName(at.Name, n => claimed.Contains(n) || byName.ContainsKey(n));
                    steps.Add(new FolderStep(FolderStepKind.RenameLocal, kept, at.Name));
                    byName[kept] = at with { Name = kept };
                }
                else
                {
                    // A cloud node, displaced for whatever took this name: an
                    // upload parked still identifies it. A renamed node lives
                    // somewhere its own record says; leaving its name free
                    // lets the pass that places it, or confirms it's gone,
                    // settle it within this same change ref.
                    var park = ParkPrefix + at.NodeId;
                    // For example, node id "abc" parks as ".lanroza-moving-abc".
                    steps.Add(new FolderStep(FolderStepKind.Park, park, at.Name, NodeId: at.NodeId));
                    byName[park] = at with { Name = park };
                }
            }

            // A default struct has a null Name, so a null Name means no local entry carries this
            // node's id.
            var elsewhere = byName.Values.FirstOrDefault(e => e.NodeId == node.Id);
            if (elsewhere.Name is not null)
            {
                // Removing the old name frees it for later children and keeps this entry from
                // matching twice.
                byName.Remove(elsewhere.Name);
                steps.Add(new FolderStep(FolderStepKind.Rename, local, elsewhere.Name, node));
            }
            else if (locate(node.Id) is { } from)
            {
                steps.Add(new FolderStep(FolderStepKind.MoveIn, local, from, node));
            }
            else
            {
                steps.Add(new FolderStep(FolderStepKind.Create, local, Node: node));
            }
            // Record the projected result so that later children see this name as held.
            byName[local] = new LocalEntry(local, node.Id, node.IsFolder);
        }
        return steps;
    }

    public static string FreeName(string name, Func<string, bool> taken)
    {
        // Suffixes start at 2, and the loop only ends when taken rejects a candidate.
        for (var n = 2; ; n++)
        {
            var candidate = WindowsNames.WithSuffix(name, n);
            if (!taken(candidate)) return candidate;
        }
    }
}
