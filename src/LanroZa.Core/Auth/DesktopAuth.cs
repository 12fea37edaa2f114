/*
 * Starts and finishes one desktop sign-in. Start makes a fresh PKCE pair and a random state, then
 * builds the browser authorize URL carrying the challenge, state, device name and optional
 * platform. When the browser returns, CodeFromCallback checks the URL shape, reports a refusal,
 * matches the returned state and extracts the code. CompleteAsync then sends that code with the
 * PKCE verifier to the API token call. The same instance must be kept from Start to CompleteAsync,
 * since only it holds the state and verifier.
 */
namespace LanroZa.Core.Auth;

using System.Security.Cryptography;
using LanroZa.Core.Api;
using LanroZa.Core.Crypto;
using LanroZa.Core.Models;

/// <summary>
/// The desktop sign-in handshake: authorize URL → system browser → lanroza://auth/callback →
/// /desktop/token. One instance per sign-in attempt (fresh PKCE + state).
/// </summary>
public sealed record DesktopAuth(Pkce Pkce, string State, Uri AuthorizeUrl)
{
    /// <summary>Builds the authorize URL the browser is sent to.</summary>
    public static DesktopAuth Start(LanroZaEnvironment environment, string deviceName, string? platform = "windows")
    {
        Pkce pkce = Pkce.Generate();
        string state = Base64Url.Encode(RandomNumberGenerator.GetBytes(16));
        string query = $"challenge={Uri.EscapeDataString(pkce.Challenge)}&state={Uri.EscapeDataString(state)}&device={Uri.EscapeDataString(deviceName)}";
        if (platform is not null) query += "&platform=" + Uri.EscapeDataString(platform);
        // The relative path resolves against WebUrl, so a base URL without a trailing slash loses
        // its last path segment.
        return new DesktopAuth(pkce, state, new Uri(environment.WebUrl, "desktop/authorize?" + query));
    }

    /// <summary>True for this app's own sign-in return URL.</summary>
    public static bool IsCallback(Uri url)
    {
        return url.IsAbsoluteUri
            && string.Equals(url.Scheme, "lanroza", StringComparison.OrdinalIgnoreCase)
            && string.Equals(url.Host, "auth", StringComparison.OrdinalIgnoreCase)
            && url.AbsolutePath == "/callback";
    }

    /// <summary>Extracts the one-shot code from a lanroza://auth/callback?code=…&state=… URI.</summary>
    public string CodeFromCallback(Uri url)
    {
        if (!IsCallback(url)) throw new DesktopAuthException(DesktopAuthFailure.InvalidCallback);
        Dictionary<string, string> query = ParseQuery(url.Query);
        // The error parameter is checked before state, so a refusal is reported as Denied with the
        // error text as its message.
        if (query.TryGetValue("error", out string? refused)) throw new DesktopAuthException(DesktopAuthFailure.Denied, refused);
        if (!query.TryGetValue("state", out string? state) || state != State) throw new DesktopAuthException(DesktopAuthFailure.StateMismatch);
        if (!query.TryGetValue("code", out string? code) || code.Length == 0) throw new DesktopAuthException(DesktopAuthFailure.InvalidCallback);
        return code;
    }

    public Task<AuthResponse> CompleteAsync(Uri callbackUrl, ApiClient api, string appVersion, CancellationToken cancellationToken = default) =>
        api.DesktopTokenAsync(CodeFromCallback(callbackUrl), Pkce.Verifier, appVersion, cancellationToken);

    static Dictionary<string, string> ParseQuery(string query)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = pair.IndexOf('=');
            // A plus sign becomes a space before unescaping, so a literal plus must arrive as %2B.
            // A pair without '=' gets an empty value.
            string key = Uri.UnescapeDataString((equals < 0 ? pair : pair[..equals]).Replace('+', ' '));
            string value = equals < 0 ? "" : Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
            // TryAdd keeps the first of any repeated key, so ?code=a&code=b yields the code a.
            values.TryAdd(key, value);
        }
        return values;
    }
}
