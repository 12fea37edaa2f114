namespace LanroZa.Core;

/// <summary>
/// The server this app talks to: the API base and the web site. Both end in '/', so relative paths
/// such as "v1/me" or "desktop/authorize" land under them instead of replacing their last segment.
/// </summary>
public sealed record LanroZaEnvironment
{
    public LanroZaEnvironment(Uri apiUrl, Uri webUrl)
    {
        ApiUrl = WithSlash(apiUrl);
        WebUrl = WithSlash(webUrl);
    }

    public Uri ApiUrl { get; }

    public Uri WebUrl { get; }

    /// <summary>Builds the environment from the settings file's two addresses.</summary>
    public static LanroZaEnvironment From(string apiUrl, string webUrl) =>
        new(new Uri(apiUrl, UriKind.Absolute), new Uri(webUrl, UriKind.Absolute));

    private static Uri WithSlash(Uri url) =>
        url.AbsoluteUri.EndsWith('/') ? url : new Uri(url.AbsoluteUri + "/");
}
