using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

/// A share grant. `kind` is `direct` (sealed to a recipient) or `link` (key in the URL
/// fragment) — never both, never neither (enforced server-side).
public sealed record Share(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nodeId")] string NodeId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("recipientUserId")] string? RecipientUserId,
    [property: JsonPropertyName("secretHash")] string? SecretHash,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("passwordProtected")] bool PasswordProtected,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("revokedAt")] DateTimeOffset? RevokedAt,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// Both arrays are non-nullable in type, but a reply missing either still reads as null.
/// </summary>
public sealed record ShareList(
    [property: JsonPropertyName("ownedByMe")] Share[] OwnedByMe,
    [property: JsonPropertyName("sharedWithMe")] Share[] SharedWithMe);

/// <summary>
/// RecipientUserId, ExpiresAt and Password are left out of the body when null, so a share without a
/// password sends no password key.
/// </summary>
public sealed record CreateSharePayload(
    [property: JsonPropertyName("nodeId")] string NodeId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("recipientUserId")] string? RecipientUserId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt,
    /// Plaintext link password; the server stores only an Argon2id verifier.
    [property: JsonPropertyName("password")] string? Password);

/// <summary>
/// Null fields are left out of the body, so this type cannot send an explicit null for either
/// field.
/// </summary>
public sealed record UpdateSharePayload(
    [property: JsonPropertyName("role")] string? Role,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt);

/// <summary>
/// Grants and FileKeyWraps are written even when empty, as []. GrantedWithKeyVersion and LinkKey
/// drop out when null.
/// </summary>
public sealed record SealSharePayload(
    /// Folder-key grants among the identities read from `holders`.
    [property: JsonPropertyName("grants")] KeyGrantInput[] Grants,
    /// The full active-key id of the folder keys just `grants`ed: the keyVersion the
    /// recipient's folder context and all `grantedViaKeyVersion` targeting use (a
    /// cache-miss shared folder opens at exactly this version). Required when `grants`
    /// is non-empty.
    [property: JsonPropertyName("grantedWithKeyVersion")] long? GrantedWithKeyVersion,
    /// Post-share wraps: file keys re-wrapped under the just-granted folder keys
    /// (cloud-mode children the recipient couldn't decrypt before).
    [property: JsonPropertyName("fileKeyWraps")] PostShareFileKeyWrapInput[] FileKeyWraps,
    /// Link share: the base64 (96-char) key the server stores (client-side Ed25519 mode).
    [property: JsonPropertyName("linkKey")] string? LinkKey);

/// Desktop Ed25519 mode: a link's key is E2E-wrapped per device (no URL key) —
/// desktop devices get a `LinkKeyGrantInput` at seal/update and claim their wrap
/// later. Flow (desktop): create link share → seal {linkKeyGrants} → claim own
/// wrap → POST .../items (signed plaintext). Web mode is the simpler
/// create{linkKey} → seal → POST .../items-encrypted flow (no grants needed: any
/// signed-in user passes requireShareAccess).
public sealed record PutShareItemsPayload(
    [property: JsonPropertyName("items")] PutShareItemInput[] Items);

public sealed record PutShareItemsResponse(
    [property: JsonPropertyName("uploaded")] int Uploaded);

public sealed record SharePendingResponse(
    [property: JsonPropertyName("share")] Share Share,
    /// The wrapped link keys for this device ({grantId: sealedBox}), keyed by
    /// the share token (= secretHash).
    [property: JsonPropertyName("keys")] Dictionary<string, string> Keys);

/// <summary>
/// Signed defaults to null, so a call that omits it sends no "signed" key at all rather than false.
/// </summary>
public sealed record PutSharePayloadPayload(
    [property: JsonPropertyName("payload")] string Payload,
    /// `signed` (plaintext): the payload is the Ed25519-signed viewable derivative.
    [property: JsonPropertyName("signed")] bool? Signed = null);

/// <summary>
/// Role, ExpiresAt, EmailLocale and LinkKey are left out of the body when null.
/// </summary>
public sealed record ShareEmailPayload(
    [property: JsonPropertyName("email")] string Email,
    /// Must hold a desktop device / prekey; for `link` the key must be in the fragment.
    [property: JsonPropertyName("kind")] string Kind,
    /// Optional: for `link` the client seals its own url key here; the server wraps
    /// that instead of its random key, same URL.
    [property: JsonPropertyName("linkKey")] string? LinkKey,
    [property: JsonPropertyName("role")] string? Role,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("emailLocale")] string? EmailLocale);

/// <summary>
/// RecipientUserId and Token are both nullable, and this type does not fix which one is set.
/// </summary>
public sealed record ShareEmailResponse(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("recipientUserId")] string? RecipientUserId,
    [property: JsonPropertyName("token")] string? Token);
