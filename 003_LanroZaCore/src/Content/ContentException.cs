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
