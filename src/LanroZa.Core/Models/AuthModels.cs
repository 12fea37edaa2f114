/*
 * Defines the JSON wire shapes for sign-in and account calls. A User and an AuthTokens pair come
 * back together as an AuthResponse. Small request bodies cover email-code sign-in, token refresh,
 * sign-out, profile update and account deletion. Explicit JsonPropertyName attributes fix each
 * wire name, and every type here is registered in the LanroZaJson source-generated context.
 */
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

public sealed record User(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("emailVerified")] bool EmailVerified,
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("country")] string? Country);

public sealed class AuthTokens
{
    /// <summary>
    /// Used with an object initializer, where the required modifiers make the compiler demand both
    /// AccessToken and RefreshToken.
    /// </summary>
    public AuthTokens() { }

    /// <summary>
    /// Tells the compiler this constructor assigns both required tokens, so callers may skip an
    /// initializer; ExpiresIn then stays 0 unless set with init.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public AuthTokens(string accessToken, string refreshToken)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
    }

    /// <summary>Opaque access token (sent as a `Bearer` token).</summary>
    [JsonPropertyName("accessToken")]
    public required string AccessToken { get; init; }

    /// <summary>Seconds until the access token expires.</summary>
    [JsonPropertyName("expiresIn")]
    public long ExpiresIn { get; init; }

    /// <summary>Opaque refresh token for renewing the pair.</summary>
    [JsonPropertyName("refreshToken")]
    public required string RefreshToken { get; init; }
}

public sealed record AuthResponse(
    [property: JsonPropertyName("user")] User User,
    [property: JsonPropertyName("tokens")] AuthTokens Tokens);

// ---- Request bodies ---------------------------------------------------------

public sealed record EmailCodeStartPayload(
    [property: JsonPropertyName("email")] string Email);

/// <summary>
/// Name is nullable, and serializing through the LanroZaJson context leaves it out of the JSON when
/// it is null.
/// </summary>
public sealed record EmailCodeVerifyPayload(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string? Name);

public sealed record SentResponse(
    [property: JsonPropertyName("sent")] bool Sent);

public sealed record RefreshTokenPayload(
    [property: JsonPropertyName("refreshToken")] string RefreshToken);

public sealed record SignOutPayload(
    [property: JsonPropertyName("refreshToken")] string RefreshToken);

public sealed record UpdateProfilePayload(
    [property: JsonPropertyName("displayName")] string DisplayName);

public sealed record DeleteAccountPayload(
    [property: JsonPropertyName("code")] string Code);
