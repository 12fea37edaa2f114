/*
 * Connects the cloud files engine's native callbacks to the provider instance and answers them.
 * Each callback gets the provider back from the GCHandle passed as callback context. It copies
 * what it needs out of the info structs, then either answers at once or hands the work to a
 * thread-pool task. A fetch request becomes a Fetch entry in _fetches under a counter id, is
 * served segment by segment from the content fetcher through TRANSFER_DATA, and is removed when
 * done; cancel callbacks find entries there by transfer key and overlapping range. Delete and
 * rename notifications for placeholders with a node identity, from other processes, are
 * acknowledged only after the change queue decides, while completion notifications just report to
 * it. Each callback catches its exceptions so none propagates into the native caller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LanroZa.Core.Content;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using static System.Runtime.InteropServices.Marshal;

namespace LanroZa.CloudFiles;

public sealed partial class CloudFilesProvider
{
    /// <summary>
    /// Registered in Connect for FETCH_DATA; it returns as soon as the fetch task is started, and
    /// data is sent later through Transfer.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    static unsafe void OnFetchData(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        CloudFilesProvider? provider = null;
        // Kept default so the catch can tell whether the request was built: Path stays null until
        // the constructor below has run, and without a request there is nothing to fail.
        FetchRequest request = default;
        try
        {
            provider = From(info);
            var fetch = parameters->Anonymous.FetchData;
            // Every value is copied out here because the info and parameters pointers are read
            // only during this call.
            request = new FetchRequest(info->ConnectionKey, info->TransferKey, info->RequestKey,
                FullPath(info, info->NormalizedPath), ProcessName(info), info->FileSize,
                Identity(info), fetch.RequiredFileOffset, fetch.RequiredLength, fetch.OptionalFileOffset,
                fetch.OptionalLength);
            provider.StartFetch(request);
        }
        catch (Exception e)
        {
            provider?._log($"FETCH_DATA setup failed: {e}");
            // A setup failure after the request exists fails the whole required range, so the
            // engine's request still gets an answer.
            if (request.Path is not null)
                Fail(request, Status.CLOUD_FILE_UNSUCCESSFUL);
        }
    }

    /// <summary>
    /// Cancels every in-flight fetch with the same transfer key whose range overlaps the canceled
    /// range; exceptions are dropped.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    static unsafe void OnCancelFetchData(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        try
        {
            var provider = From(info);
            var cancel = parameters->Anonymous.Cancel.Anonymous.FetchData;
            long end = cancel.FileOffset + cancel.Length;
            // Half-open ranges overlap when each starts before the other ends: a cancel of [8192,
            // +4096) ends at 12288 and hits a fetch [4096, 12288) since 4096 < 12288 and 8192 <
            // 12288, but misses a fetch ending at 8192.
            foreach (var fetch in provider._fetches.Values)
                if (fetch.TransferKey == info->TransferKey && fetch.Offset < end && cancel.FileOffset < fetch.End)
                    fetch.Cancel.Cancel();
        }
        catch (Exception) {}
    }

    /// <summary>Delete and rename notifications hold the operation until the change queue decides;
    /// a denial fails it. Operations by this process and on files without a node identity pass
    /// through.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    static unsafe void OnNotifyDelete(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        try
        {
            var provider = From(info);
            var ack = new Ack(info->ConnectionKey, info->TransferKey, info->RequestKey,
                CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DELETE);
            // A null node lets the delete through unqueued, together with operations of this
            // process.
            var node = PlaceholderIdentity.ReadNode(Identity(info));
            if (IsOwnProcess(info) || node is null)
            {
                ack.Complete(allow: true);
                return;
            }

            string path = FullPath(info, info->NormalizedPath);
            bool isFolder = (parameters->Anonymous.Delete.Flags & CF_CALLBACK_DELETE_FLAGS.CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY) != 0;
            provider._log($"delete {path} by {ProcessName(info)}");
            // The decision is awaited off the callback thread; the Ack keeps the keys needed to
            // answer after this callback has returned.
            provider.Answer(ack, () => provider._changes.DeletingAsync(path, node.Value, isFolder), path);
        }
        catch (Exception) {}
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    static unsafe void OnNotifyRename(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        try
        {
            var provider = From(info);
            var ack = new Ack(info->ConnectionKey, info->TransferKey, info->RequestKey,
                CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_RENAME);
            var node = PlaceholderIdentity.ReadNode(Identity(info));
            if (IsOwnProcess(info) || node is null)
            {
                ack.Complete(allow: true);
                return;
            }

            var rename = parameters->Anonymous.Rename;
            string path = FullPath(info, info->NormalizedPath);
            // The target is resolved only when it lies inside the sync root; otherwise null goes
            // to the change queue, and the log line shows it as outside.
            bool targetInScope = (rename.Flags & CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE) != 0;
            string? target = targetInScope ? FullPath(info, rename.TargetPath) : null;
            bool isFolder = (rename.Flags & CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY) != 0;
            provider._log($"rename {path} -> {target ?? "(outside the sync root)"} by {ProcessName(info)}");
            provider.Answer(ack, () => provider._changes.RenamingAsync(path, target, node.Value, isFolder), path);
        }
        catch (Exception) {}
    }

    /// <summary>
    /// Reports only deletions by other processes, matching OnNotifyDelete, which lets this
    /// process's own deletions through without queueing.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    static unsafe void OnNotifyDeleteCompletion(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        try
        {
            if (!IsOwnProcess(info))
                From(info)._changes.Deleted(FullPath(info, info->NormalizedPath));
        }
        catch (Exception) {}
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    static unsafe void OnNotifyRenameCompletion(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        try
        {
            // The old location comes from the completion parameters, while NormalizedPath now
            // names the new location.
            if (!IsOwnProcess(info))
                From(info)._changes.Renamed(FullPath(info, parameters->Anonymous.RenameCompletion.SourcePath),
                    FullPath(info, info->NormalizedPath));
        }
        catch (Exception) {}
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    static unsafe void OnValidateData(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        // The data on disk is not checked against the server; the required range is acknowledged
        // as valid.
        try
        {
            var validate = parameters->Anonymous.ValidateData;
            var ack = OperationInfo(info->ConnectionKey, info->TransferKey, info->RequestKey,
                CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DATA);
            // The size covers the union only up to its AckData member; see ParamSize.
            var param = new CF_OPERATION_PARAMETERS { ParamSize = ParamSize<CF_OPERATION_PARAMETERS._Anonymous_e__Union._AckData_e__Struct>() };
            param.Anonymous.AckData.CompletionStatus = Status.SUCCESS;
            // Acknowledges exactly the range the engine asked to validate, with success status.
            param.Anonymous.AckData.Offset = validate.RequiredFileOffset;
            param.Anonymous.AckData.Length = validate.RequiredLength;
            PInvoke.CfExecute(&ack, &param);
        }
        catch (Exception) {}
    }

    /// <summary>
    /// Runs the decision on the thread pool and answers the ack in every case; an exception from
    /// decide leaves allow false, so the operation is denied rather than left waiting.
    /// </summary>
    void Answer(Ack ack, Func<Task<bool>> decide, string path) => Task.Run(async () =>
    {
        bool allow = false;
        try { allow = await decide().ConfigureAwait(false); }
        catch (Exception e) { _log("change of " + path + " failed: " + e.Message); }
        try { ack.Complete(allow); }
        catch (Exception e) { _log("ack for " + path + " failed: " + e.Message); }
    });

    void StartFetch(FetchRequest request)
    {
        var (offset, length) = FetchRange(request);
        var fetch = new Fetch(request.TransferKey, offset, offset + length, new CancellationTokenSource());
        // Ids come from an atomic counter, so fetches started by concurrent callbacks get distinct
        // keys.
        long id = Interlocked.Increment(ref _nextFetch);
        // Added before the task starts, so a cancel arriving right away already finds it.
        _fetches[id] = fetch;
        Task.Run(async () =>
        {
            try { await FetchAsync(request, offset, length, fetch.Cancel.Token).ConfigureAwait(false); }
            finally
            {
                // Removed and disposed whatever the outcome, so a finished fetch no longer matches
                // cancel callbacks or Dispose.
                _fetches.TryRemove(id, out _);
                fetch.Cancel.Dispose();
            }
        });
    }

    /// <summary>
    /// Worked example with 4096 alignment: required [5000, +1000) starts at 4096 and ends at 6000;
    /// optional [6000, +3000) continues it, so the end moves to 9000; a file size of 8000 cuts that
    /// to 8000, giving (4096, 3904).
    /// </summary>
    internal static (long Offset, long Length) FetchRange(long requiredOffset, long requiredLength,
        long optionalOffset, long optionalLength, long fileSize)
    {
        // Aligned down to the chunk alignment; the optional range extends the end when it
        // continues the required one, and the file size bounds it.
        long offset = requiredOffset / ChunkAlignment * ChunkAlignment;
        long end = requiredOffset + requiredLength;
        // The optional range counts only if it starts at or before the current end and reaches
        // past it; an optional range after a gap is ignored.
        if (optionalLength > 0 && optionalOffset <= end && optionalOffset + optionalLength > end)
            end = optionalOffset + optionalLength;
        end = Math.Min(end, fileSize);
        // If the aligned start lies at or past the file size, the length is 0 instead of negative.
        return (offset, Math.Max(0, end - offset));
    }

    static (long Offset, long Length) FetchRange(FetchRequest r)
        => FetchRange(r.RequiredOffset, r.RequiredLength, r.OptionalOffset, r.OptionalLength, r.FileSize);

    async Task FetchAsync(FetchRequest request, long offset, long length, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var firstByte = TimeSpan.Zero;
        // Failure handling compares the bytes delivered against this end to decide whether the
        // engine is still waiting on required data.
        long requiredEnd = request.RequiredOffset + request.RequiredLength;
        long transferred = 0;
        string outcome = "ok";
        try
        {
            var file = PlaceholderIdentity.ReadFile(request.Identity)
                ?? throw new ContentException(ContentErrorKind.NotFound, "placeholder has no file identity");
            await foreach (var segment in _fetcher.ReadAsync(file, offset, length, cancellationToken)
                .ConfigureAwait(false))
            {
                // First-byte latency is taken when the first segment arrives, before it is
                // transferred.
                if (firstByte == TimeSpan.Zero)
                    firstByte = clock.Elapsed;
                try
                {
                    Transfer(request, segment.Offset, segment.Data.Span, Status.SUCCESS);
                }
                catch (Win32Exception e) when (segment.Offset >= requiredEnd)
                {
                    // Past the required range a refused transfer only ends the fetch early.
                    outcome = $"optional range stopped: 0x{unchecked((uint)e.NativeErrorCode):X8}";
                    break;
                }
                // Counts from the aligned start to the end of the last segment sent: with offset
                // 4096 and a segment ending at 12288, transferred is 8192.
                transferred = segment.End - offset;
                ReportProgress(request, segment.End);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            outcome = "canceled";
        }
        catch (Exception error)
        {
            outcome = $"failed: {error.GetType().Name}: {error.Message}";
            // Failure is reported only while part of the required range is still undelivered; if
            // that range already arrived, only optional bytes were lost and nothing is failed.
            if (offset + transferred < requiredEnd)
                Fail(request, StatusFor(error));
            // A changed version or a short read both fails the fetch, if the required range was still
            // open, and flags the placeholder as stale.
            if (error is ContentException { Kind: ContentErrorKind.VersionChanged or ContentErrorKind.ShortRead })
                Stale?.Invoke(request.Path);
        }

        _log($"FETCH_DATA {request.Path} by {request.Process} req [{request.RequiredOffset}, +{request.RequiredLength}) " +
            $"opt [{request.OptionalOffset}, +{request.OptionalLength}) -> [{offset}, +{transferred}) " +
            $"first {firstByte.TotalMilliseconds:F0} ms, {clock.Elapsed.TotalMilliseconds:F0} ms, {outcome}");
        // Raised once per fetch, after the log line, whether it ended ok, canceled or failed.
        Fetched?.Invoke(new FetchEvent(request.Path, request.Process, request.RequiredOffset, request.RequiredLength,
            offset, transferred, firstByte, clock.Elapsed, outcome));
    }

    void ReportProgress(FetchRequest request, long done)
    {
        // Progress is clamped to the file size, since a segment end could otherwise be reported
        // past it.
        long completed = Math.Min(request.FileSize, done);
        PInvoke.CfReportProviderProgress(request.Connection, request.TransferKey, request.FileSize,
            completed);
        Progress?.Invoke(request.Path, completed, request.FileSize);
    }

    /// <summary>
    /// Maps content errors to cloud file statuses: integrity to validation failed, locked to access
    /// denied, HTTP, timeout and I/O errors to network unavailable, and everything else to
    /// unsuccessful.
    /// </summary>
    static NTSTATUS StatusFor(Exception error) => error switch
    {
        ContentException { Kind: ContentErrorKind.NotFound } => Status.CLOUD_FILE_UNSUCCESSFUL,
        ContentException { Kind: ContentErrorKind.VersionChanged or ContentErrorKind.ShortRead } => Status.CLOUD_FILE_UNSUCCESSFUL,
        ContentException { Kind: ContentErrorKind.Integrity } => Status.CLOUD_FILE_VALIDATION_FAILED,
        ContentException { Kind: ContentErrorKind.Locked } => Status.CLOUD_FILE_ACCESS_DENIED,
        HttpRequestException or TimeoutException or IOException => Status.CLOUD_FILE_NETWORK_UNAVAILABLE,
        _ => Status.CLOUD_FILE_UNSUCCESSFUL,
    };

    /// <summary>Completes a fetch with a failure status over its required range.</summary>
    static void Fail(FetchRequest request, NTSTATUS status)
    {
        try
        {
            // A failure transfer carries no data but the required range's length, so the whole
            // required range is answered with the status.
            Transfer(request, request.RequiredOffset, default, status,
                failedLength: request.RequiredLength);
        }
        catch (Exception) {}
    }

    static unsafe void Transfer(FetchRequest request, long offset, ReadOnlySpan<byte> data, NTSTATUS status,
        long? failedLength = null)
    {
        var ack = OperationInfo(request.Connection, request.TransferKey, request.RequestKey,
            CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA);
        // For a failure the span is empty, so no buffer is passed; only the length and the status
        // matter.
        fixed (byte* p = &data.GetPinnableReference())
        {
            var param = new CF_OPERATION_PARAMETERS { ParamSize = ParamSize<CF_OPERATION_PARAMETERS._Anonymous_e__Union._TransferData_e__Struct>() };
            param.Anonymous.TransferData.CompletionStatus = status;
            param.Anonymous.TransferData.Buffer = p;
            param.Anonymous.TransferData.Offset = offset;
            // A success sends the segment's own length; a failure sends failedLength.
            param.Anonymous.TransferData.Length = failedLength ?? data.Length;
            var hr = PInvoke.CfExecute(&ack, &param);
            // Only a successful transfer checks the HRESULT; the result of a failure report is not
            // checked.
            if (status == Status.SUCCESS)
                Placeholders.ThrowIfFailed(hr, $"TRANSFER_DATA {request.Path} [{offset}, +{data.Length})");
        }
    }

    static unsafe CF_OPERATION_INFO OperationInfo(CF_CONNECTION_KEY connection, long transferKey,
        long requestKey, CF_OPERATION_TYPE type) => new()
    {
        StructSize = (uint)sizeof(CF_OPERATION_INFO),
        Type = type,
        ConnectionKey = connection,
        TransferKey = transferKey,
        RequestKey = requestKey,
    };

    /// <summary>
    /// The size is the offset of the parameter union plus the chosen member's size, so the engine
    /// reads only the fields of that one operation.
    /// </summary>
    static unsafe uint ParamSize<T>() where T : unmanaged
        => (uint)(OffsetOf<CF_OPERATION_PARAMETERS>(nameof(CF_OPERATION_PARAMETERS.Anonymous)) + sizeof(T));

    /// <summary>
    /// Target is set from the handle that Connect allocated and passed as callback context; it
    /// stays valid until Dispose frees it.
    /// </summary>
    static unsafe CloudFilesProvider From(CF_CALLBACK_INFO* info) => (CloudFilesProvider)GCHandle.FromIntPtr((nint)info->CallbackContext).Target!;

    /// <summary>A request the sync client holds its answer to, with everything a later answer
    /// needs — the info struct's entries live only as long as the callback runs.</summary>
    readonly record struct Ack(CF_CONNECTION_KEY Connection, long TransferKey, long RequestKey,
        CF_OPERATION_TYPE Type)
    {
        public unsafe void Complete(bool allow)
        {
            var info = CloudFilesProvider.OperationInfo(Connection, TransferKey, RequestKey, Type);
            var param = new CF_OPERATION_PARAMETERS();
            var status = allow ? Status.SUCCESS : Status.CLOUD_FILE_ACCESS_DENIED;
            // Any type other than ACK_DELETE is answered as a rename; the callbacks in this file
            // build only these two ack types.
            if (Type == CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DELETE)
            {
                param.ParamSize = ParamSize<CF_OPERATION_PARAMETERS._Anonymous_e__Union._AckDelete_e__Struct>();
                param.Anonymous.AckDelete.CompletionStatus = status;
            }
            else
            {
                param.ParamSize = ParamSize<CF_OPERATION_PARAMETERS._Anonymous_e__Union._AckRename_e__Struct>();
                param.Anonymous.AckRename.CompletionStatus = status;
            }

            PInvoke.CfExecute(&info, &param);
        }
    }

    /// <summary>The file identity recorded in the placeholder, copied out of the callback.</summary>
    static unsafe byte[] Identity(CF_CALLBACK_INFO* info)
        => new ReadOnlySpan<byte>(info->FileIdentity, (int)info->FileIdentityLength).ToArray();

    /// <summary>
    /// Prefixes the volume's DOS name to the given path to form the full path the change queue and
    /// logs use.
    /// </summary>
    static unsafe string FullPath(CF_CALLBACK_INFO* info, PCWSTR path)
        => info->VolumeDosName.ToString() + path;

    /// <summary>
    /// Gives "?" when the engine passed no process info, otherwise the image file name and process
    /// id joined by "#".
    /// </summary>
    static unsafe string ProcessName(CF_CALLBACK_INFO* info)
        => info->ProcessInfo == null
            ? "?"
            : $"{Path.GetFileName(info->ProcessInfo->ImagePath.ToString())}#{info->ProcessInfo->ProcessId}";

    /// <summary>Whether the callback comes from an operation of this process; those pass through
    /// without queueing.</summary>
    static unsafe bool IsOwnProcess(CF_CALLBACK_INFO* info)
        => info->ProcessInfo != null
            && info->ProcessInfo->ProcessId == (uint)Environment.ProcessId;

    /// <summary>A FETCH_DATA request, copied out of the callback's structs: the info handed to the
    /// callback is not valid past its return.</summary>
    readonly record struct FetchRequest(CF_CONNECTION_KEY Connection, long TransferKey, long RequestKey,
        string Path, string Process, long FileSize, byte[] Identity,
        long RequiredOffset, long RequiredLength, long OptionalOffset, long OptionalLength);
}
