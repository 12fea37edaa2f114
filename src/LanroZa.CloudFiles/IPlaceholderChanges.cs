namespace LanroZa.CloudFiles;

/// <summary>
/// The user's deletes and renames of placeholders, as the provider hears of them: asked before, so the server can
/// follow first, and told after.
/// </summary>
public interface IPlaceholderChanges
{
    /// <summary>A placeholder is about to be deleted; <see langword="false"/> refuses the delete.</summary>
    Task<bool> DeletingAsync(string path, PlaceholderNode node, bool isFolder);

    /// <summary>A placeholder is about to be renamed or moved; a <see langword="null"/> target leaves the sync
    /// root. <see langword="false"/> refuses the rename.</summary>
    Task<bool> RenamingAsync(string path, string? targetPath, PlaceholderNode node, bool isFolder);

    /// <summary>A delete went through.</summary>
    void Deleted(string path);

    /// <summary>A rename or move went through.</summary>
    void Renamed(string path, string targetPath);
}
