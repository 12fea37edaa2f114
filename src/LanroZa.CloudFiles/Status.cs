/*
 * Defines named NTSTATUS codes for completing cloud files operations: SUCCESS is zero, and each
 * failure code has its top two bits set, the NTSTATUS error severity, so callers see it as a
 * failure.
 */
using Windows.Win32.Foundation;

namespace LanroZa.CloudFiles;

/// <summary>The NTSTATUS values the provider completes cloud files operations with.</summary>
internal static class Status
{
    public static readonly NTSTATUS SUCCESS = new(0);
    public static readonly NTSTATUS CLOUD_FILE_VALIDATION_FAILED = new(unchecked((int)0xC000CF0E));
    public static readonly NTSTATUS CLOUD_FILE_NETWORK_UNAVAILABLE = new(unchecked((int)0xC000CF11));
    public static readonly NTSTATUS CLOUD_FILE_UNSUCCESSFUL = new(unchecked((int)0xC000CF12));
    public static readonly NTSTATUS CLOUD_FILE_ACCESS_DENIED = new(unchecked((int)0xC000CF18));
}
