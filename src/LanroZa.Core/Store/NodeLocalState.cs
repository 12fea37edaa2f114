/*
 * Synced is 0, so a default NodeLocalState reads as Synced.
 */
namespace LanroZa.Core.Store;

public enum NodeLocalState
{
    Synced = 0,
    Modified = 1,
    Uploading = 2,
    UploadFailed = 3
}
