/*
 * Defines the one exception type for crypto failures. It carries an E2ECryptoError whose fixed
 * kebab-case string is exposed as Code and is used as the message when none is given.
 */
namespace LanroZa.Core.Crypto;

/// <summary>Why a crypto call failed; <see cref="E2ECryptoException.Code"/> gives each its fixed code.</summary>
public enum E2ECryptoError
{
    InvalidInput,
    UnsupportedFormat,
    Authentication,
    Checksum,
    Commitment,
}

public sealed class E2ECryptoException : Exception
{
    public E2ECryptoException(E2ECryptoError error, string? message = null, Exception? innerException = null)
        : base(message ?? CodeOf(error), innerException) => Error = error;

    public E2ECryptoError Error { get; }
    public string Code => CodeOf(Error);

    /// <summary>
    /// A value outside the enum falls back to its numeric ToString form.
    /// </summary>
    private static string CodeOf(E2ECryptoError error) => error switch
    {
        E2ECryptoError.InvalidInput => "invalid-input",
        E2ECryptoError.UnsupportedFormat => "unsupported-format",
        E2ECryptoError.Authentication => "authentication",
        E2ECryptoError.Checksum => "checksum",
        E2ECryptoError.Commitment => "commitment",
        _ => error.ToString(),
    };

    /// <summary>
    /// Shorthand for the input faults raised by the length and range checks.
    /// </summary>
    internal static E2ECryptoException Invalid(string message) => new(E2ECryptoError.InvalidInput, message);
}
