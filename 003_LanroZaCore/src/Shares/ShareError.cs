namespace LanroZa.Core.Shares;

/// <summary>
/// Share failures with no wire names, kept apart from the share values in DriveErrorCode.
/// </summary>
public enum ShareError
{
    Unreadable,
    KeysUnavailable,
    NotSealed,
    Uploading,
    Changed
}
