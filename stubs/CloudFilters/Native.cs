// The libc calls the cloud files stand-in works through: file descriptors as handles, user extended attributes
// for the placeholder state, statx for sizes and times, hole punching for dehydration.
using System.Runtime.InteropServices;

namespace Windows.Win32.Storage.CloudFilters;

internal static unsafe partial class Native
{
    public const int O_RDONLY = 0, O_WRONLY = 1, O_CREAT = 0x40, O_EXCL = 0x80, O_CLOEXEC = 0x80000;
    public const int ENOENT = 2, EACCES = 13, EEXIST = 17, ENOTDIR = 20;
    const int AT_FDCWD = -100, AT_EMPTY_PATH = 0x1000, STATX_BASIC_STATS = 0x7ff;
    const long UTIME_OMIT = (1L << 30) - 2;

    [LibraryImport("libc", EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    public static partial int Open(string path, int flags, int mode = 0);

    [LibraryImport("libc", EntryPoint = "close")]
    public static partial int Close(int fd);

    [LibraryImport("libc", EntryPoint = "fgetxattr", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint GetXattr(int fd, string name, byte* value, nuint size);

    [LibraryImport("libc", EntryPoint = "fsetxattr", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    public static partial int SetXattr(int fd, string name, byte* value, nuint size, int flags);

    [LibraryImport("libc", EntryPoint = "fremovexattr", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    public static partial int RemoveXattr(int fd, string name);

    [LibraryImport("libc", EntryPoint = "statx", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int Statx(int dirfd, string path, int flags, uint mask, byte* buffer);

    [LibraryImport("libc", EntryPoint = "futimens", SetLastError = true)]
    private static partial int Futimens(int fd, long* times);

    [LibraryImport("libc", EntryPoint = "fallocate", SetLastError = true)]
    public static partial int Fallocate(int fd, int mode, long offset, long length);

    [LibraryImport("libc", EntryPoint = "ftruncate", SetLastError = true)]
    public static partial int Ftruncate(int fd, long length);

    [LibraryImport("libc", EntryPoint = "pwrite", SetLastError = true)]
    public static partial nint Pwrite(int fd, byte* buffer, nuint count, long offset);

    /// <summary>What statx tells about a file: directory or not, inode, size, last write in nanoseconds.</summary>
    public readonly record struct Stat(bool IsDirectory, ulong Inode, long Size, long WriteTimeNs);

    public static Stat? StatOf(int fd) => StatOf(fd, "", AT_EMPTY_PATH);

    public static Stat? StatOf(string path) => StatOf(AT_FDCWD, path, 0);

    static Stat? StatOf(int dirfd, string path, int flags)
    {
        // struct statx: mode at 28, ino at 32, size at 40, mtime {s64 sec, u32 nsec} at 112.
        var buffer = stackalloc byte[256];
        if (Statx(dirfd, path, flags, STATX_BASIC_STATS, buffer) != 0) return null;
        var mode = *(ushort*)(buffer + 28);
        return new Stat((mode & 0xF000) == 0x4000, *(ulong*)(buffer + 32), *(long*)(buffer + 40),
            *(long*)(buffer + 112) * 1_000_000_000 + *(uint*)(buffer + 120));
    }

    /// <summary>Sets the last write time, leaving the access time alone.</summary>
    public static void SetWriteTime(int fd, long writeTimeNs)
    {
        var times = stackalloc long[4] { 0, UTIME_OMIT, writeTimeNs / 1_000_000_000, writeTimeNs % 1_000_000_000 };
        Futimens(fd, times);
    }

    /// <summary>The path an open descriptor refers to now, after any renames.</summary>
    public static string? PathOf(int fd) => new FileInfo($"/proc/self/fd/{fd}").LinkTarget is { } target
        && !target.EndsWith(" (deleted)", StringComparison.Ordinal) ? target : null;

    /// <summary>A second descriptor on the same file, for writing through a handle opened for attributes.</summary>
    public static int Reopen(int fd, int flags) => Open($"/proc/self/fd/{fd}", flags | O_CLOEXEC);
}
