// Stand-in for the Windows.Win32.Storage.CloudFilters types (cfapi.h) that CsWin32 generates on Windows: only the
// structs, unions, enums and members the cloud files provider uses, with the same names.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;

// The fields are written and read by the callers, on the other side of the API.
#pragma warning disable CS0649

namespace Windows.Win32.Storage.CloudFilters;

internal struct CF_CONNECTION_KEY
{
    public long Internal;
}

internal enum CF_CALLBACK_TYPE
{
    CF_CALLBACK_TYPE_FETCH_DATA = 0,
    CF_CALLBACK_TYPE_VALIDATE_DATA = 1,
    CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2,
    CF_CALLBACK_TYPE_NOTIFY_DELETE = 9,
    CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION = 10,
    CF_CALLBACK_TYPE_NOTIFY_RENAME = 11,
    CF_CALLBACK_TYPE_NOTIFY_RENAME_COMPLETION = 12,
    CF_CALLBACK_TYPE_NONE = -1,
}

internal unsafe struct CF_CALLBACK_REGISTRATION
{
    public CF_CALLBACK_TYPE Type;
    public delegate* unmanaged[Stdcall]<CF_CALLBACK_INFO*, CF_CALLBACK_PARAMETERS*, void> Callback;
}

[Flags]
internal enum CF_CONNECT_FLAGS
{
    CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 2,
    CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 4,
}

/// <summary>
/// Ends at ImagePath, unlike the cfapi.h struct, which goes on with the package name, application
/// id, command line and session id, so sizeof here is smaller than on Windows.
/// </summary>
internal unsafe struct CF_PROCESS_INFO
{
    public uint StructSize;
    public uint ProcessId;
    public PCWSTR ImagePath;
}

/// <summary>
/// Lacks the cfapi.h members for the volume GUID name and serial number, the sync root file id and
/// identity, the file id, the priority hint and the correlation vector, so the fields from
/// VolumeDosName on sit at other offsets than on Windows.
/// </summary>
internal unsafe struct CF_CALLBACK_INFO
{
    public uint StructSize;
    public CF_CONNECTION_KEY ConnectionKey;
    public void* CallbackContext;
    public PCWSTR VolumeDosName;
    public long FileSize;
    public void* FileIdentity;
    public uint FileIdentityLength;
    public PCWSTR NormalizedPath;
    public long TransferKey;
    public CF_PROCESS_INFO* ProcessInfo;
    public long RequestKey;
}

[Flags]
internal enum CF_CALLBACK_DELETE_FLAGS
{
    CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY = 1,
}

[Flags]
internal enum CF_CALLBACK_RENAME_FLAGS
{
    CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY = 1,
    CF_CALLBACK_RENAME_FLAG_SOURCE_IN_SCOPE = 2,
    CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE = 4,
}

internal struct CF_CALLBACK_PARAMETERS
{
    public uint ParamSize;
    public _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    internal struct _Anonymous_e__Union
    {
        [FieldOffset(0)] public _Cancel_e__Struct Cancel;
        [FieldOffset(0)] public _FetchData_e__Struct FetchData;
        [FieldOffset(0)] public _ValidateData_e__Struct ValidateData;
        [FieldOffset(0)] public _Delete_e__Struct Delete;
        [FieldOffset(0)] public _Rename_e__Struct Rename;
        [FieldOffset(0)] public _RenameCompletion_e__Struct RenameCompletion;

        internal struct _Cancel_e__Struct
        {
            public uint Flags;
            public _Anonymous_e__Union Anonymous;

            [StructLayout(LayoutKind.Explicit)]
            internal struct _Anonymous_e__Union
            {
                [FieldOffset(0)] public _FetchData_e__Struct FetchData;

                internal struct _FetchData_e__Struct
                {
                    public long FileOffset;
                    public long Length;
                }
            }
        }

        internal struct _FetchData_e__Struct
        {
            public uint Flags;
            public long RequiredFileOffset;
            public long RequiredLength;
            public long OptionalFileOffset;
            public long OptionalLength;
        }

        internal struct _ValidateData_e__Struct
        {
            public uint Flags;
            public long RequiredFileOffset;
            public long RequiredLength;
        }

        internal struct _Delete_e__Struct
        {
            public CF_CALLBACK_DELETE_FLAGS Flags;
        }

        internal struct _Rename_e__Struct
        {
            public CF_CALLBACK_RENAME_FLAGS Flags;
            public PCWSTR TargetPath;
        }

        internal struct _RenameCompletion_e__Struct
        {
            public uint Flags;
            public PCWSTR SourcePath;
        }
    }
}

internal enum CF_OPERATION_TYPE
{
    CF_OPERATION_TYPE_TRANSFER_DATA = 0,
    CF_OPERATION_TYPE_ACK_DATA = 2,
    CF_OPERATION_TYPE_ACK_DELETE = 6,
    CF_OPERATION_TYPE_ACK_RENAME = 7,
}

/// <summary>
/// Lacks the CorrelationVector and SyncStatus members that cfapi.h puts between TransferKey and
/// RequestKey.
/// </summary>
internal unsafe struct CF_OPERATION_INFO
{
    public uint StructSize;
    public CF_OPERATION_TYPE Type;
    public CF_CONNECTION_KEY ConnectionKey;
    public long TransferKey;
    public long RequestKey;
}

internal struct CF_OPERATION_PARAMETERS
{
    public uint ParamSize;
    public _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    internal struct _Anonymous_e__Union
    {
        [FieldOffset(0)] public _TransferData_e__Struct TransferData;
        [FieldOffset(0)] public _AckData_e__Struct AckData;
        [FieldOffset(0)] public _AckDelete_e__Struct AckDelete;
        [FieldOffset(0)] public _AckRename_e__Struct AckRename;

        internal unsafe struct _TransferData_e__Struct
        {
            public uint Flags;
            public NTSTATUS CompletionStatus;
            public void* Buffer;
            public long Offset;
            public long Length;
        }

        internal struct _AckData_e__Struct
        {
            public uint Flags;
            public NTSTATUS CompletionStatus;
            public long Offset;
            public long Length;
        }

        internal struct _AckDelete_e__Struct
        {
            public uint Flags;
            public NTSTATUS CompletionStatus;
        }

        internal struct _AckRename_e__Struct
        {
            public uint Flags;
            public NTSTATUS CompletionStatus;
        }
    }
}

internal enum CF_SYNC_PROVIDER_STATUS : uint
{
    CF_PROVIDER_STATUS_IDLE = 1,
    CF_PROVIDER_STATUS_SYNC_INCREMENTAL = 16,
}

[Flags]
internal enum CF_PLACEHOLDER_CREATE_FLAGS
{
    CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 1,
    CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 2,
}

internal enum CF_CREATE_FLAGS
{
    CF_CREATE_FLAG_NONE = 0,
}

internal struct CF_FS_METADATA
{
    public FILE_BASIC_INFO BasicInfo;
    public long FileSize;
}

/// <summary>
/// Lacks the trailing CreateUsn member of cfapi.h, so each array element is shorter than on
/// Windows, and indexing an array by this struct's size steps differently.
/// </summary>
internal unsafe struct CF_PLACEHOLDER_CREATE_INFO
{
    public PCWSTR RelativeFileName;
    public CF_FS_METADATA FsMetadata;
    public void* FileIdentity;
    public uint FileIdentityLength;
    public CF_PLACEHOLDER_CREATE_FLAGS Flags;
    public HRESULT Result;
}

internal struct CF_FILE_RANGE
{
    public long StartingOffset;
    public long Length;
}

internal enum CF_PLACEHOLDER_RANGE_INFO_CLASS
{
    CF_PLACEHOLDER_RANGE_INFO_ONDISK = 1,
}

internal enum CF_PIN_STATE
{
    CF_PIN_STATE_UNSPECIFIED = 0,
    CF_PIN_STATE_PINNED = 1,
    CF_PIN_STATE_UNPINNED = 2,
}

[Flags]
internal enum CF_SET_PIN_FLAGS
{
    CF_SET_PIN_FLAG_NONE = 0,
    CF_SET_PIN_FLAG_RECURSE = 1,
}

internal enum CF_HYDRATE_FLAGS
{
    CF_HYDRATE_FLAG_NONE = 0,
}

internal enum CF_DEHYDRATE_FLAGS
{
    CF_DEHYDRATE_FLAG_NONE = 0,
}

[Flags]
internal enum CF_CONVERT_FLAGS
{
    CF_CONVERT_FLAG_MARK_IN_SYNC = 1,
    CF_CONVERT_FLAG_DEHYDRATE = 2,
}

[Flags]
internal enum CF_UPDATE_FLAGS
{
    CF_UPDATE_FLAG_NONE = 0,
    CF_UPDATE_FLAG_MARK_IN_SYNC = 2,
    CF_UPDATE_FLAG_DEHYDRATE = 4,
}

internal enum CF_IN_SYNC_STATE
{
    CF_IN_SYNC_STATE_NOT_IN_SYNC = 0,
    CF_IN_SYNC_STATE_IN_SYNC = 1,
}

internal enum CF_SET_IN_SYNC_FLAGS
{
    CF_SET_IN_SYNC_FLAG_NONE = 0,
}

internal enum CF_REVERT_FLAGS
{
    CF_REVERT_FLAG_NONE = 0,
}

[Flags]
internal enum CF_PLACEHOLDER_STATE : uint
{
    CF_PLACEHOLDER_STATE_NO_STATES = 0,
    CF_PLACEHOLDER_STATE_PLACEHOLDER = 1,
    CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK = 32,
    CF_PLACEHOLDER_STATE_INVALID = 0xFFFFFFFF,
}

internal enum CF_PLACEHOLDER_INFO_CLASS
{
    CF_PLACEHOLDER_INFO_STANDARD = 1,
}

/// <summary>
/// Lacks PropertiesSize, FileId and SyncRootFileId from cfapi.h, so FileIdentity starts at a
/// smaller offset here than on Windows.
/// </summary>
internal unsafe struct CF_PLACEHOLDER_STANDARD_INFO
{
    public long OnDiskDataSize;
    public long ValidatedDataSize;
    public long ModifiedDataSize;
    public CF_PIN_STATE PinState;
    public CF_IN_SYNC_STATE InSyncState;
    public uint FileIdentityLength;
    public fixed byte FileIdentity[1];
}

internal struct CF_PLATFORM_INFO
{
    public uint BuildNumber;
    public uint RevisionNumber;
    public uint IntegrationNumber;
}
