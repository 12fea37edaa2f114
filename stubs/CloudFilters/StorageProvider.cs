// Stand-in for the WinRT sync root registration (Windows.Storage.StorageFolder and
// Windows.Storage.Provider.StorageProviderSyncRootManager with its info and policy enums). On Windows these come
// from the Windows SDK projection; here the registrations live in this process, and CfConnectSyncRoot accepts
// only a registered root.
using System.Collections.Concurrent;
using Windows.Win32.Storage.CloudFilters;

namespace Windows.Storage
{
    /// <summary>A folder the sync root manager is given.</summary>
    public interface IStorageFolder
    {
        string Path { get; }
    }

    public sealed class StorageFolder : IStorageFolder
    {
        StorageFolder(string path) => Path = path;

        public string Path { get; }

        /// <summary>The folder at <paramref name="path"/>; fails when it does not exist.</summary>
        public static Task<StorageFolder> GetFolderFromPathAsync(string path) => Directory.Exists(path)
            ? Task.FromResult(new StorageFolder(System.IO.Path.GetFullPath(path)))
            : Task.FromException<StorageFolder>(new FileNotFoundException($"{path} not found", path));
    }
}

namespace Windows.Storage.Provider
{
    public enum StorageProviderHydrationPolicy
    {
        Partial = 0,
        Progressive = 1,
        Full = 2,
        AlwaysFull = 3,
    }

    [Flags]
    public enum StorageProviderHydrationPolicyModifier : uint
    {
        None = 0,
        ValidationRequired = 1,
        StreamingAllowed = 2,
        AutoDehydrationAllowed = 4,
        AllowFullRestartHydration = 8,
    }

    public enum StorageProviderPopulationPolicy
    {
        Full = 1,
        AlwaysFull = 2,
    }

    public sealed class StorageProviderSyncRootInfo
    {
        public string Id { get; set; } = "";
        public IStorageFolder? Path { get; set; }
        public string DisplayNameResource { get; set; } = "";
        public string IconResource { get; set; } = "";
        public string Version { get; set; } = "";
        public StorageProviderHydrationPolicy HydrationPolicy { get; set; }
        public StorageProviderHydrationPolicyModifier HydrationPolicyModifier { get; set; }
        public StorageProviderPopulationPolicy PopulationPolicy { get; set; }
    }

    /// <summary>The sync roots registered by this process.</summary>
    public static class StorageProviderSyncRootManager
    {
        static readonly ConcurrentDictionary<string, StorageProviderSyncRootInfo> Roots = new(StringComparer.Ordinal);

        /// <summary>Registers (or updates) a sync root; its folder becomes the placeholder root.</summary>
        public static void Register(StorageProviderSyncRootInfo info)
        {
            if (info.Path is null || !Directory.Exists(info.Path.Path))
                throw new ArgumentException("The sync root folder does not exist.", nameof(info));
            if (string.IsNullOrEmpty(info.Id))
                throw new ArgumentException("A sync root needs an id.", nameof(info));
            Engine.MarkSyncRoot(info.Path.Path);
            Roots[info.Id] = info;
        }

        /// <summary>Removes a registration; an unknown id fails as it does on Windows.</summary>
        public static void Unregister(string id)
        {
            if (!Roots.TryRemove(id, out var info))
                throw new ArgumentException($"Sync root {id} is not registered.", nameof(id));
            Engine.ForgetSyncRoot(info.Path!.Path);
        }

        public static IReadOnlyList<StorageProviderSyncRootInfo> GetCurrentSyncRoots() => [.. Roots.Values];

        internal static bool IsRegistered(string path) =>
            Roots.Values.Any(r => string.Equals(r.Path?.Path, path, StringComparison.Ordinal));
    }
}
