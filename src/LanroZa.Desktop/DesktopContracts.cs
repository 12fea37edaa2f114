using System.Net.Http;
using System.Net.Sockets;

namespace LanroZa.Desktop;

/// <summary>
/// Classification for update-check failures: callers show calm copy instead of
/// dumping raw exception text.
/// </summary>
public static class UpdateErrors
{
    /// <summary>The update server couldn't be reached (request, socket, timeout or
    /// cancellation failure).</summary>
    public const string Unreachable = "Couldn't reach the update server. LanroZa will try again later.";

    /// <summary>Any other failure.</summary>
    public const string Failed = "Couldn't check for updates. LanroZa will try again later.";

    /// <summary>
    /// True when the error chain contains an HTTP 404 from the update feed.
    /// </summary>
    public static bool IsMissingFeed(Exception error)
    {
        // Only the nearest HttpRequestException is checked, so a 404 wrapped behind another one is
        // missed, and one without a status code gives false.
        var http = Find<HttpRequestException>(error);
        return http?.StatusCode == System.Net.HttpStatusCode.NotFound;
    }

    /// <summary>Classifies through the InnerException chain: HttpRequestException,
    /// SocketException or TimeoutException anywhere, or a TaskCanceledException at the top,
    /// means the server was unreachable.</summary>
    public static string Describe(Exception error)
        => Find<HttpRequestException>(error) is not null
            || Find<SocketException>(error) is not null
            || Find<TimeoutException>(error) is not null
            || error is TaskCanceledException
            ? Unreachable : Failed;

    /// <summary>Nearest exception of type T anywhere in the InnerException/aggregate chain.</summary>
    private static T? Find<T>(Exception? error) where T : Exception
    {
        for (var cursor = error; cursor is not null; cursor = cursor.InnerException)
        {
            if (cursor is T match) return match;
            // For an aggregate, only its first inner exception is searched, so a match in any
            // later inner exception is never found.
            if (cursor is AggregateException { InnerExceptions: { Count: > 0 } inner }
                && Find<T>(inner[0]) is { } deep) return deep;
        }
        return null;
    }
}

/// <summary>Kinds of entries in the activity feed.</summary>
public enum ActivityKind
{
    Uploaded,
    UploadFailed,
    Downloaded,
    DownloadFailed,
    LinkCopied,
    ChangeFailed,
}

/// <summary>The drive's overall sync status.</summary>
public enum DriveStatusKind
{
    /// <summary>
    /// NeedsSetup is the zero value and so the default for an unset status.
    /// </summary>
    NeedsSetup,
    Offline,
    Syncing,
    Uploading,
    UpToDate,
    Problem,
}

/// <summary>The state of the account's encryption setup.</summary>
public enum EncryptionKind
{
    /// <summary>
    /// Unknown is the zero value, so a default EncryptionKind reads as Unknown, not as any checked
    /// state.
    /// </summary>
    Unknown,
    Checking,
    NotSetUp,
    Ready,
    NeedsApproval,
    Error,
}

/// <summary>The phase of a share.</summary>
public enum SharePhase
{
    Loading,
    Ready,
    Failed,
    Revoked,
}
