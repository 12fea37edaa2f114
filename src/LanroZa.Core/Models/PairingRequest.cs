using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

/// <summary>
///     One device asking another for something.
/// </summary>
public sealed record PairingRequest
{
    /// <summary>Pairing identifier.</summary>
    public required string Id { get; init; }

    /// <summary>Stable device identifier.</summary>
    public required string DeviceId { get; init; }

    /// <summary>Friendly name the device chose.</summary>
    public string? DeviceName { get; init; }

    /// <summary>Platform report for display.</summary>
    public DevicePlatform? DevicePlatform { get; init; }

    /// <summary>Public key of the device, base64.</summary>
    public required string DevicePublicKey { get; init; }

    /// <summary>Hash of the device's reveal nonce.</summary>
    public required string Commitment { get; init; }

    /// <summary>Absent until the approver has responded.</summary>
    public string? ApproverDeviceId { get; init; }

    /// <summary>Absent until the approver has responded.</summary>
    public string? ApproverPublicKey { get; init; }

    /// <summary>Plaintext nonce, set once it verifies.</summary>
    public string? Nonce { get; init; }

    /// <summary>The wrapped capability, present once the approver has approved.</summary>
    public DeviceGrantPayload? Grant { get; init; }

    /// <summary>Current lifecycle position.</summary>
    public required PairingStatus Status { get; init; }

    /// <summary>When this pairing lapses.</summary>
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>When the pairing was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }

#pragma warning disable SA1516
    /// <summary>
    ///     True while the pairing is still negotiable.
    /// </summary>
    [JsonIgnore]
    public bool IsOpen
    {
        // Worked out from Status on every read rather than stored, and JsonIgnore keeps it out of
        // the serialized shape, so it can never disagree with the Status a payload carries.
        get
        {
            // Only these three statuses count as open, so any other value, including one added to
            // PairingStatus later without updating this list, reads as closed.
            return
                Status is PairingStatus.Pending or PairingStatus.Responded or
                    PairingStatus.Revealed;
        }
    }
#pragma warning restore SA1516
}
