namespace LanroZa.Core.Content;

/// <summary>Failure the read path surfaces, with the HTTP status a handler would map it to.</summary>
public sealed class ContentException : Exception
{
    public ContentException(ContentErrorKind kind, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
    }

    public ContentErrorKind Kind { get; }

    /// <summary>
    /// Null unless the thrower sets it; only Kind is always present.
    /// </summary>
    public int? Status { get; init; }

    public string? CurrentVersionId { get; init; }
}

/// <summary>
/// Locked: no keys to decrypt with. Integrity: bytes that fail authentication. ShortRead: fewer
/// bytes than the file's size. NotFound: no such node or object. Http: storage refused. VersionChanged:
/// the node moved on to another version while it was read.
/// </summary>
public enum ContentErrorKind
{
    Locked,
    Integrity,
    ShortRead,
    NotFound,
    Http,
    VersionChanged,
}
