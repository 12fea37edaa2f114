using Windows.Storage.Provider;

namespace LanroZa.CloudFiles;

/// <summary>
/// The parameters of registering a folder as a cloud provider's Sync Root.
/// </summary>
public sealed record SyncRootOptions
{
    /// <summary>The provider-root folder.</summary>
    public required string Path { get; init; }
    /// <summary>Account id segment of the sync root id.</summary>
    public required string UserId { get; init; }
    /// <summary>Provider id segment of the sync root id.</summary>
    public string IdPrefix { get; init; } = "LanroZa";
    /// <summary>Shown in the explorer navigation pane.</summary>
    public string DisplayName { get; init; } = "LanroZa";
    /// <summary>Explorer icon ("path.dll,-resourceId" form).</summary>
    public string IconResource { get; init; } = "%SystemRoot%\\system32\\imageres.dll,-1043";
    public string Version { get; init; } = "1.0";
    /// <summary>
    /// Progressive hydration is the default policy.
    /// </summary>
    public StorageProviderHydrationPolicy Hydration { get; init; } = StorageProviderHydrationPolicy.Progressive;
    /// <summary>
    /// By default, the system is allowed to dehydrate files on its own.
    /// </summary>
    public StorageProviderHydrationPolicyModifier Modifiers { get; init; } = StorageProviderHydrationPolicyModifier.AutoDehydrationAllowed;

    /// <summary>The combined sync root id.</summary>
    public string Id => SyncRoot.IdFor(IdPrefix, UserId);
}
