using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

/// <summary>
/// Properties without JsonPropertyName get camelCase names from the LanroZaJson context, so
/// renaming a property changes its wire name. Each record here is serialized through that context
/// and needs its own JsonSerializable entry there.
/// </summary>
internal record RefreshTokenPayload(string RefreshToken);

internal record SignOutPayload(string RefreshToken);

internal record UpdateProfilePayload(string Name);

internal record DeleteAccountPayload(string ConfirmEmail);

internal record DesktopAuthorizePayload(
    [property: JsonPropertyName("codeChallenge")] string CodeChallenge,
    [property: JsonPropertyName("redirectUri")] string RedirectUri,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("platform")] string Platform);

internal record DesktopAuthorizeResponse(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("redirectUri")] string RedirectUri);

/// <summary>
/// Pairs with DesktopAuthorizePayload, as in PKCE: CodeChallenge must have been derived from this
/// CodeVerifier, and RedirectUri repeats the one sent there.
/// </summary>
internal record DesktopTokenPayload(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("codeVerifier")] string CodeVerifier,
    [property: JsonPropertyName("redirectUri")] string RedirectUri);

internal record KeyBundle(
    string RecoveryWrap,
    string OwnerProofHash,
    string DevicePublicKey,
    DeviceGrantPayload DeviceGrant,
    string DropPublicKey,
    string DropPrivateWrap);

/// <summary>
/// Unlike KeyBundle, every property here is required. An initializer that leaves one out will not
/// compile, and System.Text.Json rejects a body that lacks any of them.
/// </summary>
internal record KeySetupPayload
{
    public required string RecoveryWrap { get; init; }
    public required string OwnerProofHash { get; init; }
    public required string DevicePublicKey { get; init; }
    public required DeviceGrantPayload DeviceGrant { get; init; }
    public required string DropPublicKey { get; init; }
    public required string DropPrivateWrap { get; init; }
}

/// <summary>
/// The context omits nulls when writing, so a null Migration is left out of the body.
/// </summary>
internal record DeviceKeys(
    string DevicePublicKey,
    DeviceGrantPayload DeviceGrant,
    string DropPublicKey,
    string DropPrivateWrap,
    KeyMigration? Migration = null);

internal record KeyMigration(int Total, int Done);

internal record PutDeviceKeysPayload(
    string DevicePublicKey,
    DeviceGrantPayload DeviceGrant,
    string DropPublicKey,
    string DropPrivateWrap);

internal record PutRecoveryPayload(
    string RecoveryWrap,
    DeviceGrantPayload DeviceGrant,
    string DropPublicKey,
    string DropPrivateWrap);

internal record DisableKeysResponse(string EmailCode);

/// <summary>
/// EmailCode is null when the response has no such field.
/// </summary>
internal record ResetCodeResponse(bool Sent, string? EmailCode = null);

internal record KeyResetPayload(string EmailCode);

internal record CreatePairingPayload(string DevicePublicKey, string CodeHash);

internal record CreatePairingResponse(string Id, string Code);

internal record PairingRequest(
    string Id,
    string Status,
    string CreatedAt,
    string? RequestDevicePublicKey,
    string? SealedMasterKey);

internal record RespondPairingPayload(string DevicePublicKey);

internal record RevealPairingPayload(string Code);

internal record ApprovePairingPayload(DeviceGrantPayload DeviceGrant, string SealedMasterKey);

internal record PairingEvent(
    string Id,
    string? RequestDevicePublicKey,
    DeviceGrantPayload? DeviceGrant,
    string? SealedMasterKey);

internal record BillingPlansResponse(
    string StorageUnlimitedPriceId,
    string StorageUnlimitedPolicy,
    string MlPackThreeXPriceId,
    string MlPackThreeXPackages);

internal record BillingMe(
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("subscriptionCancelAt")] string? SubscriptionCancelAt,
    [property: JsonPropertyName("subscriptionStatus")] string? SubscriptionStatus,
    [property: JsonPropertyName("subscriptionAmount")] long? SubscriptionAmount,
    [property: JsonPropertyName("subscriptionCurrency")] string? SubscriptionCurrency,
    [property: JsonPropertyName("subscriptionInterval")] string? SubscriptionInterval,
    [property: JsonPropertyName("subscriptionCurrentPeriodEnd")] string? SubscriptionCurrentPeriodEnd);

internal record BillingCheckoutPayload(string Product);

internal record BillingRedirect([property: JsonPropertyName("url")] string Url);
