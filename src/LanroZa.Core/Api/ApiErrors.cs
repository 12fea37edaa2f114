namespace LanroZa.Core.Api;

using System.Net.Sockets;
using LanroZa.Core.Models;

/// <summary>A non-2xx answer from the server.</summary>
public class ApiException(
    int status,
    string message,
    DriveErrorCode code = DriveErrorCode.Unknown,
    TimeSpan? retryAfter = null,
    int? remainingToday = null,
    Exception? innerException = null) : Exception(message, innerException)
{
    /// <summary>The HTTP status, e.g. 409.</summary>
    public int Status { get; } = status;

    /// <summary>The body's code; Unknown when the body had none or one this client doesn't know.</summary>
    public DriveErrorCode Code { get; } = code;

    /// <summary>How long the server asked to wait, from the Retry-After header.</summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;

    /// <summary>Share e-mails left today, when the server says.</summary>
    public int? RemainingToday { get; } = remainingToday;

    public bool IsNotFound => Status == 404;
}

/// <summary>
/// No session: nothing was ever signed in, or the server refused to renew the tokens, which are
/// then cleared.
/// </summary>
public sealed class NotSignedInException(string? message = null, Exception? innerException = null)
    : Exception(message ?? "Not signed in", innerException);

/// <summary>A 2xx answer whose body is missing or can't be read as the expected shape.</summary>
public sealed class ApiResponseException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>Sorts failures for the callers' retry policies.</summary>
public static class ApiErrors
{
    /// <summary>
    /// True when the server was not reached or did not answer: no connection, a dropped one, or
    /// the client's own timeout. An answer of any kind is never connectivity.
    /// </summary>
    public static bool IsConnectivity(Exception exception) => exception switch
    {
        ApiException or NotSignedInException or ApiResponseException => false,
        HttpRequestException http => http.StatusCode is null,
        TimeoutException or SocketException or IOException => true,
        TaskCanceledException canceled => canceled.InnerException is TimeoutException,
        _ => false,
    };

    /// <summary>True when the server turned the call away without acting on it, so it may be sent again.</summary>
    public static bool IsRetryableRefusal(Exception exception) =>
        exception is ApiException { Status: 408 or 429 or 503 } or ApiException { Code: DriveErrorCode.RateLimited };
}
