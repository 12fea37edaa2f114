namespace LanroZa.Core.Keys;

/// <summary>
/// Record equality compares DevicePublicKey and Nonce by reference, not by content.
/// </summary>
public sealed record PairingRequester(
    string Id,
    DateTimeOffset ExpiresAt,
    string DeviceId,
    byte[] DevicePublicKey,
    byte[] Nonce);

/// <summary>Delivered while waiting, so the UI can prompt before the wait finishes.</summary>
public readonly record struct PairingProgress(PairingProgressKind Kind, string? Sas = null);
