// Stand-in for the Windows cloud files engine (the cldflt filter and cldapi.dll) behind Windows.Win32.PInvoke's
// Cf* functions, working over an ordinary folder. A placeholder is a real file (sparse, at its cloud size) or
// directory; its identity, pin state, in-sync state and the byte ranges on disk are kept in a user extended
// attribute, which rename(2) carries along. A write (a changed size or last write time) or a move takes a
// placeholder out of sync, and a written file counts as wholly on disk. Hydration raises FETCH_DATA through the
// connected provider's callbacks and completes when CfExecute transfers have filled the range.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Storage.CloudFilters;

internal static unsafe class Engine
{
    const string Attribute = "user.cfapi.placeholder";
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    // Win32 errors the engine reports, as HRESULT_FROM_WIN32.
    public const int ErrorInvalidParameter = 87, ErrorInsufficientBuffer = 122, ErrorAlreadyExists = 183,
        ErrorMoreData = 234, ErrorProviderNotRunning = 362, ErrorNotACloudFile = 376, ErrorNotInSync = 377,
        ErrorAlreadyConnected = 378, ErrorInvalidRequest = 380, ErrorValidationFailed = 383,
        ErrorNetworkUnavailable = 386, ErrorUnsuccessful = 389, ErrorNotASyncRoot = 390, ErrorPinned = 392,
        ErrorRequestAborted = 393, ErrorAccessDenied = 395, ErrorRequestTimeout = 426;

    /// <summary>The process id reported for operations made through <see cref="FileManager"/>.</summary>
    const uint ShellProcessId = 0;

    static readonly Lock Gate = new();
    static readonly ConcurrentDictionary<long, Connection> Connections = new();
    static readonly ConcurrentDictionary<long, Request> Requests = new();
    static long _nextKey;

    sealed class Connection(long key, string root, string canonical, Dictionary<CF_CALLBACK_TYPE, nint> callbacks,
        nint context, CF_CONNECT_FLAGS flags)
    {
        public long Key { get; } = key;
        public string Root { get; } = root;
        /// <summary>The root with symbolic links resolved, as paths read back from open files spell it.</summary>
        public string Canonical { get; } = canonical;
        public Dictionary<CF_CALLBACK_TYPE, nint> Callbacks { get; } = callbacks;
        public nint Context { get; } = context;
        public CF_CONNECT_FLAGS Flags { get; } = flags;
    }

    /// <summary>A callback the engine waits on: a fetch (filled by transfers) or a delete/rename (acked).</summary>
    sealed class Request(long connection, long key, long start, long end, int writeFd)
    {
        public long Connection { get; } = connection;
        public long Key { get; } = key;
        public long Start { get; } = start;
        public long End { get; } = end;
        public int WriteFd { get; } = writeFd;
        public ManualResetEventSlim Done { get; } = new();
        public HRESULT Result { get; set; }
    }

    /// <summary>What the attribute holds.</summary>
    sealed class State
    {
        public bool Folder, InSync, SyncRoot;
        public CF_PIN_STATE Pin;
        public byte[] Identity = [];
        public List<(long Start, long End)> OnDisk = [];
        public long StampSize, StampWriteTimeNs;
        public ulong ParentInode;
        public string Name = "";

        public long OnDiskSize => OnDisk.Sum(r => r.End - r.Start);

        /// <summary>The first offset in [start, end) not on disk, or -1.</summary>
        public long FirstGap(long start, long end)
        {
            var at = start;
            foreach (var (s, e) in OnDisk.OrderBy(r => r.Start))
                if (s <= at && e > at) at = e;
            return at < end ? at : -1;
        }

        public void Add(long start, long end)
        {
            var ranges = OnDisk.Append((Start: start, End: end)).OrderBy(r => r.Start).ToList();
            OnDisk = [];
            foreach (var r in ranges)
                if (OnDisk.Count > 0 && OnDisk[^1].End >= r.Start)
                    OnDisk[^1] = (OnDisk[^1].Start, Math.Max(OnDisk[^1].End, r.End));
                else OnDisk.Add(r);
        }
    }

    /// <summary>HRESULT_FROM_WIN32: 183 becomes 0x800700B7.</summary>
    public static HRESULT Win32(int error) => new(unchecked((int)0x80070000) | error);

    #region State

    /// <summary>The placeholder state of an open file, as it stands now: null when it isn't a placeholder.</summary>
    static State? Read(int fd)
    {
        var buffer = stackalloc byte[4096];
        var length = Native.GetXattr(fd, Attribute, buffer, 4096);
        if (length < 0) return null;
        using var reader = new BinaryReader(new UnmanagedMemoryStream(buffer, length));
        var flags = reader.ReadByte();
        var state = new State
        {
            Folder = (flags & 1) != 0, InSync = (flags & 2) != 0, SyncRoot = (flags & 4) != 0,
            Pin = (CF_PIN_STATE)reader.ReadByte(), StampSize = reader.ReadInt64(), StampWriteTimeNs = reader.ReadInt64(),
            ParentInode = reader.ReadUInt64(), Name = reader.ReadString(),
        };
        state.Identity = reader.ReadBytes(reader.ReadInt32());
        for (var n = reader.ReadInt32(); n > 0; n--) state.OnDisk.Add((reader.ReadInt64(), reader.ReadInt64()));

        if (Native.StatOf(fd) is not { } stat) return state;
        // Written since the engine last stamped it: the content is the user's, all of it on disk.
        if (!state.Folder && (stat.Size != state.StampSize || stat.WriteTimeNs != state.StampWriteTimeNs))
        {
            state.InSync = false;
            state.OnDisk = stat.Size > 0 ? [(0, stat.Size)] : [];
        }
        // Moved or renamed since: out of sync as well.
        if (!state.SyncRoot && Native.PathOf(fd) is { } path
            && (Path.GetFileName(path) != state.Name || ParentInode(path) != state.ParentInode))
            state.InSync = false;
        return state;
    }

    /// <summary>Stores the state, stamped with the file's size, write time, name and folder as they are now.</summary>
    static HRESULT Write(int fd, State state)
    {
        if (Native.StatOf(fd) is { } stat)
        {
            state.StampSize = stat.Size;
            state.StampWriteTimeNs = stat.WriteTimeNs;
            state.OnDisk = [.. state.OnDisk.Select(r => (r.Start, Math.Min(r.End, stat.Size))).Where(r => r.Start < r.Item2)];
        }
        if (Native.PathOf(fd) is { } path)
        {
            state.Name = Path.GetFileName(path);
            state.ParentInode = ParentInode(path);
        }

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write((byte)((state.Folder ? 1 : 0) | (state.InSync ? 2 : 0) | (state.SyncRoot ? 4 : 0)));
            writer.Write((byte)state.Pin);
            writer.Write(state.StampSize);
            writer.Write(state.StampWriteTimeNs);
            writer.Write(state.ParentInode);
            writer.Write(state.Name);
            writer.Write(state.Identity.Length);
            writer.Write(state.Identity);
            writer.Write(state.OnDisk.Count);
            foreach (var (s, e) in state.OnDisk) { writer.Write(s); writer.Write(e); }
        }
        var bytes = stream.ToArray();
        fixed (byte* p = bytes)
            return Native.SetXattr(fd, Attribute, p, (nuint)bytes.Length, 0) == 0
                ? HRESULT.S_OK
                // A file system without user extended attributes can't hold placeholders (ENOTSUP).
                : Win32(Marshal.GetLastPInvokeError() == 95 ? 50 : ErrorInvalidRequest);
    }

    static ulong ParentInode(string path) =>
        Path.GetDirectoryName(path) is { } parent && Native.StatOf(parent) is { } stat ? stat.Inode : 0;

    /// <summary>Runs a change of a placeholder's state under the engine's lock.</summary>
    static HRESULT Change(HANDLE handle, Func<int, State, Native.Stat, HRESULT> change)
    {
        var fd = (int)handle.Value;
        lock (Gate)
        {
            if (Read(fd) is not { } state) return Win32(ErrorNotACloudFile);
            if (Native.StatOf(fd) is not { } stat) return Win32(6);
            var result = change(fd, state, stat);
            return result.Failed ? result : Write(fd, state);
        }
    }

    #endregion

    #region Sync roots and connections

    public static void MarkSyncRoot(string path)
    {
        var fd = Native.Open(path, Native.O_RDONLY | Native.O_CLOEXEC);
        if (fd < 0) return;
        try
        {
            lock (Gate)
                if (Read(fd) is null)
                    Write(fd, new State { Folder = true, InSync = true, SyncRoot = true });
        }
        finally { Native.Close(fd); }
    }

    public static void ForgetSyncRoot(string path)
    {
        foreach (var connection in Connections.Values.Where(c => c.Root == Normalize(path)))
            Disconnect(connection.Key);
        var fd = Native.Open(path, Native.O_RDONLY | Native.O_CLOEXEC);
        if (fd < 0) return;
        Native.RemoveXattr(fd, Attribute);
        Native.Close(fd);
    }

    static string Normalize(string path) => Path.GetFullPath(path).TrimEnd('/') is { Length: > 0 } p ? p : "/";

    public static HRESULT Connect(string root, CF_CALLBACK_REGISTRATION* table, void* context, CF_CONNECT_FLAGS flags,
        CF_CONNECTION_KEY* key)
    {
        root = Normalize(root);
        if (!Windows.Storage.Provider.StorageProviderSyncRootManager.IsRegistered(root)) return Win32(ErrorNotASyncRoot);
        var callbacks = new Dictionary<CF_CALLBACK_TYPE, nint>();
        for (var entry = table; entry->Type != CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE; entry++)
            callbacks[entry->Type] = (nint)entry->Callback;
        lock (Gate)
        {
            if (Connections.Values.Any(c => c.Root == root)) return Win32(ErrorAlreadyConnected);
            var fd = Native.Open(root, Native.O_RDONLY | Native.O_CLOEXEC);
            var canonical = fd >= 0 ? Native.PathOf(fd) ?? root : root;
            if (fd >= 0) Native.Close(fd);
            var connection = new Connection(Interlocked.Increment(ref _nextKey), root, canonical, callbacks, (nint)context, flags);
            Connections[connection.Key] = connection;
            key->Internal = connection.Key;
        }
        return HRESULT.S_OK;
    }

    public static HRESULT Disconnect(long key)
    {
        if (!Connections.TryRemove(key, out _)) return Win32(ErrorInvalidParameter);
        // Whatever still waits on the provider is failed.
        foreach (var request in Requests.Values.Where(r => r.Connection == key))
        {
            request.Result = Win32(ErrorRequestAborted);
            request.Done.Set();
        }
        return HRESULT.S_OK;
    }

    /// <summary>A provider's status or progress report: there is no file manager here to show it, so only the
    /// connection is checked.</summary>
    public static HRESULT Report(long key) =>
        Connections.ContainsKey(key) ? HRESULT.S_OK : Win32(ErrorInvalidParameter);

    static Connection? ConnectionFor(string path) => Connections.Values.FirstOrDefault(c =>
        path.StartsWith(c.Root + "/", StringComparison.Ordinal) || path.StartsWith(c.Canonical + "/", StringComparison.Ordinal));

    /// <summary>A path under the root as the provider spells its root.</summary>
    static string AsConnected(Connection connection, string path) =>
        path.StartsWith(connection.Canonical + "/", StringComparison.Ordinal) && connection.Canonical != connection.Root
            ? connection.Root + path[connection.Canonical.Length..]
            : path;

    /// <summary>Calls a provider callback the way the engine does, with the info and parameters it reads.</summary>
    static bool Raise(Connection connection, CF_CALLBACK_TYPE type, string path, long size, byte[] identity,
        long transferKey, bool byShell, CF_CALLBACK_PARAMETERS parameters)
    {
        if (!connection.Callbacks.TryGetValue(type, out var callback)) return false;
        var image = byShell ? "explorer.exe" : Environment.ProcessPath ?? "dotnet";
        path = AsConnected(connection, path);
        // For a shell operation ImagePath is the bare name explorer.exe and the process id is 0;
        // otherwise it is this process's own path and id. Windows always gives the requesting
        // process's real id and the full path of its image.
        fixed (char* volume = "", full = path, imagePath = image)
        fixed (byte* id = identity)
        {
            var process = new CF_PROCESS_INFO
            {
                StructSize = (uint)sizeof(CF_PROCESS_INFO),
                ProcessId = byShell ? ShellProcessId : (uint)Environment.ProcessId,
                ImagePath = new(imagePath),
            };
            // VolumeDosName is an empty string and NormalizedPath is the whole path, spelled from
            // the root as the provider connected it. Windows instead puts the drive, such as C:,
            // in VolumeDosName and only the path within that volume in NormalizedPath.
            var info = new CF_CALLBACK_INFO
            {
                StructSize = (uint)sizeof(CF_CALLBACK_INFO),
                ConnectionKey = new() { Internal = connection.Key },
                CallbackContext = (void*)connection.Context,
                VolumeDosName = new(volume),
                NormalizedPath = new(full),
                FileSize = size,
                FileIdentity = id,
                FileIdentityLength = (uint)identity.Length,
                TransferKey = transferKey,
                RequestKey = transferKey,
                ProcessInfo = (connection.Flags & CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO) != 0 ? &process : null,
            };
            // The callback runs synchronously on the thread that raised it, and it returns before
            // the engine starts waiting on the request. Windows delivers callbacks on its own
            // worker threads in the provider process.
            parameters.ParamSize = (uint)sizeof(CF_CALLBACK_PARAMETERS);
            ((delegate* unmanaged[Stdcall]<CF_CALLBACK_INFO*, CF_CALLBACK_PARAMETERS*, void>)callback)(&info, &parameters);
        }
        return true;
    }

    static Request Begin(Connection connection, long start = 0, long end = 0, int writeFd = -1)
    {
        var request = new Request(connection.Key, Interlocked.Increment(ref _nextKey), start, end, writeFd);
        Requests[request.Key] = request;
        return request;
    }

    static void End(Request request)
    {
        Requests.TryRemove(request.Key, out _);
        if (request.WriteFd >= 0) Native.Close(request.WriteFd);
    }

    /// <summary>The HRESULT a provider's failure status comes back to the caller as.</summary>
    static HRESULT ResultFor(NTSTATUS status) => unchecked((uint)status.Value) switch
    {
        0 => HRESULT.S_OK,
        0xC000CF0E => Win32(ErrorValidationFailed),
        0xC000CF11 => Win32(ErrorNetworkUnavailable),
        0xC000CF18 => Win32(ErrorAccessDenied),
        _ => Win32(ErrorUnsuccessful),
    };

    #endregion

    #region Hydration and transfers

    /// <summary>Raises FETCH_DATA for each range not on disk and waits until transfers have filled it.</summary>
    public static HRESULT Hydrate(HANDLE handle, long start, long length)
    {
        var fd = (int)handle.Value;
        while (true)
        {
            State? state;
            Native.Stat? stat;
            lock (Gate) { state = Read(fd); stat = Native.StatOf(fd); }
            if (state is null) return Win32(ErrorNotACloudFile);
            if (state.Folder || stat is not { } st) return HRESULT.S_OK;

            var end = length < 0 ? st.Size : Math.Min(st.Size, start + length);
            var gap = state.FirstGap(start, end);
            if (gap < 0) return HRESULT.S_OK;
            if (Native.PathOf(fd) is not { } path || ConnectionFor(path) is not { } connection)
                return Win32(ErrorProviderNotRunning);

            var writeFd = Native.Reopen(fd, Native.O_WRONLY);
            if (writeFd < 0) return Win32(ErrorAccessDenied);
            var request = Begin(connection, gap, end, writeFd);
            try
            {
                var fetch = new CF_CALLBACK_PARAMETERS();
                fetch.Anonymous.FetchData.RequiredFileOffset = gap;
                fetch.Anonymous.FetchData.RequiredLength = end - gap;
                if (!Raise(connection, CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA, path, st.Size, state.Identity,
                        request.Key, byShell: false, fetch))
                    return Win32(ErrorProviderNotRunning);

                // The 60-second wait covers the whole fetch, and transfers do not restart it.
                // Windows restarts a request's timeout each time the provider transfers data for
                // it.
                if (!request.Done.Wait(RequestTimeout))
                {
                    var cancel = new CF_CALLBACK_PARAMETERS();
                    cancel.Anonymous.Cancel.Anonymous.FetchData.FileOffset = gap;
                    cancel.Anonymous.Cancel.Anonymous.FetchData.Length = end - gap;
                    Raise(connection, CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA, path, st.Size, state.Identity,
                        request.Key, byShell: false, cancel);
                    return Win32(ErrorRequestTimeout);
                }
                if (request.Result.Failed) return request.Result;
            }
            finally { End(request); }
        }
    }

    /// <summary>CfExecute: a transfer of bytes or a failure into a fetch, or the answer to a delete or rename.</summary>
    public static HRESULT Execute(CF_OPERATION_INFO* info, CF_OPERATION_PARAMETERS* parameters)
    {
        if (!Requests.TryGetValue(info->TransferKey, out var request) || request.Connection != info->ConnectionKey.Internal)
            return Win32(ErrorInvalidRequest);

        switch (info->Type)
        {
            case CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA:
                var transfer = parameters->Anonymous.TransferData;
                if (transfer.CompletionStatus.Value != 0)
                {
                    request.Result = ResultFor(transfer.CompletionStatus);
                    request.Done.Set();
                    return HRESULT.S_OK;
                }
                return Transfer(request, transfer.Offset, transfer.Length, (byte*)transfer.Buffer);

            case CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DELETE:
                request.Result = ResultFor(parameters->Anonymous.AckDelete.CompletionStatus);
                request.Done.Set();
                return HRESULT.S_OK;

            case CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_RENAME:
                request.Result = ResultFor(parameters->Anonymous.AckRename.CompletionStatus);
                request.Done.Set();
                return HRESULT.S_OK;

            // ACK_DATA is accepted and ignored. This engine never raises VALIDATE_DATA, whereas
            // Windows uses this ack to complete a validation request.
            case CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DATA:
                return HRESULT.S_OK;

            default:
                return Win32(ErrorInvalidParameter);
        }
    }

    /// <summary>Writes transferred bytes into the placeholder without changing its last write time.</summary>
    static HRESULT Transfer(Request request, long offset, long length, byte* buffer)
    {
        var fd = request.WriteFd;
        lock (Gate)
        {
            if (Read(fd) is not { } state || Native.StatOf(fd) is not { } stat) return Win32(ErrorNotACloudFile);
            // Only the bounds are checked here. Windows also rejects a transfer whose offset is
            // not 4 KiB aligned, or whose length is not a multiple of 4 KiB unless the transfer
            // ends at the file's end.
            if (offset < 0 || length < 0 || offset + length > stat.Size) return Win32(ErrorInvalidParameter);
            for (long done = 0; done < length;)
            {
                var written = Native.Pwrite(fd, buffer + done, (nuint)(length - done), offset + done);
                if (written <= 0) return Win32(ErrorUnsuccessful);
                done += written;
            }
            Native.SetWriteTime(fd, stat.WriteTimeNs);
            state.Add(offset, offset + length);
            var result = Write(fd, state);
            if (state.FirstGap(request.Start, request.End) < 0) request.Done.Set();
            return result;
        }
    }

    public static HRESULT Dehydrate(HANDLE handle, long offset, long length) => Change(handle, (fd, state, stat) =>
    {
        if (state.Folder) return Win32(ErrorInvalidParameter);
        if (!state.InSync) return Win32(ErrorNotInSync);
        if (state.Pin == CF_PIN_STATE.CF_PIN_STATE_PINNED) return Win32(ErrorPinned);
        var end = length < 0 ? stat.Size : Math.Min(stat.Size, offset + length);
        if (end > offset)
        {
            var write = Native.Reopen(fd, Native.O_WRONLY);
            // FALLOC_FL_PUNCH_HOLE | FALLOC_FL_KEEP_SIZE: the bytes go, the size stays.
            var punched = write >= 0 && Native.Fallocate(write, 3, offset, end - offset) == 0;
            if (write >= 0) Native.Close(write);
            if (!punched) return Win32(ErrorUnsuccessful);
            Native.SetWriteTime(fd, stat.WriteTimeNs);
        }
        state.OnDisk = [.. state.OnDisk.SelectMany(r => new[] { (r.Start, Math.Min(r.End, offset)), (Math.Max(r.Start, end), r.End) })
            .Where(r => r.Item1 < r.Item2)];
        return HRESULT.S_OK;
    });

    #endregion

    #region Placeholders

    public static HRESULT Create(string directory, CF_PLACEHOLDER_CREATE_INFO* infos, uint count, uint* processed)
    {
        var first = HRESULT.S_OK;
        for (var i = 0; i < count; i++)
        {
            var info = &infos[i];
            info->Result = CreateOne(Path.Combine(directory, info->RelativeFileName.ToString()), info);
            if (info->Result.Failed && first.Succeeded) first = info->Result;
        }
        if (processed != null) *processed = count;
        return first;
    }

    static HRESULT CreateOne(string path, CF_PLACEHOLDER_CREATE_INFO* info)
    {
        if (!Directory.Exists(Path.GetDirectoryName(path))) return Win32(3);
        var folder = (info->FsMetadata.BasicInfo.FileAttributes & 0x10) != 0;
        if (folder)
        {
            if (File.Exists(path) || Directory.Exists(path)) return Win32(ErrorAlreadyExists);
            Directory.CreateDirectory(path);
        }
        var fd = folder
            ? Native.Open(path, Native.O_RDONLY | Native.O_CLOEXEC)
            : Native.Open(path, Native.O_WRONLY | Native.O_CREAT | Native.O_EXCL | Native.O_CLOEXEC, 0b110_100_100);
        if (fd < 0)
            return Win32(Marshal.GetLastPInvokeError() == Native.EEXIST ? ErrorAlreadyExists : ErrorInvalidRequest);
        try
        {
            if (!folder) Native.Ftruncate(fd, info->FsMetadata.FileSize);
            if (info->FsMetadata.BasicInfo.LastWriteTime > 0)
                Native.SetWriteTime(fd, (info->FsMetadata.BasicInfo.LastWriteTime - 116444736000000000L) * 100);
            // CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION is ignored, so a folder
            // placeholder here never asks the provider for its children. Windows requests a
            // folder's children from the provider on first enumeration unless that flag is set.
            lock (Gate)
                return Write(fd, new State
                {
                    Folder = folder,
                    InSync = (info->Flags & CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC) != 0,
                    Identity = new ReadOnlySpan<byte>(info->FileIdentity, (int)info->FileIdentityLength).ToArray(),
                });
        }
        finally { Native.Close(fd); }
    }

    public static HRESULT Convert(HANDLE handle, void* identity, uint identityLength, CF_CONVERT_FLAGS flags)
    {
        var fd = (int)handle.Value;
        lock (Gate)
        {
            if (Read(fd) is not null) return Win32(ErrorInvalidRequest);
            if (Native.StatOf(fd) is not { } stat) return Win32(6);
            var state = new State
            {
                Folder = stat.IsDirectory,
                InSync = (flags & CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC) != 0,
                Identity = new ReadOnlySpan<byte>(identity, (int)identityLength).ToArray(),
                OnDisk = stat.Size > 0 && !stat.IsDirectory ? [(0, stat.Size)] : [],
            };
            var result = Write(fd, state);
            if (result.Failed || (flags & CF_CONVERT_FLAGS.CF_CONVERT_FLAG_DEHYDRATE) == 0 || stat.IsDirectory) return result;
        }
        return Dehydrate(handle, 0, -1);
    }

    public static HRESULT Update(HANDLE handle, CF_FS_METADATA* metadata, void* identity, uint identityLength,
        CF_UPDATE_FLAGS flags)
    {
        var dehydrate = false;
        var result = Change(handle, (fd, state, stat) =>
        {
            if (identity != null) state.Identity = new ReadOnlySpan<byte>(identity, (int)identityLength).ToArray();
            if (metadata != null)
            {
                if (!state.Folder && metadata->FileSize != stat.Size)
                {
                    var write = Native.Reopen(fd, Native.O_WRONLY);
                    if (write < 0) return Win32(ErrorAccessDenied);
                    Native.Ftruncate(write, metadata->FileSize);
                    Native.Close(write);
                }
                var writeTime = metadata->BasicInfo.LastWriteTime > 0
                    ? (metadata->BasicInfo.LastWriteTime - 116444736000000000L) * 100
                    : stat.WriteTimeNs;
                Native.SetWriteTime(fd, writeTime);
            }
            if ((flags & CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC) != 0) state.InSync = true;
            dehydrate = (flags & CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE) != 0 && !state.Folder;
            return HRESULT.S_OK;
        });
        return result.Failed || !dehydrate ? result : Dehydrate(handle, 0, -1);
    }

    public static HRESULT SetInSync(HANDLE handle, CF_IN_SYNC_STATE inSync) => Change(handle, (_, state, _) =>
    {
        state.InSync = inSync == CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC;
        return HRESULT.S_OK;
    });

    public static HRESULT SetPin(HANDLE handle, CF_PIN_STATE pin, CF_SET_PIN_FLAGS flags)
    {
        var result = Change(handle, (_, state, _) =>
        {
            state.Pin = pin;
            return HRESULT.S_OK;
        });
        if (result.Failed || (flags & CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE) == 0
            || Native.PathOf((int)handle.Value) is not { } path || !Directory.Exists(path))
            return result;
        // Everything below that is a placeholder takes the same pin state.
        foreach (var entry in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories))
        {
            var fd = Native.Open(entry, Native.O_RDONLY | Native.O_CLOEXEC);
            if (fd < 0) continue;
            try { Change(new HANDLE(fd), (_, state, _) => { state.Pin = pin; return HRESULT.S_OK; }); }
            finally { Native.Close(fd); }
        }
        return result;
    }

    public static HRESULT Revert(HANDLE handle)
    {
        var fd = (int)handle.Value;
        lock (Gate)
        {
            if (Read(fd) is not { } state) return Win32(ErrorNotACloudFile);
            if (!state.Folder && Native.StatOf(fd) is { } stat && state.FirstGap(0, stat.Size) >= 0)
                return Win32(ErrorInvalidRequest);
            return Native.RemoveXattr(fd, Attribute) == 0 ? HRESULT.S_OK : Win32(ErrorInvalidRequest);
        }
    }

    public static HRESULT Info(HANDLE handle, CF_PLACEHOLDER_STANDARD_INFO* info, uint length, uint* returned)
    {
        State? state;
        lock (Gate) state = Read((int)handle.Value);
        if (state is null) return Win32(ErrorNotACloudFile);
        var header = (uint)Marshal.OffsetOf<CF_PLACEHOLDER_STANDARD_INFO>(nameof(CF_PLACEHOLDER_STANDARD_INFO.FileIdentity));
        if (length < header) return Win32(ErrorInsufficientBuffer);
        var onDisk = state.Folder ? 0 : state.OnDiskSize;
        *info = new CF_PLACEHOLDER_STANDARD_INFO
        {
            OnDiskDataSize = onDisk,
            ValidatedDataSize = state.InSync ? onDisk : 0,
            ModifiedDataSize = state.InSync ? 0 : onDisk,
            PinState = state.Pin,
            InSyncState = state.InSync ? CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC : CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_IN_SYNC,
            FileIdentityLength = (uint)state.Identity.Length,
        };
        var copied = (int)Math.Min(state.Identity.Length, length - header);
        state.Identity.AsSpan(0, copied).CopyTo(new Span<byte>((byte*)info + header, copied));
        if (returned != null) *returned = header + (uint)copied;
        return copied < state.Identity.Length ? Win32(ErrorMoreData) : HRESULT.S_OK;
    }

    public static HRESULT Ranges(HANDLE handle, long start, long length, CF_FILE_RANGE* buffer, uint bufferLength,
        uint* returned)
    {
        var fd = (int)handle.Value;
        State? state;
        Native.Stat? stat;
        lock (Gate) { state = Read(fd); stat = Native.StatOf(fd); }
        if (state is null) return Win32(ErrorNotACloudFile);
        if (state.Folder || stat is not { } st) return Win32(ErrorInvalidParameter);
        var end = length < 0 ? st.Size : start + length;
        var ranges = state.OnDisk.Select(r => (Start: Math.Max(r.Start, start), End: Math.Min(r.End, end)))
            .Where(r => r.Start < r.End).ToList();
        var fits = (int)Math.Min(ranges.Count, bufferLength / (uint)sizeof(CF_FILE_RANGE));
        for (var i = 0; i < fits; i++) buffer[i] = new CF_FILE_RANGE { StartingOffset = ranges[i].Start, Length = ranges[i].End - ranges[i].Start };
        if (returned != null) *returned = (uint)(fits * sizeof(CF_FILE_RANGE));
        return fits < ranges.Count ? Win32(ErrorMoreData) : HRESULT.S_OK;
    }

    /// <summary>The attributes and reparse tag Windows shows for the file: a placeholder carries the cloud tag,
    /// its pin state, and RECALL_ON_DATA_ACCESS while some of its content is not on disk.</summary>
    public static bool AttributeTag(HANDLE handle, out uint attributes, out uint reparseTag)
    {
        var fd = (int)handle.Value;
        State? state;
        Native.Stat? stat;
        lock (Gate) { state = Read(fd); stat = Native.StatOf(fd); }
        attributes = reparseTag = 0;
        if (stat is not { } st) return false;
        attributes = st.IsDirectory ? 0x10u : 0x20u;
        if (state is null) return true;
        reparseTag = 0x9000001A;
        attributes |= 0x400;
        if (state.Pin == CF_PIN_STATE.CF_PIN_STATE_PINNED) attributes |= 0x80000;
        if (state.Pin == CF_PIN_STATE.CF_PIN_STATE_UNPINNED) attributes |= 0x100000;
        if (!state.Folder && state.FirstGap(0, st.Size) >= 0) attributes |= 0x400000 | 0x200;
        return true;
    }

    #endregion

    #region The user's own deletes and renames

    /// <summary>Deletes a file or folder as the file manager would: a placeholder's provider is asked first and
    /// told after.</summary>
    public static HRESULT UserDelete(string path)
    {
        path = Normalize(path);
        var folder = Directory.Exists(path);
        var (connection, state, size) = Placeholder(path);
        if (connection is not null && state is not null)
        {
            var notify = new CF_CALLBACK_PARAMETERS();
            notify.Anonymous.Delete.Flags = folder ? CF_CALLBACK_DELETE_FLAGS.CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY : 0;
            var denied = Ask(connection, CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE, path, size, state.Identity, notify);
            if (denied.Failed) return denied;
        }

        if (folder) Directory.Delete(path, recursive: true);
        else File.Delete(path);

        if (connection is not null && state is not null)
            Raise(connection, CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION, path, size, state.Identity, 0,
                byShell: true, new CF_CALLBACK_PARAMETERS());
        return HRESULT.S_OK;
    }

    /// <summary>Renames or moves a file or folder as the file manager would, asking and telling the provider.</summary>
    public static HRESULT UserMove(string path, string target)
    {
        path = Normalize(path);
        target = Normalize(target);
        var folder = Directory.Exists(path);
        var (connection, state, size) = Placeholder(path);
        var inScope = connection is not null && target.StartsWith(connection.Root + "/", StringComparison.Ordinal);
        if (connection is not null && state is not null)
            fixed (char* targetPath = target)
            {
                var notify = new CF_CALLBACK_PARAMETERS();
                notify.Anonymous.Rename.Flags = CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_SOURCE_IN_SCOPE
                    | (folder ? CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY : 0)
                    | (inScope ? CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE : 0);
                notify.Anonymous.Rename.TargetPath = new(targetPath);
                var denied = Ask(connection, CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_RENAME, path, size, state.Identity, notify);
                if (denied.Failed) return denied;
            }

        if (folder) Directory.Move(path, target);
        else File.Move(path, target);

        if (connection is not null && state is not null && inScope)
            fixed (char* sourcePath = path)
            {
                var completion = new CF_CALLBACK_PARAMETERS();
                completion.Anonymous.RenameCompletion.SourcePath = new(sourcePath);
                Raise(connection, CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_RENAME_COMPLETION, target, size,
                    state.Identity, 0, byShell: true, completion);
            }
        return HRESULT.S_OK;
    }

    static (Connection?, State?, long) Placeholder(string path)
    {
        var fd = Native.Open(path, Native.O_RDONLY | Native.O_CLOEXEC);
        if (fd < 0) return (null, null, 0);
        try
        {
            lock (Gate)
                return (ConnectionFor(path), Read(fd), Native.StatOf(fd) is { IsDirectory: false } stat ? stat.Size : 0);
        }
        finally { Native.Close(fd); }
    }

    /// <summary>Raises a notification and waits for the provider's ack; a failed ack fails the operation.</summary>
    static HRESULT Ask(Connection connection, CF_CALLBACK_TYPE type, string path, long size, byte[] identity,
        CF_CALLBACK_PARAMETERS parameters)
    {
        var request = Begin(connection);
        try
        {
            if (!Raise(connection, type, path, size, identity, request.Key, byShell: true, parameters)) return HRESULT.S_OK;
            return request.Done.Wait(RequestTimeout) ? request.Result : Win32(ErrorRequestTimeout);
        }
        finally { End(request); }
    }

    #endregion
}
