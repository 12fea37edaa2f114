using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace LanroZa.CloudFiles;

/// <summary>
/// The CfApi available without a Storage Provider registration: creating placeholders, converting
/// existing files, reading and changing their state, managing pins, reverting. None of these take
/// a connection key.
/// </summary>
public static partial class Placeholders
{
    // File attributes that cloud files carry (FILE_ATTRIBUTE_PINNED and related).
    public const uint FileAttributePinned = 0x00080000u;
    public const uint FileAttributeUnpinned = 0x00100000u;
    public const uint FileAttributeRecallOnOpen = 0x00040000u;
    public const uint FileAttributeRecallOnDataAccess = 0x00400000u;

    // Win32 error codes, compared as HRESULTs with the Result of each entry after CfCreatePlaceholders
    // (ERROR_FILE_EXISTS / ERROR_ALREADY_EXISTS).
    private const int ErrorFileExists = 80;
    private const int ErrorAlreadyExists = 183;
    private const int ErrorMoreData = 234;
    private const int ErrorNotACloudFile = 376;

    /// <summary>
    /// Create the entries as placeholders inside an existing directory.
    /// Returns the number created; entries that already exist are skipped.
    /// </summary>
    public static unsafe int Create(string directory, IReadOnlyList<PlaceholderItem> items)
    {
        // An empty list returns 0 without calling CfCreatePlaceholders.
        if (items.Count == 0)
        {
            return 0;
        }

        var infos = new CF_PLACEHOLDER_CREATE_INFO[items.Count];
        // Each item pins two objects, its name and its identity, so the capacity is twice the item
        // count.
        var pinned = new List<GCHandle>(items.Count * 2);
        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // The appended NUL ends the name for the native side, which reads RelativeFileName
                // as a NUL-terminated wide string.
                var name = GCHandle.Alloc(item.Name + '\0', GCHandleType.Pinned);
                // The identity bytes stay pinned until the finally block, so the address stored in
                // FileIdentity remains valid through the native call.
                var identity = GCHandle.Alloc(item.Identity, GCHandleType.Pinned);
                pinned.Add(name);
                pinned.Add(identity);
                // Every entry is created already marked in sync. Folders are created with
                // on-demand population disabled.
                infos[i] = new CF_PLACEHOLDER_CREATE_INFO
                {
                    RelativeFileName = new((char*)name.AddrOfPinnedObject()),
                    FileIdentity = (void*)identity.AddrOfPinnedObject(),
                    FileIdentityLength = (uint)item.Identity.Length,
                    Flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC
                          | (item.IsFolder ? CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION : 0),
                    FsMetadata = Metadata(item.IsFolder, item.Size, item.Created, item.Modified)
                };
            }

            uint processed;
            HRESULT hr;
            // The directory string and the info array are pinned only for the call; the system
            // writes each entry's Result back into the array.
            fixed (char* directoryNative = directory)
            fixed (CF_PLACEHOLDER_CREATE_INFO* pinnedInfos = infos)
            {
                hr = PInvoke.CfCreatePlaceholders(new(directoryNative), pinnedInfos, (uint)infos.Length,
                    CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE, &processed);
            }

            // When nothing was processed and no entry reports its own failure, the call's result is
            // the error for the whole operation.
            if (hr.Failed && processed == 0 && infos.All(info => info.Result.Succeeded))
            {
                ThrowIfFailed(hr, $"CfCreatePlaceholders {directory}");
            }

            var created = 0;
            // Only the first `processed` entries are examined, so entries beyond that count are
            // neither counted nor reported.
            for (var i = 0; i < processed; i++)
            {
                var result = infos[i].Result;
                if (result.Succeeded)
                {
                    created++;
                }
                else if (result != HResultFromWin32(ErrorFileExists) && result != HResultFromWin32(ErrorAlreadyExists))
                {
                    // The first other failure throws; placeholders created before it stay on disk.
                    throw new Win32Exception(result.Value, $"Creating placeholder {Path.Combine(directory, items[i].Name)} failed: 0x{result.Value:X8}");
                }
            }

            return created;
        }
        finally
        {
            // Every handle allocated so far is freed, including when an allocation, the call or a
            // result check throws.
            foreach (var handle in pinned)
            {
                handle.Free();
            }
        }
    }

    /// <summary>Report the placeholder state of a file or directory; raises when it isn't a cloud file.</summary>
    public static PlaceholderState Inspect(string path) =>
        TryInspect(path) ?? throw new IOException($"{path} is not a cloud placeholder");

    /// <summary>
    /// The placeholder state of a file or directory, or null when it is missing or not a cloud file. The
    /// attributes come with the pin state; the rest, with the identity, from the placeholder's standard info.
    /// </summary>
    public static unsafe PlaceholderState? TryInspect(string path)
    {
        using var handle = TryOpen(path, write: false);
        if (handle is null)
        {
            return null;
        }

        FILE_ATTRIBUTE_TAG_INFO tag;
        if (!PInvoke.GetFileInformationByHandleEx(Handle(handle), FILE_INFO_BY_HANDLE_CLASS.FileAttributeTagInfo,
                &tag, (uint)sizeof(FILE_ATTRIBUTE_TAG_INFO)))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"GetFileInformationByHandleEx {path}");
        }

        // Room for the largest identity a placeholder can hold (4 KiB).
        var identityOffset = (int)Marshal.OffsetOf<CF_PLACEHOLDER_STANDARD_INFO>(nameof(CF_PLACEHOLDER_STANDARD_INFO.FileIdentity));
        var buffer = new byte[identityOffset + 4096];
        fixed (byte* pinnedBuffer = buffer)
        {
            uint returned;
            var hr = PInvoke.CfGetPlaceholderInfo(Handle(handle), CF_PLACEHOLDER_INFO_CLASS.CF_PLACEHOLDER_INFO_STANDARD,
                pinnedBuffer, (uint)buffer.Length, &returned);
            if (hr == HResultFromWin32(ErrorNotACloudFile))
            {
                return null;
            }
            ThrowIfFailed(hr, $"CfGetPlaceholderInfo {path}");

            var info = (CF_PLACEHOLDER_STANDARD_INFO*)pinnedBuffer;
            var identity = buffer.AsSpan(identityOffset, (int)info->FileIdentityLength).ToArray();
            return new PlaceholderState((FileAttributes)tag.FileAttributes, info->OnDiskDataSize, info->ValidatedDataSize,
                info->ModifiedDataSize, (tag.FileAttributes & FileAttributePinned) != 0,
                (tag.FileAttributes & FileAttributeUnpinned) != 0,
                info->InSyncState == CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC, identity);
        }
    }

    /// <summary>The ranges of the file that are stored locally.</summary>
    public static unsafe IReadOnlyList<(long Offset, long Length)> OnDiskRanges(string path)
    {
        using var handle = Open(path, write: false);
        // Room for 1024 ranges; when more exist, ERROR_MORE_DATA is tolerated and only those that
        // fit are returned.
        var ranges = new CF_FILE_RANGE[1024];
        uint returned;
        fixed (CF_FILE_RANGE* pinnedRanges = ranges)
        {
            // Offset 0 with length -1 asks for the whole file.
            var hr = PInvoke.CfGetPlaceholderRangeInfo(Handle(handle), CF_PLACEHOLDER_RANGE_INFO_CLASS.CF_PLACEHOLDER_RANGE_INFO_ONDISK,
                0, -1, pinnedRanges, (uint)(ranges.Length * sizeof(CF_FILE_RANGE)), &returned);

            if (hr.Failed && hr != HResultFromWin32(ErrorMoreData))
            {
                ThrowIfFailed(hr, $"CfGetPlaceholderRangeInfo {path}");
            }
        }

        // `returned` is a byte count, so it is divided by the entry size to get the number of
        // ranges filled.
        var count = (int)(returned / (uint)sizeof(CF_FILE_RANGE));
        return [.. from r in ranges.Take(count) select (r.StartingOffset, r.Length)];
    }

    /// <summary>
    /// Set the pin state of a file or a directory (CfSetPinState). <c>pinned</c>: true = pinned,
    /// false = unpinned, null = unspecified. Recurse applies to the whole subtree; without it only
    /// the item itself changes.
    /// </summary>
    public static unsafe void SetPinState(string path, bool? pinned, bool recurse = false)
    {
        using var handle = Open(path, write: true);
        var state = pinned == true
            ? CF_PIN_STATE.CF_PIN_STATE_PINNED
            : pinned == false
                ? CF_PIN_STATE.CF_PIN_STATE_UNPINNED
                : CF_PIN_STATE.CF_PIN_STATE_UNSPECIFIED;
        ThrowIfFailed(PInvoke.CfSetPinState(Handle(handle), state,
            recurse ? CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE : CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE, (NativeOverlapped*)0),
            $"CfSetPinState {path}");
    }

    /// <summary>Fetch a placeholder's full content now, with the OS doing the byte movement (CfHydratePlaceholder).</summary>
    public static unsafe void Hydrate(string path)
    {
        using var handle = Open(path, write: false);
        // Offset 0 and length -1 cover the whole file, and with no OVERLAPPED the call returns
        // only when it completes.
        ThrowIfFailed(PInvoke.CfHydratePlaceholder(Handle(handle), 0, -1, CF_HYDRATE_FLAGS.CF_HYDRATE_FLAG_NONE, (NativeOverlapped*)0),
            $"CfHydratePlaceholder {path}");
    }

    /// <summary>Free a placeholder's local content again (CfDehydratePlaceholder); the whole file when the range is left at 0/-1.</summary>
    public static unsafe void Dehydrate(string path, long offset = 0, long length = -1)
    {
        using var handle = Open(path, write: true);
        ThrowIfFailed(PInvoke.CfDehydratePlaceholder(Handle(handle), offset, length, CF_DEHYDRATE_FLAGS.CF_DEHYDRATE_FLAG_NONE, (NativeOverlapped*)0),
            $"CfDehydratePlaceholder {path}");
    }

    /// <summary>
    /// Turn an existing file into a placeholder (CfConvertToPlaceholder), optionally marking it in sync
    /// and freeing its local content.
    /// </summary>
    public static unsafe void Convert(string path, byte[] identity, bool dehydrate = false, bool markInSync = true)
    {
        using var handle = Open(path, write: true);
        fixed (byte* identityNative = identity)
        {
            var flags = (markInSync ? CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC : 0)
                      | (dehydrate ? CF_CONVERT_FLAGS.CF_CONVERT_FLAG_DEHYDRATE : 0);
            ThrowIfFailed(PInvoke.CfConvertToPlaceholder(Handle(handle), identityNative, (uint)identity.Length, flags, null, null),
                $"CfConvertToPlaceholder {path}");
        }
    }

    /// <summary>
    /// Update a placeholder's file identity, size and timestamps (CfUpdatePlaceholder); with
    /// <paramref name="dehydrate"/> the change also frees the local content of a file.
    /// CF_UPDATE_FLAG_MARK_IN_SYNC is always included.
    /// </summary>
    public static unsafe void Update(string path, byte[] identity, bool isFolder, long size, DateTimeOffset created, DateTimeOffset modified, bool dehydrate)
    {
        using var handle = Open(path, write: true);
        var metadata = Metadata(isFolder, size, created, modified);
        fixed (byte* identityNative = identity)
        {
            // The dehydrate flag is only added for files; for a folder the request is dropped.
            var flags = CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC
                      | (dehydrate && !isFolder ? CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE : 0);
            // No dehydrate ranges are passed (null with count 0), and there is no USN or
            // OVERLAPPED.
            ThrowIfFailed(PInvoke.CfUpdatePlaceholder(Handle(handle), &metadata, identityNative, (uint)identity.Length,
                null, 0, flags, null, null), $"CfUpdatePlaceholder {path}");
        }
    }

    /// <summary>Replace the file identity of a placeholder without touching its content (CfUpdatePlaceholder with a null metadata block).</summary>
    public static unsafe void UpdateIdentity(string path, byte[] identity)
    {
        using var handle = Open(path, write: true);
        fixed (byte* identityNative = identity)
        {
            // A null metadata block leaves size and timestamps as they are, and with no flags the
            // in-sync state is not set by this call.
            ThrowIfFailed(PInvoke.CfUpdatePlaceholder(Handle(handle), null, identityNative, (uint)identity.Length,
                null, 0, CF_UPDATE_FLAGS.CF_UPDATE_FLAG_NONE, null, null), $"CfUpdatePlaceholder {path}");
        }
    }

    /// <summary>Set or clear the in-sync state of a cloud file (CfSetInSyncState).</summary>
    public static unsafe void SetInSync(string path, bool inSync = true)
    {
        using var handle = Open(path, write: true);
        var state = inSync ? CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC : CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_IN_SYNC;
        ThrowIfFailed(PInvoke.CfSetInSyncState(Handle(handle), state, CF_SET_IN_SYNC_FLAGS.CF_SET_IN_SYNC_FLAG_NONE, null),
            $"CfSetInSyncState {path}");
    }

    /// <summary>Convert a placeholder back to a plain file, keeping its content (CfRevertPlaceholder).</summary>
    public static unsafe void Revert(string path)
    {
        using var handle = Open(path, write: true);
        ThrowIfFailed(PInvoke.CfRevertPlaceholder(Handle(handle), CF_REVERT_FLAGS.CF_REVERT_FLAG_NONE, (NativeOverlapped*)0),
            $"CfRevertPlaceholder {path}");
    }

    /// <summary>Report the placeholder state of a file or directory by name; raises when the path doesn't exist.</summary>
    public static unsafe string State(string path)
    {
        using var handle = Open(path, write: false);
        FILE_ATTRIBUTE_TAG_INFO info;
        if (!PInvoke.GetFileInformationByHandleEx(Handle(handle), FILE_INFO_BY_HANDLE_CLASS.FileAttributeTagInfo,
                &info, (uint)sizeof(FILE_ATTRIBUTE_TAG_INFO)))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"GetFileInformationByHandleEx {path}");
        }
        // Derives the placeholder state from the attributes and reparse tag read above.
        var state = PInvoke.CfGetPlaceholderStateFromFileInfo(&info, FILE_INFO_BY_HANDLE_CLASS.FileAttributeTagInfo);
        return $"{state} (attributes 0x{info.FileAttributes:X8}, reparse tag 0x{info.ReparseTag:X8})";
    }

    public static unsafe string PlatformVersion()
    {
        CF_PLATFORM_INFO info;
        ThrowIfFailed(PInvoke.CfGetPlatformInfo(&info), "CfGetPlatformInfo");
        return $"build {info.BuildNumber} revision {info.RevisionNumber} integration 0x{info.IntegrationNumber:X}";
    }

    internal static void ThrowIfFailed(HRESULT hr, string what)
    {
        if (hr.Failed)
        {
            // The low 16 bits of a Win32-facility HRESULT are the Win32 code, e.g. 0x80070005
            // gives 5 for the message lookup.
            throw new Win32Exception(hr.Value, $"{what} failed: 0x{hr.Value:X8} {Marshal.GetPInvokeErrorMessage(hr.Value & 0xFFFF)}");
        }
    }

    /// <summary>
    /// Folders always get size 0. The change, write and access times all take the modified value;
    /// only creation time uses `created`.
    /// </summary>
    private static CF_FS_METADATA Metadata(bool isFolder, long size, DateTimeOffset created, DateTimeOffset modified) => new()
    {
        FileSize = isFolder ? 0 : size,
        BasicInfo = new()
        {
            CreationTime = created.ToFileTime(),
            LastWriteTime = modified.ToFileTime(),
            ChangeTime = modified.ToFileTime(),
            LastAccessTime = modified.ToFileTime(),
            FileAttributes = isFolder ? (uint)FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_DIRECTORY : (uint)FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL
        }
    };

    /// <summary>
    /// Builds a Win32-facility HRESULT, e.g. 183 becomes 0x800700B7 and 80 becomes 0x80070050.
    /// </summary>
    private static HRESULT HResultFromWin32(int error) => new(unchecked((int)0x80070000) | error);

    /// <summary>
    /// The raw handle stays owned by the SafeFileHandle, which must not be disposed before the
    /// native call returns.
    /// </summary>
    private static HANDLE Handle(SafeFileHandle handle) => new(handle.DangerousGetHandle());

    private static SafeFileHandle Open(string path, bool write) =>
        TryOpen(path, write) ?? throw new FileNotFoundException($"{path} not found", path);

    /// <summary>
    /// Open the entry itself (directories allowed); null when it isn't there.
    /// </summary>
    private static unsafe SafeFileHandle? TryOpen(string path, bool write)
    {
        // Read handles get only FILE_READ_ATTRIBUTES. Write handles add FILE_WRITE_ATTRIBUTES and
        // WRITE_DAC.
        var access = (uint)(FILE_ACCESS_RIGHTS.FILE_READ_ATTRIBUTES
            | (write ? FILE_ACCESS_RIGHTS.FILE_WRITE_ATTRIBUTES | FILE_ACCESS_RIGHTS.WRITE_DAC : 0));
        HANDLE raw;
        fixed (char* pathNative = path)
        {
            // Sharing all modes avoids conflicts with handles others already hold, and backup
            // semantics is required to open a directory.
            raw = PInvoke.CreateFile(new(pathNative), access,
                FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE | FILE_SHARE_MODE.FILE_SHARE_DELETE,
                null, FILE_CREATION_DISPOSITION.OPEN_EXISTING,
                FILE_FLAGS_AND_ATTRIBUTES.FILE_FLAG_BACKUP_SEMANTICS,
                HANDLE.Null);
        }

        var value = (nint)raw.Value;
        // A failed CreateFile returns INVALID_HANDLE_VALUE (-1); 0 is rejected as well.
        if (value == -1 || value == 0)
        {
            var error = Marshal.GetLastPInvokeError();
            // Only a missing file or path yields null; any other error, such as access denied,
            // throws.
            if (error == 2 /*ERROR_FILE_NOT_FOUND*/ || error == 3 /*ERROR_PATH_NOT_FOUND*/)
            {
                return null;
            }
            throw new Win32Exception(error, $"Opening {path} failed");
        }

        // The SafeFileHandle takes ownership, so disposing it closes the handle.
        return new((IntPtr)raw, ownsHandle: true);
    }
}
