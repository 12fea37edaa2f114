using System.Runtime.CompilerServices;
using LanroZa.Core.Models;

namespace LanroZa.Core.Shares;

/// <summary>Why a share operation did not happen.</summary>
public enum ShareError
{
    /// <summary>The item's metadata can't be read, and without it there is nothing to share.</summary>
    Unreadable,
    /// <summary>
    /// An item inside it is end-to-end encrypted and this device can't read it, so the payload
    /// would include ciphertext.
    /// </summary>
    KeysUnavailable,
    /// <summary>The link is still being sealed. Removing it now would strip the key from the payload.</summary>
    NotSealed,
    /// <summary>The file is still uploading.</summary>
    Uploading,
    /// <summary>The expectation didn't match what you just read: someone else changed it.</summary>
    Changed,
}

public sealed class ShareException : Exception
{
    /// <summary>
    /// Message carries the caller's text, and Error carries the category for callers to branch on.
    /// </summary>
    public ShareException(ShareError error, string message) : base(message) => Error = error;

    public ShareException(ShareError error, Exception? innerException = null)
        : base(Describe(error), innerException) => Error = error;

    public ShareError Error { get; }

    private static string Describe(ShareError error) => error switch
    {
        ShareError.Unreadable => "This item can't be read on this PC.",
        ShareError.KeysUnavailable => "This PC doesn't have the keys for your encrypted files yet.",
        ShareError.NotSealed => "This link isn't ready yet.",
        ShareError.Uploading => "This file is still uploading. Try again when it's done.",
        ShareError.Changed => "This link was just changed on another device. Check it and try again.",
        _ => error.ToString(),
    };
}

public readonly record struct ShareSealProgress(int Done, int Total)
{
    /// <summary>
    /// An empty or negative total counts as complete. For example, 3 of 4 gives 0.75.
    /// </summary>
    public double Fraction => Total <= 0 ? 1 : (double)Done / Total;
}

/// <summary>
/// Record equality compares Changed and Failures by reference, so two reports with equal contents
/// are unequal unless they share the same instances.
/// </summary>
public sealed record ShareMaintenanceReport
{
    public int ItemsSealed { get; set; }
    public int PayloadsResealed { get; set; }
    public List<string> Changed { get; } = [];
    public Dictionary<string, string> Failures { get; } = [];
}
