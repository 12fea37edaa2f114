using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

/// <summary>
/// A null Os is left out of the body instead of being sent as null.
/// </summary>
public sealed record DesktopAuthorizePayload(
    [property: JsonPropertyName("redirectUri")] string RedirectUri,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("os")] string? Os);

public sealed record DesktopAuthorizeResponse(
    [property: JsonPropertyName("code")] string Code);

public sealed record DesktopTokenPayload(
    [property: JsonPropertyName("code")] string Code);

// ============================================================================
// End-to-end encryption key material
// ============================================================================

public sealed record KeyBundle(
    [property: JsonPropertyName("salt")] string Salt,
    [property: JsonPropertyName("version")] long Version,
    [property: JsonPropertyName("publicKey")] string? PublicKey,
    [property: JsonPropertyName("encryptedPrivateKey")] string? EncryptedPrivateKey,
    [property: JsonPropertyName("kdfParams")] JsonElement? KdfParams);

/// <summary>
/// Unlike KeyBundle, where both are nullable, setup always sends a public key and an encrypted
/// private key.
/// </summary>
public sealed record KeySetupPayload(
    [property: JsonPropertyName("salt")] string Salt,
    [property: JsonPropertyName("publicKey")] string PublicKey,
    [property: JsonPropertyName("encryptedPrivateKey")] string EncryptedPrivateKey,
    [property: JsonPropertyName("kdfParams")] JsonElement? KdfParams);

public sealed record DeviceKeys(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("publicKey")] string PublicKey,
    [property: JsonPropertyName("wrappedVaultKeys")] WrappedVaultKeys WrappedVaultKeys);

public sealed record PutDeviceKeysPayload(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("publicKey")] string PublicKey,
    [property: JsonPropertyName("wrappedVaultKeys")] WrappedVaultKeys WrappedVaultKeys);

/// <summary>
/// Every member but KdfParams is required, so the object cannot be built, or read, without them.
/// </summary>
public sealed class PutRecoveryPayload
{
    [JsonPropertyName("recoveryCode")]
    public required string RecoveryCode { get; init; }

    [JsonPropertyName("salt")]
    public required string Salt { get; init; }

    [JsonPropertyName("wrappedPrivateKey")]
    public required string WrappedPrivateKey { get; init; }

    [JsonPropertyName("wrappedVaultKeys")]
    public required WrappedVaultKeys WrappedVaultKeys { get; init; }

    /// <summary>
    /// Kept as a raw JsonElement so the parameters pass through without a matching type. Null is
    /// left out of the body.
    /// </summary>
    [JsonPropertyName("kdfParams")]
    public JsonElement? KdfParams { get; init; }
}

public sealed record DisableKeysResponse(
    [property: JsonPropertyName("disabled")] bool Disabled);

public sealed record ResetCodeResponse(
    [property: JsonPropertyName("resetCode")] string ResetCode);

/// <summary>
/// "Generate a new password" — rebuild the private-key wrap under the new password and
/// replace this device's wrapped `vaultKeys`. The server checks `currentKeyVersion` against
/// the active generation and bumps it on commit (409 if the recovery phrase
/// was regenerated in the meantime).
/// </summary>
public sealed record KeyResetPayload
{
    [JsonPropertyName("currentKeyVersion")]
    public required long CurrentKeyVersion { get; init; }

    [JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("publicKey")]
    public required string PublicKey { get; init; }

    [JsonPropertyName("wrappedVaultKeys")]
    public required WrappedVaultKeys WrappedVaultKeys { get; init; }

    [JsonPropertyName("salt")]
    public required string Salt { get; init; }

    [JsonPropertyName("encryptedPrivateKey")]
    public required string EncryptedPrivateKey { get; init; }

    /// <summary>
    /// Optional; when null, the body carries no kdfParams key at all.
    /// </summary>
    [JsonPropertyName("kdfParams")]
    public JsonElement? KdfParams { get; init; }
}
