using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

/// <summary>Library-wide source-generated JSON metadata for the models the
/// library puts on the wire: camelCase names, ISO dates, null members omitted.</summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    Converters = [typeof(IsoDateConverter)])]
// Responses the library reads.
[JsonSerializable(typeof(DriveNode))]
[JsonSerializable(typeof(DriveNodeWithPath))]
[JsonSerializable(typeof(ItemsResponse<DriveNode>))]
[JsonSerializable(typeof(NodeBody))]
[JsonSerializable(typeof(UploadSession))]
[JsonSerializable(typeof(UploadPartsResponse))]
[JsonSerializable(typeof(CompleteUploadResponse))]
[JsonSerializable(typeof(DownloadUrl))]
[JsonSerializable(typeof(ItemsResponse<DownloadUrl>))]
[JsonSerializable(typeof(SyncChangesResponse))]
[JsonSerializable(typeof(SyncChangeEvent))]
[JsonSerializable(typeof(StorageUsage))]
[JsonSerializable(typeof(ItemsResponse<Device>))]
[JsonSerializable(typeof(List<CompletedPart>))]
[JsonSerializable(typeof(FileEncryption))]
[JsonSerializable(typeof(User))]
[JsonSerializable(typeof(AuthTokens))]
[JsonSerializable(typeof(AuthResponse))]
[JsonSerializable(typeof(SentResponse))]
[JsonSerializable(typeof(BillingPlansResponse))]
[JsonSerializable(typeof(BillingMe))]
[JsonSerializable(typeof(BillingRedirect))]
[JsonSerializable(typeof(Share))]
[JsonSerializable(typeof(ShareList))]
[JsonSerializable(typeof(KeyBundle))]
[JsonSerializable(typeof(DeviceKeys))]
[JsonSerializable(typeof(DisableKeysResponse))]
[JsonSerializable(typeof(ResetCodeResponse))]
[JsonSerializable(typeof(CreatePairingResponse))]
[JsonSerializable(typeof(PairingRequest))]
[JsonSerializable(typeof(ItemsResponse<PairingRequest>))]
[JsonSerializable(typeof(PairingEvent))]
[JsonSerializable(typeof(PutShareItemsResponse))]
[JsonSerializable(typeof(SharePendingResponse))]
[JsonSerializable(typeof(ShareEmailResponse))]
[JsonSerializable(typeof(ApiErrorBody))]
// Request payloads (serialized).
[JsonSerializable(typeof(CreateUploadPayload))]
[JsonSerializable(typeof(UploadPartsPayload))]
[JsonSerializable(typeof(CompleteUploadPayload))]
[JsonSerializable(typeof(DownloadUrlsPayload))]
[JsonSerializable(typeof(EmailCodeStartPayload))]
[JsonSerializable(typeof(EmailCodeVerifyPayload))]
[JsonSerializable(typeof(RefreshTokenPayload))]
[JsonSerializable(typeof(SignOutPayload))]
[JsonSerializable(typeof(UpdateProfilePayload))]
[JsonSerializable(typeof(DeleteAccountPayload))]
[JsonSerializable(typeof(DesktopAuthorizePayload))]
[JsonSerializable(typeof(DesktopAuthorizeResponse))]
[JsonSerializable(typeof(DesktopTokenPayload))]
[JsonSerializable(typeof(KeySetupPayload))]
[JsonSerializable(typeof(PutDeviceKeysPayload))]
[JsonSerializable(typeof(PutRecoveryPayload))]
[JsonSerializable(typeof(KeyResetPayload))]
[JsonSerializable(typeof(CreatePairingPayload))]
[JsonSerializable(typeof(RespondPairingPayload))]
[JsonSerializable(typeof(RevealPairingPayload))]
[JsonSerializable(typeof(ApprovePairingPayload))]
[JsonSerializable(typeof(BillingCheckoutPayload))]
[JsonSerializable(typeof(CreateSharePayload))]
[JsonSerializable(typeof(UpdateSharePayload))]
[JsonSerializable(typeof(SealSharePayload))]
[JsonSerializable(typeof(PutSharePayloadPayload))]
[JsonSerializable(typeof(PutShareItemsPayload))]
[JsonSerializable(typeof(ShareEmailPayload))]
public sealed partial class LanroZaJson : JsonSerializerContext
{
}
