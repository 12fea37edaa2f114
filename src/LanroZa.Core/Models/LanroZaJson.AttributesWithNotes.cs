using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

/// <summary>
/// Source-generated JSON metadata for the API models. A type that is serialized
/// needs a `[JsonSerializable]` line below.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy      = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition    = JsonIgnoreCondition.WhenWritingNull,
    Converters                = [typeof(IsoDateConverter)])]
[JsonSerializable(typeof(DriveNode))]
[JsonSerializable(typeof(DriveNodeWithPath))]
[JsonSerializable(typeof(ItemsResponse<DriveNode>))]
[JsonSerializable(typeof(NodeBody))]
[JsonSerializable(typeof(CreateUploadPayload))]
[JsonSerializable(typeof(UploadSession))]
[JsonSerializable(typeof(UploadPartsPayload))]
[JsonSerializable(typeof(UploadPartsResponse))]
[JsonSerializable(typeof(CompleteUploadPayload))]
[JsonSerializable(typeof(CompleteUploadResponse))]
[JsonSerializable(typeof(DownloadUrl))]
[JsonSerializable(typeof(DownloadUrlsPayload))]
[JsonSerializable(typeof(ItemsResponse<DownloadUrl>))]
[JsonSerializable(typeof(SyncChangesResponse))]
[JsonSerializable(typeof(SyncChangeEvent))]
[JsonSerializable(typeof(StorageUsage))]
[JsonSerializable(typeof(ItemsResponse<Device>))]
// Nested DTO lists need their own serializable entries.
[JsonSerializable(typeof(List<CompletedPart>))]
// Nested-record types get their own entry as well.
[JsonSerializable(typeof(FileEncryption))]
[JsonSerializable(typeof(User))]
[JsonSerializable(typeof(AuthTokens))]
[JsonSerializable(typeof(AuthResponse))]
[JsonSerializable(typeof(EmailCodeStartPayload))]
[JsonSerializable(typeof(EmailCodeVerifyPayload))]
[JsonSerializable(typeof(SentResponse))]
[JsonSerializable(typeof(RefreshTokenPayload))]
[JsonSerializable(typeof(SignOutPayload))]
[JsonSerializable(typeof(UpdateProfilePayload))]
[JsonSerializable(typeof(DeleteAccountPayload))]
[JsonSerializable(typeof(DesktopAuthorizePayload))]
[JsonSerializable(typeof(DesktopAuthorizeResponse))]
[JsonSerializable(typeof(DesktopTokenPayload))]
[JsonSerializable(typeof(KeyBundle))]
[JsonSerializable(typeof(KeySetupPayload))]
[JsonSerializable(typeof(DeviceKeys))]
[JsonSerializable(typeof(PutDeviceKeysPayload))]
[JsonSerializable(typeof(PutRecoveryPayload))]
[JsonSerializable(typeof(DisableKeysResponse))]
[JsonSerializable(typeof(ResetCodeResponse))]
[JsonSerializable(typeof(KeyResetPayload))]
[JsonSerializable(typeof(CreatePairingPayload))]
[JsonSerializable(typeof(CreatePairingResponse))]
[JsonSerializable(typeof(PairingRequest))]
[JsonSerializable(typeof(ItemsResponse<PairingRequest>))]
[JsonSerializable(typeof(RespondPairingPayload))]
[JsonSerializable(typeof(RevealPairingPayload))]
[JsonSerializable(typeof(ApprovePairingPayload))]
[JsonSerializable(typeof(PairingEvent))]
[JsonSerializable(typeof(BillingPlansResponse))]
[JsonSerializable(typeof(BillingMe))]
[JsonSerializable(typeof(BillingCheckoutPayload))]
[JsonSerializable(typeof(BillingRedirect))]
[JsonSerializable(typeof(Share))]
[JsonSerializable(typeof(ShareList))]
[JsonSerializable(typeof(CreateSharePayload))]
[JsonSerializable(typeof(UpdateSharePayload))]
[JsonSerializable(typeof(SealSharePayload))]
[JsonSerializable(typeof(PutSharePayloadPayload))]
[JsonSerializable(typeof(PutShareItemsPayload))]
[JsonSerializable(typeof(PutShareItemsResponse))]
[JsonSerializable(typeof(SharePendingResponse))]
[JsonSerializable(typeof(ShareEmailPayload))]
[JsonSerializable(typeof(ShareEmailResponse))]
// Error body — deserialized by the transport when decoding an error response.
[JsonSerializable(typeof(ApiErrorBody))]
public sealed partial class LanroZaJson : JsonSerializerContext;
