namespace LanroZa.Core.Auth;

/// <summary>Thrown when desktop sign-in can't complete.</summary>
public sealed class DesktopAuthException(DesktopAuthFailure failure, string? message = null) : Exception(message ?? failure.ToString())
{
    /// <summary>
    /// Lets callers branch on the cause; the message defaults to the enum name, e.g.
    /// "StateMismatch".
    /// </summary>
    public DesktopAuthFailure Failure { get; } = failure;
}

/// <summary>Why a sign-in callback was refused.</summary>
public enum DesktopAuthFailure
{
    InvalidCallback,
    Denied,
    StateMismatch,
}
