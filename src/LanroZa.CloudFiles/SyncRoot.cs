using Windows.Storage;
using Windows.Storage.Provider;

namespace LanroZa.CloudFiles;

/// <summary>
/// Registration of a folder as a cloud provider's sync root, by id <c>prefix!account</c>.
/// </summary>
public static class SyncRoot
{
    /// <summary>Ends the provider segment, so one prefix never matches another that starts with it.</summary>
    const char Separator = '!';

    public static string IdFor(string prefix, string userId) => prefix + Separator + userId;

    /// <summary>Registers the folder (created when missing) as a sync root; registering again updates it.</summary>
    public static async Task RegisterAsync(SyncRootOptions options)
    {
        Directory.CreateDirectory(options.Path);
        var folder = await StorageFolder.GetFolderFromPathAsync(options.Path);
        StorageProviderSyncRootManager.Register(new StorageProviderSyncRootInfo
        {
            Id = options.Id,
            Path = folder,
            DisplayNameResource = options.DisplayName,
            IconResource = options.IconResource,
            Version = options.Version,
            HydrationPolicy = options.Hydration,
            HydrationPolicyModifier = options.Modifiers,
            // Folders are created whole, never populated on demand.
            PopulationPolicy = StorageProviderPopulationPolicy.AlwaysFull,
        });
    }

    /// <summary>Unregisters the sync root when it is registered, then deletes the folder with its contents when
    /// asked to.</summary>
    public static void Unregister(string id, string path, bool deleteContents)
    {
        if (StorageProviderSyncRootManager.GetCurrentSyncRoots().Any(root => root.Id == id))
            StorageProviderSyncRootManager.Unregister(id);
        if (deleteContents && Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    /// <summary>Unregisters every sync root of the provider <paramref name="prefix"/>, leaving their folders.</summary>
    public static void UnregisterAll(string prefix)
    {
        foreach (var root in StorageProviderSyncRootManager.GetCurrentSyncRoots())
            if (root.Id.StartsWith(prefix + Separator, StringComparison.Ordinal))
                StorageProviderSyncRootManager.Unregister(root.Id);
    }
}
