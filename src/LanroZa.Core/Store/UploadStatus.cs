/*
 * Pending is 0, so a default UploadStatus reads as Pending.
 */
namespace LanroZa.Core.Store;

public enum UploadStatus
{
    Pending = 0,
    Uploading = 1,
    Failed = 2
}
