/*
 * Checks LocalLayout.PlanFolder for one root folder: seven expected children are compared against
 * five local entries. Each step is printed as kind, target and source, so the whole plan is
 * compared as one ordered list.
 */
using LanroZa.CloudFiles;
using LanroZa.Core.Models;
using LanroZa.Core.Store;

namespace LanroZa.Tests.CloudFiles;

/// <summary>How one folder's local entries are brought in line with the store's children.</summary>
public sealed class LocalLayoutTests
{
    [Fact]
    public void PlanFolder_KeepsRenamesMovesInCreatesAdoptsAndMovesAsideWhatHoldsAClaimedName()
    {
        var expected = LocalLayout.Children([
            File("a", "Report.txt", 1), File("b", "photo.jpg", 2), File("c", "notes.txt", 3), File("d", "new.txt", 4),
            File("e", "upload.bin", 5), File("f", "taken.txt", 6), File("g", "REPORT.txt", 7),
        ]);
        LocalEntry[] local =
        [
            new("report.TXT", "a", false), new("pic.jpg", "b", false), new("new.txt", "z", false),
            new("upload.bin", null, false), new("taken.txt", null, false),
        ];

        // The lookup places node c at docs/notes.txt, so it is moved in. The adopt test accepts
        // only upload.bin as node e.
        var steps = LocalLayout.PlanFolder(expected, local, id => id == "c" ? "docs/notes.txt" : null,
            (entry, node) => entry.Name == "upload.bin" && node.Id == "e");

        // new.txt belongs to node z, not d, so it is parked under a temporary name before d is
        // created. taken.txt has no node, so it is renamed aside. REPORT.txt, created later, gets
        // a (2) name because Report.txt already claims it with case ignored.
        Assert.Equal(
        [
            "Rename Report.txt <- report.TXT", "Keep Report.txt", "Rename photo.jpg <- pic.jpg",
            "MoveIn notes.txt <- docs/notes.txt", "Park .lanroza-moving-z <- new.txt", "Create new.txt",
            "Adopt upload.bin", "RenameLocal taken (2).txt <- taken.txt", "Create taken.txt", "Create REPORT (2).txt",
        ], steps.Select(s => $"{s.Kind} {s.To}" + (s.From is null ? "" : " <- " + s.From)));
    }

    private static NodeRecord File(string id, string name, int order) => new()
    {
        Id = id, ParentId = NodeRecord.RootId, Name = name, Type = DriveNodeType.File,
        CreatedAt = DateTimeOffset.UnixEpoch.AddMinutes(order),
    };
}
