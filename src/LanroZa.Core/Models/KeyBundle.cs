namespace LanroZa.Core.Models;

// The account's key setup state on the server. The fields are opaque to the server: recoveryWrap/drop* are
// client-produced ciphertext, ownerProofHash is a hash of a client-derived proof. The server only gates
// visibility on them.
public sealed record KeyBundle
{
    public required KeyState State { get; init; }
    /// <summary>
    /// Unlike the other fields, KeyVersion is settable, so changing it alters this record's value
    /// equality and hash code.
    /// </summary>
    public int KeyVersion { get; set; } = 1;
    public required string RecoveryWrap { get; init; }
    public required string OwnerProofHash { get; init; }
    public required string DropPublicKey { get; init; }
    public required string DropPrivateWrap { get; init; }
    /// <summary>
    /// Null means no re-encryption progress is being tracked.
    /// </summary>
    public KeyMigration? Migration { get; init; }
}

/// <summary>
/// Re-encryption progress as Done out of Total; for example, Total 120 and Done 30 is 25%.
/// </summary>
public sealed record KeyMigration(int Total, int Done);

// First-time setup payload (POST /v1/keys/setup).
public sealed record KeySetupPayload
{
    public required string RecoveryWrap { get; init; }
    public required string OwnerProofHash { get; init; }
    public required string DevicePublicKey { get; init; }
    public required DeviceGrantPayload DeviceGrant { get; init; }
    public required string DropPublicKey { get; init; }
    public required string DropPrivateWrap { get; init; }
}

public sealed record DeviceGrantPayload
{
    public required string ApproverPublicKey { get; init; }
    public required string Wrap { get; init; }
    /// <summary>
    /// Optional: if the JSON omits it, System.Text.Json leaves it null rather than 0.
    /// </summary>
    public int? KeyVersion { get; init; }
}

// A device's public key + its key-bundle grant, as returned by GET /v1/keys/device/{deviceId}.
public sealed record DeviceKeys
{
    public required string DeviceId { get; init; }
    /// <summary>
    /// PublicKey and Grant are nullable independently, so callers must handle either being absent.
    /// </summary>
    public string? PublicKey { get; init; }
    public DeviceGrantPayload? Grant { get; init; }
}

// Body of PUT /v1/keys/device (enrollment: publishes this device's public key + grant).
public sealed record PutDeviceKeysPayload(string PublicKey, DeviceGrantPayload Grant);

// Body of PUT /v1/keys/recovery.
public sealed record PutRecoveryPayload(string RecoveryWrap);

// POST /v1/keys/disable response.
public sealed record DisableKeysResponse(string State);

// POST /v1/keys/reset-code response: an active reset grant identified only by its expiry.
public sealed record ResetCodeResponse(DateTimeOffset ExpiresAt);
