namespace LanroZa.Core.Auth;

using System.Security.Cryptography;
using System.Text;
using LanroZa.Core.Crypto;

/// <summary>PKCE verifier + S256 challenge (RFC 7636). The verifier never leaves this process before /desktop/token.</summary>
public sealed record Pkce(string Verifier)
{
    public string Challenge { get; } = ChallengeFor(Verifier);

    /// <summary>
    /// 32 random bytes give the verifier 256 bits of entropy; a new verifier is made per sign-in
    /// attempt.
    /// </summary>
    public static Pkce Generate() => new(Base64Url.Encode(RandomNumberGenerator.GetBytes(32)));

    /// <summary>
    /// The base64url verifier is plain ASCII, so these bytes are exactly what the server hashes
    /// when it checks the verifier.
    /// </summary>
    public static string ChallengeFor(string verifier) =>
        Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
}
