using LanroZa.Core.Models;

namespace LanroZa.Core.Keys;

/// <summary>
/// Where this device currently stands with encryption keys.
/// <see cref="Kind"/> is what the UI branches on; <see cref="State"/> is what crypto calls take,
/// populated only when <see cref="Kind"/> is <see cref="KeyStatusKind.Ready"/>.
/// </summary>
public readonly record struct KeyStatus(KeyStatusKind Kind, KeyState State = KeyState.Unknown)
{
    /// <summary>
    /// Record struct equality compares Kind and State, so a status can be tested with == against
    /// these.
    /// </summary>
    public static KeyStatus NotSetUp => new(KeyStatusKind.NotSetUp);
    public static KeyStatus NeedsApproval => new(KeyStatusKind.NeedsApproval);
    /// <summary>
    /// The only factory that sets State; the others keep KeyState.Unknown.
    /// </summary>
    public static KeyStatus Ready(KeyState state) => new(KeyStatusKind.Ready, state);
}

/// <summary>
/// Thrown for failures a person can act on. <see cref="Error"/> is what a client pattern-matches
/// to decide between "tell the server" and "show a sentence"; the message is both for logs and
/// as a fallback when no client maps the code.
/// </summary>
public sealed class KeyManagerException : Exception
{
    public KeyManagerException(KeyManagerError error, Exception? innerException = null)
        : base(Describe(error), innerException) => Error = error;

    public KeyManagerError Error { get; }

    /// <summary>
    /// Unmapped values fall back to the enum member name, so a new error code still gets a
    /// non-empty message, though not a readable sentence.
    /// </summary>
    private static string Describe(KeyManagerError error)
        => error switch
        {
            KeyManagerError.NotSetUp => "Encryption isn't set up for this account.",
            KeyManagerError.Locked => "This PC doesn't have your encryption keys yet.",
            KeyManagerError.InvalidRecoveryKey => "That doesn't look like a recovery key. Check for typos.",
            KeyManagerError.WrongRecoveryKey => "That recovery key doesn't belong to this account.",
            KeyManagerError.OwnerProofMismatch => "The keys this PC received don't match your account.",
            KeyManagerError.KeysChanged => "Your encryption keys changed on another device. Set up this PC again.",
            KeyManagerError.PairingDenied => "The request was denied on the other device.",
            KeyManagerError.PairingExpired => "The request expired. Start again.",
            KeyManagerError.PairingInvalid => "The request couldn't be verified. Start again.",
            _ => error.ToString(),
        };
}

/// <summary>What <see cref="KeyStatus"/> tells the UI to show.</summary>
public enum KeyStatusKind
{
    NotSetUp,
    NeedsApproval,
    Ready,
}

/// <summary>The failures of <see cref="KeyManager"/> that a person can act on.</summary>
public enum KeyManagerError
{
    NotSetUp,
    Locked,
    InvalidRecoveryKey,
    WrongRecoveryKey,
    OwnerProofMismatch,
    KeysChanged,
    PairingDenied,
    PairingExpired,
    PairingInvalid,
    PairingNotReadyToApprove,
}
