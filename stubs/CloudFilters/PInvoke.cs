// Stand-in for the Windows.Win32.PInvoke functions that CsWin32 generates on Windows for the cloud files
// provider (cldapi.dll and kernel32 CreateFile / GetFileInformationByHandleEx), with the signatures the call
// sites use. Handles are file descriptors; the work is done by Engine.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32;

internal static unsafe partial class PInvoke
{
    /// <summary>Opens the file or directory for its attributes; on failure returns -1 and sets the last error
    /// (2 file not found, 3 path not found).</summary>
    public static HANDLE CreateFile(PCWSTR lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode,
        SECURITY_ATTRIBUTES* lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition,
        FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, HANDLE hTemplateFile)
    {
        var path = lpFileName.ToString();
        // Unlike Windows, this stub ignores the requested access, share mode, creation disposition
        // and flags: it only opens an existing path read-only, never creates one, and opens
        // directories without needing a backup-semantics flag.
        var fd = Native.Open(path, Native.O_RDONLY | Native.O_CLOEXEC);
        if (fd >= 0)
        {
            Marshal.SetLastPInvokeError(0);
            return new HANDLE(fd);
        }
        var error = Marshal.GetLastPInvokeError() switch
        {
            Native.ENOENT => Directory.Exists(Path.GetDirectoryName(path)) ? 2 : 3,
            Native.ENOTDIR => 3,
            Native.EACCES => 5,
            _ => 31,
        };
        Marshal.SetLastPInvokeError(error);
        return new HANDLE(-1);
    }

    public static bool GetFileInformationByHandleEx(HANDLE hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass,
        void* lpFileInformation, uint dwBufferSize)
    {
        // Windows accepts many information classes here; this stub accepts only
        // FileAttributeTagInfo and fails on every other class.
        if (FileInformationClass != FILE_INFO_BY_HANDLE_CLASS.FileAttributeTagInfo
            || dwBufferSize < sizeof(FILE_ATTRIBUTE_TAG_INFO))
        {
            Marshal.SetLastPInvokeError(87);
            return false;
        }
        if (!Engine.AttributeTag(hFile, out var attributes, out var tag))
        {
            Marshal.SetLastPInvokeError(6);
            return false;
        }
        *(FILE_ATTRIBUTE_TAG_INFO*)lpFileInformation = new FILE_ATTRIBUTE_TAG_INFO { FileAttributes = attributes, ReparseTag = tag };
        Marshal.SetLastPInvokeError(0);
        return true;
    }

    public static CF_PLACEHOLDER_STATE CfGetPlaceholderStateFromFileInfo(void* InfoBuffer, FILE_INFO_BY_HANDLE_CLASS InfoClass)
    {
        if (InfoClass != FILE_INFO_BY_HANDLE_CLASS.FileAttributeTagInfo) return CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_INVALID;
        var info = (FILE_ATTRIBUTE_TAG_INFO*)InfoBuffer;
        if (info->ReparseTag != 0x9000001A) return CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NO_STATES;
        return CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PLACEHOLDER
            | ((info->FileAttributes & 0x400000) != 0 ? CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK : 0);
    }

    public static HRESULT CfGetPlatformInfo(CF_PLATFORM_INFO* PlatformVersion)
    {
        // Windows reports the cloud filter platform's own version; this stub fills the fields from
        // the running OS version and packs its major and minor numbers into the integration
        // number.
        var version = Environment.OSVersion.Version;
        *PlatformVersion = new CF_PLATFORM_INFO
        {
            BuildNumber = (uint)Math.Max(0, version.Build),
            RevisionNumber = (uint)Math.Max(0, version.Revision),
            IntegrationNumber = (uint)version.Major << 8 | (uint)version.Minor,
        };
        return HRESULT.S_OK;
    }

    public static HRESULT CfConnectSyncRoot(PCWSTR SyncRootPath, CF_CALLBACK_REGISTRATION* CallbackTable,
        void* CallbackContext, CF_CONNECT_FLAGS ConnectFlags, CF_CONNECTION_KEY* ConnectionKey)
        => Engine.Connect(SyncRootPath.ToString(), CallbackTable, CallbackContext, ConnectFlags, ConnectionKey);

    public static HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY ConnectionKey) => Engine.Disconnect(ConnectionKey.Internal);

    /// <summary>
    /// The provider status is ignored here, whereas Windows records it for the connection.
    /// </summary>
    public static HRESULT CfUpdateSyncProviderStatus(CF_CONNECTION_KEY ConnectionKey, CF_SYNC_PROVIDER_STATUS ProviderStatus)
        => Engine.Report(ConnectionKey.Internal);

    public static HRESULT CfReportProviderProgress(CF_CONNECTION_KEY ConnectionKey, long TransferKey, long ProviderProgressTotal,
        long ProviderProgressCompleted) => Engine.Report(ConnectionKey.Internal);

    public static HRESULT CfExecute(CF_OPERATION_INFO* OpInfo, CF_OPERATION_PARAMETERS* OpParams) => Engine.Execute(OpInfo, OpParams);

    public static HRESULT CfCreatePlaceholders(PCWSTR BaseDirectoryPath, CF_PLACEHOLDER_CREATE_INFO* PlaceholderArray,
        uint PlaceholderCount, CF_CREATE_FLAGS CreateFlags, uint* EntriesProcessed)
        => Engine.Create(BaseDirectoryPath.ToString(), PlaceholderArray, PlaceholderCount, EntriesProcessed);

    /// <summary>
    /// Windows also answers the basic info class; this stub returns an invalid-parameter error for
    /// anything but standard info.
    /// </summary>
    public static HRESULT CfGetPlaceholderInfo(HANDLE FileHandle, CF_PLACEHOLDER_INFO_CLASS InfoClass, void* InfoBuffer,
        uint InfoBufferLength, uint* ReturnedLength)
        => InfoClass == CF_PLACEHOLDER_INFO_CLASS.CF_PLACEHOLDER_INFO_STANDARD
            ? Engine.Info(FileHandle, (CF_PLACEHOLDER_STANDARD_INFO*)InfoBuffer, InfoBufferLength, ReturnedLength)
            : Engine.Win32(Engine.ErrorInvalidParameter);

    /// <summary>
    /// Windows also answers the validated and modified range classes; this stub answers only
    /// on-disk ranges.
    /// </summary>
    public static HRESULT CfGetPlaceholderRangeInfo(HANDLE FileHandle, CF_PLACEHOLDER_RANGE_INFO_CLASS InfoClass, long StartingOffset,
        long Length, void* InfoBuffer, uint InfoBufferLength, uint* ReturnedLength)
        => InfoClass == CF_PLACEHOLDER_RANGE_INFO_CLASS.CF_PLACEHOLDER_RANGE_INFO_ONDISK
            ? Engine.Ranges(FileHandle, StartingOffset, Length, (CF_FILE_RANGE*)InfoBuffer, InfoBufferLength, ReturnedLength)
            : Engine.Win32(Engine.ErrorInvalidParameter);

    public static HRESULT CfSetPinState(HANDLE FileHandle, CF_PIN_STATE PinState, CF_SET_PIN_FLAGS PinFlags,
        NativeOverlapped* Overlapped) => Engine.SetPin(FileHandle, PinState, PinFlags);

    public static HRESULT CfHydratePlaceholder(HANDLE FileHandle, long StartingOffset, long Length, CF_HYDRATE_FLAGS HydrateFlags,
        NativeOverlapped* Overlapped) => Engine.Hydrate(FileHandle, StartingOffset, Length);

    public static HRESULT CfDehydratePlaceholder(HANDLE FileHandle, long StartingOffset, long Length,
        CF_DEHYDRATE_FLAGS DehydrateFlags, NativeOverlapped* Overlapped) => Engine.Dehydrate(FileHandle, StartingOffset, Length);

    public static HRESULT CfConvertToPlaceholder(HANDLE FileHandle, void* FileIdentity, uint FileIdentityLength,
        CF_CONVERT_FLAGS ConvertFlags, long* ConvertUsn, NativeOverlapped* Overlapped)
        => Engine.Convert(FileHandle, FileIdentity, FileIdentityLength, ConvertFlags);

    /// <summary>
    /// Unlike Windows, this stub ignores the dehydrate ranges and never writes the update USN.
    /// </summary>
    public static HRESULT CfUpdatePlaceholder(HANDLE FileHandle, CF_FS_METADATA* FsMetadata, void* FileIdentity,
        uint FileIdentityLength, CF_FILE_RANGE* DehydrateRangeArray, uint DehydrateRangeCount, CF_UPDATE_FLAGS UpdateFlags,
        long* UpdateUsn, NativeOverlapped* Overlapped)
        => Engine.Update(FileHandle, FsMetadata, FileIdentity, FileIdentityLength, UpdateFlags);

    public static HRESULT CfSetInSyncState(HANDLE FileHandle, CF_IN_SYNC_STATE InSyncState, CF_SET_IN_SYNC_FLAGS InSyncFlags,
        long* InSyncUsn) => Engine.SetInSync(FileHandle, InSyncState);

    public static HRESULT CfRevertPlaceholder(HANDLE FileHandle, CF_REVERT_FLAGS RevertFlags, NativeOverlapped* Overlapped)
        => Engine.Revert(FileHandle);
}
