using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

public sealed record CreatePairingPayload(
    [property: JsonPropertyName("requesterDeviceId")] string RequesterDeviceId,
    [property: JsonPropertyName("requesterName")] string RequesterName,
    [property: JsonPropertyName("requesterPublicKey")] string RequesterPublicKey);

public sealed record CreatePairingResponse(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("code")] string Code);

/// <summary>
/// Status is a plain string, so its values are not checked here. RequesterPublicKey and
/// WrapEnvelope read as null when the reply omits them.
/// </summary>
public sealed record PairingRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("requesterDeviceId")] string RequesterDeviceId,
    [property: JsonPropertyName("requesterName")] string RequesterName,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("requesterPublicKey")] string? RequesterPublicKey,
    [property: JsonPropertyName("wrapEnvelope")] SealedEnvelope? WrapEnvelope);

public sealed record RespondPairingPayload(
    [property: JsonPropertyName("requesterPublicKey")] string RequesterPublicKey);

public sealed record RevealPairingPayload(
    [property: JsonPropertyName("wrapEnvelope")] SealedEnvelope WrapEnvelope);

public sealed record ApprovePairingPayload(
    [property: JsonPropertyName("wrappedVaultKeys")] WrappedVaultKeys WrappedVaultKeys);

/// <summary>
/// Type is a plain string and is not matched against any enum here.
/// </summary>
public sealed record PairingEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("pairingId")] string PairingId);
